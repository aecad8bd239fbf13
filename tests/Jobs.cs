using System;
using System.IO;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test drives the plug-in through the stand-in game, as a player would.
public class Jobs
{
    static readonly AvailablePart EngineA = Engine("engineA", 200, 0.0637f, new Keyframe(0, 320, 0, -40), new Keyframe(1, 280, -40, 0));
    static readonly AvailablePart Tank = new AvailablePart("tank");

    static AvailablePart Engine(string name, float thrust, float flow, params Keyframe[] isp) =>
        new AvailablePart(name, new ModuleEngines { maxThrust = thrust, minThrust = thrust / 10, maxFuelFlow = flow, minFuelFlow = flow / 10, atmosphereCurve = new FloatCurve(isp) });

    static Jobs()
    {
        AssemblyLoader.Load("ThrustTuner");
        PartLoader.Load(new[] { Path.Combine(AppContext.BaseDirectory, "ThrustTuner.cfg") }, EngineA, Tank);
    }

    public Jobs()
    {
        // The second editor drops any state remembered from an earlier test's flight.
        HighLogic.LoadScene(GameScenes.EDITOR);
        HighLogic.LoadScene(GameScenes.EDITOR);
    }

    static ApplicationLauncherButton Button => ApplicationLauncher.Instance.buttons[0];

    [Fact]
    public void ToolbarButtonOpensAndClosesTheWindow()
    {
        Player.Frame();
        Assert.Single(ApplicationLauncher.Instance.buttons);
        Assert.Equal(38, Button.icon.width);
        Assert.Equal(38, Button.icon.height);
        Button.Click();
        Player.Frame();
        Assert.StartsWith("THRUST TUNER [MOD: OFF]", Player.Text);
        Rect at = Player.Window;
        Player.Drag(new Vector2(at.x + 100, at.y + 40), new Vector2(-50, 0)); // below the title bar
        Player.Frame();
        Assert.Equal(at.x, Player.Window.x);
        Player.Drag(new Vector2(at.x + 100, at.y + 10), new Vector2(5000, -500));
        Player.Frame();
        Assert.Equal(new Vector2(Screen.width - 60, 0), new Vector2(Player.Window.x, Player.Window.y));
        Button.Click();
        Player.Frame();
        Assert.Equal("", Player.Text);
        HighLogic.LoadScene(GameScenes.FLIGHT);
        Assert.Empty(ApplicationLauncher.Instance.buttons);
    }
}
