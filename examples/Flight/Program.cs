/*
 * Plays the game's part for PartReadouts: builds a vessel of four parts, enters the flight scene
 * and picks readouts as a player would, then prints the panel, saves the screen as flight.png and
 * prints the pins.cfg written on leaving. Both land in the game folder, the first argument or a new
 * temporary folder; pins saved there by an earlier run come back.
 */
using System;
using System.IO;
using System.Linq;
using Expansions.Serenity;
using KSP.UI.Screens;
using PartReadouts;
using UnityEngine;

string root = args.Length > 0 ? Path.GetFullPath(args[0]) : Directory.CreateTempSubdirectory("flight").FullName;
KSPUtil.ApplicationRootPath = root;

Tank tank = new Tank { persistentId = 101 };
tank.partInfo.title = "Fuel Tank";
tank.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = 45, maxAmount = 180,
    info = new PartResourceDefinition { displayName = "Liquid Fuel" } });
tank.Resources.Add(new PartResource { resourceName = "Oxidizer", amount = 55, maxAmount = 220 });

// Runs its closed cycle mode, so the thrust reads from the rocket.
Part engine = new Part { persistentId = 102 };
engine.partInfo.title = "Dual-Mode Engine";
engine.Modules.Add(new MultiModeEngine { primaryEngineID = "AirBreathing", secondaryEngineID = "ClosedCycle",
    secondaryEngineModeDisplayName = "Closed Cycle", runningPrimary = false });
engine.Modules.Add(new Engine { engineID = "AirBreathing", finalThrust = 0f });
engine.Modules.Add(new Rocket { engineID = "ClosedCycle", finalThrust = 205.16f, realIsp = 305f });

Part elevon = new Part { persistentId = 103 };
elevon.partInfo.title = "Elevon";
elevon.partInfo.partPrefab = new Part();
elevon.partInfo.partPrefab.model.Add(new Transform { name = "ctrlSrf" });
elevon.model.Add(new Transform { name = "ctrlSrf", localRotation = Quaternion.AngleAxis(7.5f, Vector3.right) });
elevon.Modules.Add(new ModuleControlSurface { transformName = "ctrlSrf" });

Part rotor = new Part { persistentId = 104 };
rotor.partInfo.title = "Rotor";
rotor.Modules.Add(new ModuleRoboticServoRotor { normalizedOutput = 0.5f, rpmLimit = 460f });

Vessel vessel = new Vessel();
vessel.parts.AddRange(new[] { tank, engine, elevon, rotor });
FlightGlobals.ActiveVessel = vessel;
FlightGlobals.ready = true;

ApplicationLauncher.Start();
FlightScene.Enter(typeof(ReadoutWindow).Assembly);
FlightScene.Frame();
ApplicationLauncher.Instance.buttons[0].SetTrue();
FlightScene.Frame();
Pick(tank, "Liquid Fuel", "Temperature");
Pick(engine, "Thrust");
Pick(elevon, "Surface angle (measured)");
Pick(rotor, "Current RPM");
for (int i = 0; i < 10; i++)
    FlightScene.Frame();

Console.WriteLine("The panel shows:");
Rect panel = FlightScene.Windows.First(w => w.title == "Part Readouts").rect;
foreach (var shown in FlightScene.Texts)
    if (panel.Contains(shown.rect.center))
        Console.WriteLine("  " + shown.text.Replace("\n", " / "));
string png = Path.Combine(root, "flight.png");
ScreenCapture.CaptureScreenshot(png);
Console.WriteLine("Screen saved to " + png);
FlightScene.Leave();
string saved = Path.Combine(root, "GameData/PartReadouts/PluginData/pins.cfg");
Console.WriteLine(saved + ":\n" + File.ReadAllText(saved));

// Picks a part as a player would and ticks the rows not ticked yet.
static void Pick(Part part, params string[] rows) {
    FlightScene.Click("Add Readout");
    Mouse.HoveredPart = part;
    FlightScene.Click(new Vector2(1500f, 1000f));
    foreach (string row in rows)
        foreach (var shown in FlightScene.Texts)
            if (shown.text == "[ ] " + row) {
                FlightScene.Click(shown.rect.center);
                break;
            }
    FlightScene.Click("Done");
}

class Tank : Part {
    [KSPField(guiActive = true, guiName = "Temperature", guiFormat = "F0", guiUnits = "K")]
    public double temperature = 293.4;
}

class Engine : ModuleEngines {
    [KSPField(guiActive = true, guiName = "Thrust", guiUnits = "kN")]
    public float finalThrust;

    public override string GetModuleDisplayName() { return "Engine"; }
}

class Rocket : Engine {
    [KSPField(guiActive = true, guiName = "Specific Impulse", guiUnits = "s")]
    public float realIsp;
}
