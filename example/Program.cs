// Plays the player's part through the stand-in game: builds a two-stage ship,
// tunes its engines in the editor window, then flies it.
using System;
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;

// The plug-in must be loaded before the parts, because PartLoader.Load looks up the module classes
// named in the .cfg among the loaded assemblies.
AssemblyLoader.Load("ThrustTuner");
var big = new AvailablePart("bigEngine", new ModuleEngines
{
    maxThrust = 1000, maxFuelFlow = 0.33f,
    atmosphereCurve = new FloatCurve(new Keyframe(0, 310), new Keyframe(1, 280)),
});
var small = new AvailablePart("smallEngine", new ModuleEngines
{
    maxThrust = 60, minThrust = 6, maxFuelFlow = 0.0177f, minFuelFlow = 0.00177f,
    atmosphereCurve = new FloatCurve(new Keyframe(0, 345, 0, -200), new Keyframe(1, 90, -300, 0)),
});
var tank = new AvailablePart("fuelTank");
// Patches apply here, once, to the prefabs. Parts added later copy their prefab's modules, so the
// three AvailableParts must be built before this call and used only after it.
PartLoader.Load(new[] { Path.Combine(AppContext.BaseDirectory, "ThrustTuner.cfg") }, big, small, tank);

HighLogic.LoadScene(GameScenes.EDITOR);
// The second argument becomes the part's inverseStage. The small engine and one tank are stage 0,
// and the big engine and the other tank are stage 1.
EditorLogic.fetch.AddPart(small, 0);
EditorLogic.fetch.AddPart(tank, 0);
EditorLogic.fetch.AddPart(big, 1);
EditorLogic.fetch.AddPart(tank, 1);
Player.Frame();
ApplicationLauncher.Instance.buttons[0].Click();
// The switch shows its current state, so clicking the button labelled MOD: OFF is what turns the
// multipliers on.
Player.Click("MOD: OFF");
Player.Slide(1, 1.5f); // ALL THR
Player.Click("+", 2); // STAGE 1 ISP
Player.Click("-", 5); // STAGE 0 THR
Player.Run(0.5);
Console.WriteLine("Window: " + Player.Text);
Engines("In the editor:");

Console.WriteLine("Saved craft:\n" + EditorLogic.fetch.ship.SaveShip());
// Launch saves the editor ship as text and rebuilds the ship in flight from that text, so only
// persistent fields reach the flown engines.
EditorLogic.fetch.Launch();
Player.Run(5);
Engines("After 5 s of flight:");

// Reverting loads the editor again with the craft text saved at launch, so the window reopened
// below reflects what that text carries.
FlightDriver.RevertToPrelaunch();
Player.Frame();
ApplicationLauncher.Instance.buttons[0].Click();
Player.Run(0.5);
Console.WriteLine("Back in the editor, window: " + Player.Text);

void Engines(string title)
{
    Console.WriteLine(title);
    // In flight EditorLogic.fetch is null, so the flown ship comes from FlightDriver.
    var ship = HighLogic.LoadedSceneIsFlight ? FlightDriver.ship : EditorLogic.fetch.ship;
    foreach (var p in ship.Parts)
        foreach (var e in p.Modules.OfType<ModuleEngines>())
            Console.WriteLine($"  {p.partInfo.name} (stage {p.inverseStage}): max thrust {e.maxThrust:0.###}, " +
                $"max fuel flow {e.maxFuelFlow:0.######}, isp {e.atmosphereCurve.Evaluate(0):0.#} at 0 atm, " +
                $"{e.atmosphereCurve.Evaluate(1):0.#} at 1 atm");
}
