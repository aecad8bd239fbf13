using System;
using System.IO;
using KSP.UI.Screens;
using ThrustTuner;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives the plug-in through the stand-in game, as a player would.
public class Jobs
{
    /// <summary>
    /// Standard gravity in m/s². EngineA's 200 / (G0 × 320) ≈ 0.0637 matches its configured flow.
    /// FarFlow's 50 / (G0 × 250) ≈ 0.0204 is far from its 0.03, and NoFlow has no flow at all.
    /// </summary>
    const float G0 = 9.80665f;
    // A's configured flow is near thrust / (g0 x vacuum isp); the others get that theoretical flow.
    static readonly AvailablePart EngineA = Engine("engineA", 200, 0.0637f, new Keyframe(0, 320, 0, -40), new Keyframe(1, 280, -40, 0));
    static readonly AvailablePart NoFlow = Engine("noFlow", 50, 0f, new Keyframe(0, 250));
    static readonly AvailablePart FarFlow = Engine("farFlow", 50, 0.03f, new Keyframe(0, 250));
    static readonly AvailablePart Tank = new AvailablePart("tank");
    static readonly AvailablePart Unpatched = Engine("unpatched", 10, 0.01f);

    /// <summary>
    /// Minimum thrust and flow are a tenth of the maximum. With no isp keys, as for Unpatched, the
    /// curve evaluates to 0 everywhere.
    /// </summary>
    static AvailablePart Engine(string name, float thrust, float flow, params Keyframe[] isp) =>
        new AvailablePart(name, new ModuleEngines { maxThrust = thrust, minThrust = thrust / 10, maxFuelFlow = flow, minFuelFlow = flow / 10, atmosphereCurve = new FloatCurve(isp) });

    /// <summary>
    /// Runs once for the class. The plug-in must be loaded before PartLoader.Load looks up its
    /// module type. Unpatched goes through a second load with no .cfg files, so it stays without
    /// the tuner module but is still listed for getPartInfoByName.
    /// </summary>
    static Jobs()
    {
        AssemblyLoader.Load("ThrustTuner");
        PartLoader.Load(new[] { Path.Combine(AppContext.BaseDirectory, "ThrustTuner.cfg") }, EngineA, NoFlow, FarFlow, Tank);
        PartLoader.Load(new string[0], Unpatched);
    }

    /// <summary>
    /// LoadScene clears both ships and destroys and remakes the addons, so each test starts with an
    /// empty editor ship.
    /// </summary>
    public Jobs()
    {
        // The second editor drops any state remembered from an earlier test's flight.
        HighLogic.LoadScene(GameScenes.EDITOR);
        HighLogic.LoadScene(GameScenes.EDITOR);
    }

    static ApplicationLauncherButton Button => ApplicationLauncher.Instance.buttons[0];
    static EditorLogic Ed => EditorLogic.fetch;
    static ModuleEngines EngineOf(Part p) => p.FindModuleImplementing<ModuleEngines>();
    static ModuleEngines Add(AvailablePart info, int stage) => EngineOf(Ed.AddPart(info, stage));
    /// <summary>
    /// Half a second of frames, so that queued clicks and slides are handled before the asserts.
    /// </summary>
    static void Run() => Player.Run(0.5);
    static void Click(string text, int n = 0) { Player.Click(text, n); Run(); }

    /// <summary>
    /// One frame runs before the toolbar button is clicked. When on is set, the switch is clicked
    /// next; it reads MOD: OFF while off, and clicking it turns the multipliers on.
    /// </summary>
    static void Open(bool on = true)
    {
        Player.Frame();
        Button.Click();
        if (on) Click("MOD: OFF");
    }

    [Fact]
    public void ToolbarButtonOpensAndClosesTheWindow()
    {
        Player.Frame();
        Assert.Single(ApplicationLauncher.Instance.buttons);
        Assert.Equal((38, 38), (Button.icon.width, Button.icon.height));
        Assert.Equal(new Color(1f, .55f, 0f), Button.icon.GetPixel(0, 0)); // orange border
        Button.Click();
        Player.Frame();
        Assert.StartsWith("THRUST TUNER [MOD: OFF]", Player.Text);
        Rect at = Player.Window;
        Player.Drag(new Vector2(at.x + 100, at.y + 40), new Vector2(-50, 0)); // below the title bar
        Player.Frame();
        Assert.Equal(at.x, Player.Window.x);
        // A drag from inside the title bar by (5000, -500) is expected to stop with the window's
        // left edge 60 units from the screen's right side and its top at 0.
        Player.Drag(new Vector2(at.x + 100, at.y + 10), new Vector2(5000, -500));
        Player.Frame();
        Assert.Equal((Screen.width - 60f, 0f), (Player.Window.x, Player.Window.y));
        Button.Click();
        Player.Frame();
        // A closed window is expected to draw nothing at all.
        Assert.Equal("", Player.Text);
        // Leaving the editor is expected to take the button off the toolbar.
        HighLogic.LoadScene(GameScenes.FLIGHT);
        Assert.Empty(ApplicationLauncher.Instance.buttons);
    }

    [Fact]
    public void ModSwitchTurnsTheMultipliersOnAndOff()
    {
        var e = Add(EngineA, 0);
        Open(on: false);
        // Slider 0 is ALL ISP and slider 1 is ALL THR. While the switch is off they only change
        // the multipliers, and the engine keeps its 200.
        Player.Slide(0, 2f);
        Player.Slide(1, 2f);
        Run();
        Assert.Equal(200, e.maxThrust);
        Click("MOD: OFF");
        // Turning on applies both: 200 × 2 = 400 thrust and 320 × 2 = 640 vacuum isp.
        Assert.Equal((400f, 640f), (e.maxThrust, e.atmosphereCurve.Evaluate(0)));
        Click("MOD: ON");
        // Turning off again is expected to give back the exact configured values, including the
        // minimum thrust of 20 and the flow.
        Assert.Equal((200f, 20f, 0.0637f, 320f), (e.maxThrust, e.minThrust, e.maxFuelFlow, e.atmosphereCurve.Evaluate(0)));
    }

    [Fact]
    public void AllMultipliersScaleEveryEngine()
    {
        var engines = new[] { Add(EngineA, 0), Add(EngineA, 3) };
        Open();
        Player.Slide(0, 1.93f); // lands on 2.0
        // Plus button 1 belongs to ALL THR and adds one step of 0.2.
        Player.Click("+", 1); // THR 1.2
        Run();
        Assert.Contains("ALL ISP {2.0} 2.0x [-] [+] THR {1.2} 1.2x", Player.Text);
        foreach (var e in engines)
        {
            Assert.Equal(240, e.maxThrust, 3);
            Assert.Equal(24, e.minThrust, 3);
            // EngineA keeps its configured flow, scaled by thrust over isp: 0.0637 × 1.2 / 2 ≈
            // 0.0382.
            Assert.Equal(0.0637f * 1.2f / 2, e.maxFuelFlow, 6);
            var key = e.atmosphereCurve.Curve.keys[1];
            // Scaling the isp curve scales the tangents along with the values, so the second key's
            // 280 and -40 become 560 and -80.
            Assert.Equal((560f, -80f), (key.value, key.inTangent));
        }
        // Values past the ends are clamped, whether set by slider or by button: 99 and + give ISP
        // 40, and 0 and - give THR 0.
        Player.Slide(0, 99f);
        Player.Click("+", 0);
        Player.Slide(1, 0f);
        Player.Click("-", 1);
        Run();
        Assert.Contains("ALL ISP {40.0} 40.0x [-] [+] THR {0.0} 0.0x", Player.Text);
    }

    [Fact]
    public void StageMultipliersMultiplyTheAllOnes()
    {
        var high = Add(EngineA, 2);
        var low = Add(EngineA, 0);
        Add(EngineA, 0);
        Add(EngineA, -1);
        Open();
        // Stages are listed from the highest down, with inverseStage -1 last as NO STAGE. Each
        // stage adds an ISP and a THR slider, with their buttons, after the ALL ones.
        Assert.Matches("ALL .* STAGE 2 .* STAGE 0 .* NO STAGE ", Player.Text);
        Player.Slide(1, 1.4f); // ALL THR
        // With stages 2 and 0 shown, slider 5 is STAGE 0 THR and plus button 2 is STAGE 2 ISP.
        Player.Slide(5, 1.4f); // STAGE 0 THR
        Player.Click("+", 2); // STAGE 2 ISP
        Run();
        // A part's multiplier is the ALL one times the stage one: 1.4 × 1.4 = 1.96, so 200 × 1.96
        // = 392.
        Assert.Equal(1.96f, low.part.FindModuleImplementing<ThrustTunerModule>().SavedThrust);
        Assert.Equal(392, low.maxThrust, 3);
        // Stage 2 gets only ALL THR, 200 × 1.4 = 280, and its own ISP step, 320 × 1.2 = 384.
        Assert.Equal((280f, 384f), (high.maxThrust, high.atmosphereCurve.Evaluate(0)));
        // After moving to stage 2, the engine is expected to take stage 2's multipliers from its
        // configured values, not from the already scaled 392.
        low.part.inverseStage = 2;
        Run();
        Assert.Equal((280f, 384f), (low.maxThrust, low.atmosphereCurve.Evaluate(0)));
    }

    [Fact]
    public void ResetPutsEveryMultiplierBackToOne()
    {
        var e = Add(EngineA, 0);
        Open();
        Player.Slide(0, 3f);
        // Slider 3 is STAGE 0 THR when stage 0 is the only stage.
        Player.Slide(3, 2f);
        Run();
        Click("RESET (1x 1x)");
        // Reset sets every multiplier to 1 and leaves the switch on.
        Assert.Contains("[MOD: ON] [RESET (1x 1x)] ALL ISP {1.0} 1.0x [-] [+] THR {1.0} 1.0x [-] [+] STAGE 0 ISP {1.0} 1.0x [-] [+] THR {1.0}", Player.Text);
        Assert.Equal((200f, 320f), (e.maxThrust, e.atmosphereCurve.Evaluate(0)));
    }

    [Fact]
    public void ZeroMultiplierNeutralisesTheEngine()
    {
        var e = Add(EngineA, 0);
        Open();
        Player.Slide(0, 2f);
        Player.Slide(3, 0f);
        Run();
        // A thrust multiplier of 0 is expected to leave a tiny maximum thrust of 0.0001 and a
        // maximum flow of 0.0000001 rather than zero. It is also expected to keep the isp at 320
        // even with ALL ISP at 2.
        Assert.Equal((0.0001f, 0f, 0.0000001f, 0f, 320f), (e.maxThrust, e.minThrust, e.maxFuelFlow, e.minFuelFlow, e.atmosphereCurve.Evaluate(0)));
    }

    [Fact]
    public void EnginesWithoutTheModuleAreCounted()
    {
        Assert.NotNull(FarFlow.partPrefab.FindModuleImplementing<ThrustTunerModule>());
        Assert.Null(Tank.partPrefab.FindModuleImplementing<ThrustTunerModule>());
        Add(EngineA, 0);
        Add(Tank, 0);
        Add(Unpatched, 0);
        Open();
        // Only Unpatched is counted: EngineA has the module, and the tank has no engine.
        Assert.EndsWith(" 1 engine(s) have no tuner module (is ThrustTuner.cfg installed?)", Player.Text);
    }

    [Fact]
    public void SavedCraftRestoresTheStateWhenOnAndStartsResetWhenOff()
    {
        Add(EngineA, 0);
        Add(EngineA, 1);
        Open();
        Player.Slide(1, 2f);
        Run();
        string on = Ed.ship.SaveShip();
        // Both parts are expected to save the same text. It holds TT1, the switch as 1, ALL ISP
        // 1.0 and ALL THR 2.0, then stage:isp:thr for stages 0 and 1.
        Assert.Equal(2, on.Split("ttData = TT1|1|1.0|2.0|0:1.0:1.0,1:1.0:1.0\n").Length - 1);
        Click("MOD: ON");
        string off = Ed.ship.SaveShip();
        // A new craft is expected to reset the window and switch it off.
        Ed.NewCraft();
        Run();
        Assert.StartsWith("THRUST TUNER [MOD: OFF] [RESET (1x 1x)] ALL ISP {1.0} 1.0x [-] [+] THR {1.0}", Player.Text);
        // Loading the craft saved while on brings back its multipliers, the switch and the 400
        // thrust.
        Ed.LoadCraft(on, CraftBrowserDialog.LoadType.Normal);
        Run();
        Assert.Contains("[MOD: ON] [RESET (1x 1x)] ALL ISP {1.0} 1.0x [-] [+] THR {2.0}", Player.Text);
        Assert.All(Ed.ship.Parts, p => Assert.Equal(400, EngineOf(p).maxThrust));
        // Loading the craft saved while off is expected to start reset and off, as a new craft
        // does.
        Ed.LoadCraft(off, CraftBrowserDialog.LoadType.Normal);
        Run();
        Assert.StartsWith("THRUST TUNER [MOD: OFF] [RESET (1x 1x)] ALL ISP {1.0} 1.0x [-] [+] THR {1.0}", Player.Text);
    }

    [Fact]
    public void MergeKeepsTheStateAndAStatelessCraftTakesTheOneLeftForFlight()
    {
        Add(EngineA, 0);
        Open(on: false);
        Player.Slide(1, 2f);
        Run();
        // A merged craft with no saved state is expected to keep the window's current state.
        Ed.LoadCraft("PART engineA 0\n", CraftBrowserDialog.LoadType.Merge);
        Run();
        Assert.StartsWith("THRUST TUNER [MOD: OFF] [RESET (1x 1x)] ALL ISP {1.0} 1.0x [-] [+] THR {2.0}", Player.Text);
        Click("MOD: OFF");
        Assert.All(Ed.ship.Parts, p => Assert.Equal(400, EngineOf(p).maxThrust));
        Ed.Launch();
        HighLogic.LoadScene(GameScenes.EDITOR);
        // Launching leaves a state behind. A Normal load of a craft with no state is expected to
        // take it, giving 400 again.
        Ed.LoadCraft("PART engineA 0\n", CraftBrowserDialog.LoadType.Normal);
        Run();
        Assert.Equal(400, EngineOf(Ed.ship.Parts[0]).maxThrust);
    }

    [Fact]
    public void LaunchedCraftIsScaledOnStartAndAgainLater()
    {
        Add(EngineA, 0);
        Open();
        Player.Slide(1, 2f);
        Run();
        Ed.Launch();
        var e = EngineOf(FlightDriver.ship.Parts[0]);
        Assert.Equal(400, e.maxThrust);
        // The engine is spoiled by hand. Within 1.1 s of flight the plug-in is expected to scale
        // it again from its configured values.
        e.maxThrust = 1;
        Player.Run(1.1);
        Assert.Equal(400, e.maxThrust);
    }

    [Fact]
    public void MouseOverTheOpenWindowLocksTheEditor()
    {
        Open(on: false);
        Player.Frame();
        Rect w = Player.Window;
        // Input.mousePosition counts y up from the screen's bottom, while the window's y counts
        // down from the top. So Screen.height - w.y - 10 is 10 units below the window's top edge.
        var over = new Vector3(w.x + 10, Screen.height - w.y - 10);
        Input.mousePosition = over;
        Player.Frame();
        Assert.Equal(ControlTypes.EDITOR_LOCK, InputLockManager.lockStack["ThrustTunerLock"]);
        Input.mousePosition = new Vector3(0, 0);
        Player.Frame();
        Assert.Empty(InputLockManager.lockStack);
        Input.mousePosition = over;
        // Closing the window with the mouse still over it is expected to leave no lock, and
        // opening it again to set one.
        Button.Click();
        Player.Frame();
        Assert.Empty(InputLockManager.lockStack);
        Button.Click();
        Player.Frame();
        Assert.Single(InputLockManager.lockStack);
        // Leaving the editor while the lock is set is expected to remove it.
        HighLogic.LoadScene(GameScenes.FLIGHT);
        Input.mousePosition = new Vector3(0, 0);
        Assert.Empty(InputLockManager.lockStack);
    }

    [Fact]
    public void FuelFlowIsTheConfiguredOneOnlyNearTheTheoreticalOne()
    {
        var near = Add(EngineA, 0);
        var none = Add(NoFlow, 0);
        var far = Add(FarFlow, 0);
        Open();
        Player.Slide(1, 2f);
        Run();
        Assert.Equal(2 * 0.0637f, near.maxFuelFlow, 6);
        // A flow of 0, or one far from the theoretical flow, is replaced by 2 × 50 / (G0 × 250) ≈
        // 0.0408.
        Assert.Equal(2 * 50 / (G0 * 250), none.maxFuelFlow, 6);
        Assert.Equal(2 * 50 / (G0 * 250), far.maxFuelFlow, 6);
    }

    static string Fresh()
    {
        TtState.Version++;
        return TtState.Serialize();
    }

    [Fact]
    public void StateTextRoundTripsAndRefusesWhatDoesNotParse()
    {
        TtState.ResetAll();
        TtState.On = true;
        TtState.GlobalIsp = 2.4f;
        TtState.Get(-1)[1] = 0.2f;
        TtState.Get(3)[0] = 40f;
        string s = Fresh();
        // The fields are TT1, the switch, ALL ISP and ALL THR, then stage:isp:thr for each stage
        // that is set, here stages -1 and 3.
        Assert.Equal("TT1|1|2.4|1.0|-1:1.0:0.2,3:40.0:1.0", s);
        TtState.ResetAll();
        Assert.True(TtState.Parse(s));
        Assert.Equal(s, Fresh());
        // Each bad text is refused and leaves the state as it was: an empty text, another tag, a
        // field short, and numbers that do not parse.
        foreach (string bad in new[] { "", "TT2|1|1|1|", "TT1|1|1|1", "TT1|1|x|1|", "TT1|1|1|1|0:y:1" })
        {
            Assert.False(TtState.Parse(bad));
            Assert.Equal(s, Fresh());
        }
        // Out of range values are expected to be kept in range and snapped to steps of 0.2, with
        // halves going to even. So 1.33 gives 1.4, 99 gives 40 and -3 gives 0. For 2.5, 2.5 / 0.2
        // = 12.5 rounds to 12, which gives 2.4.
        Assert.True(TtState.Parse("TT1|0|1.33|99|0:-3:2.5"));
        Assert.Equal("TT1|0|1.4|40.0|0:0.0:2.4", Fresh());
    }
}
