/*
 * The rules the jobs rest on, reached through the flight scene: settling, text cleaning, value
 * formatting, cell fitting, resize bounds, loading, reading modules, mode switches, servos, the
 * picker's listing and the panel's scrolling.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Expansions.Serenity;
using UnityEngine;
using Xunit;

namespace PartReadouts.Tests {
    /// <summary>
    /// Drives the readout windows through the flight scene helpers inherited from FlightTest and
    /// checks what comes out. Each test adds parts or modules, enters the scene with pin text built
    /// by Pin, then steps frames, drags or clicks, and asserts on window rectangles, shown values,
    /// saved fields or picker texts. Several tests change shared state such as the screen
    /// resolution, the hovered part or Console.Out, and the console test restores its writer in a
    /// finally block.
    /// </summary>
    public class RuleTests : FlightTest {
        // A loaded window is settled against those before it on the first frame.
        [Theory]
        [InlineData(1920, 1080, 800f, 100f, 800f, 100f)]   // free where dropped
        [InlineData(1920, 1080, 150f, 120f, 150f, 242f)]   // the nearest free spot
        [InlineData(1920, 1080, 106f, 300f, 100f, 300f)]   // an edge within 10 px snaps
        [InlineData(1000, 300, 290f, 100f, 644f, 100f)]    // the nearer spot is off screen
        [InlineData(900, 300, 290f, 100f, 290f, 100f)]     // no free spot: kept
        public void DroppedWindowsSettle(int width, int height, float x, float y, float settledX,
                                         float settledY) {
            // The resolution is set first so the settling on the first frame is measured against
            // this screen size.
            Screen.SetResolution(width, height, true);
            Add<Gauge>(1, "Gauge");
            // The first window sits at x 300 on the narrower screens and at x 100 on the 1920 wide
            // one, so the second pin from the inline data settles against it.
            float left = width < 1920 ? 300f : 100f;
            Enter(Pin(1, -1, "Part", "speed", left, 100f), Pin(1, -1, "Part", "heat", x, y));
            // For example, the pin dropped at 150, 120 overlaps the first window and ends at 150,
            // 242, while the one at 106, 300 moves 6 px to 100.
            Assert.Equal(new Vector2(settledX, settledY), new Vector2(Readouts[1].x, Readouts[1].y));
        }

        [Fact]
        public void TextLosesTagsAndSeparatorsIsUpperCasedAndCapped() {
            // The tags and the thousands commas are removed and the unit is upper-cased, giving
            // "1234567 KN".
            Add<Gauge>(1, "Gauge").note = "<b>1,234,567</b> kn";
            // Four repeats make a 40 character note, and the expected text keeps only its first 32
            // characters.
            Add<Gauge>(2, "Gauge").note = string.Concat(Enumerable.Repeat("1234567890", 4));
            Enter(Pin(1, -1, "Part", "note", 100f, 100f), Pin(2, -1, "Part", "note", 100f, 400f));
            Assert.Equal(new[] { "1234567 KN", "12345678901234567890123456789012" }, Values());
        }

        [Fact]
        public void ValuesFallBackFromRejectedFormatsAndShowResourceModes() {
            Add<Gauge>(1, "Gauge");
            Tank(2, "Tank", 45, 180);
            Enter(Pin(1, -1, "Part", "count", 100f, 0f), Pin(1, -1, "Part", "note", 100f, 150f),
                Pin(2, -2, "Resource", "LiquidFuel", 100f, 300f, 2f, 1),
                Pin(2, -2, "Resource", "LiquidFuel", 100f, 450f, 2f, 2),
                Pin(2, -2, "Resource", "Oxidizer", 100f, 600f, 2f, 1));
            // The two LiquidFuel pins differ only in their last argument: one shows a percentage,
            // 45 of 180 giving 25%, and the other shows amount over maximum.
            Assert.Equal(new[] { "42", "N/A", "25%", "45.0/180.0", "0%" }, Values());
        }

        [Fact]
        public void CellsOnlyGrowAndTheScaleShrinksToFitTheScreen() {
            Gauge gauge = Add<Gauge>(1, "Gauge");
            Enter(Pin(1, -1, "Part", "speed", 0f, 0f));
            gauge.speed = 123456789f;
            FlightScene.Frame();
            // The long value widens the cell to 488, and dropping back to 1 keeps that width
            // because cells only grow.
            Assert.Equal(488f, Readouts[0].width);
            gauge.speed = 1f;
            FlightScene.Frame();
            Assert.Equal(488f, Readouts[0].width);

            // A 366 px screen is narrower than the 488 window, so the scale shrinks until the
            // window fits exactly.
            Screen.SetResolution(366, 1080, true);
            FlightScene.Frame();
            Assert.Equal(366f, Readouts[0].width);
            // Restoring the full screen does not scale back up, so the window stays 366 wide.
            Screen.SetResolution(1920, 1080, true);
            FlightScene.Frame();
            Assert.Equal(366f, Readouts[0].width);
        }

        [Fact]
        public void TheGripStopsAtBoundsTheScreenAndANeighbour() {
            Add<Gauge>(1, "Gauge");
            Enter(Pin(1, -1, "Part", "speed", 200f, 100f), Pin(1, -1, "Part", "heat", 800f, 100f),
                Pin(1, -1, "Part", "count", 1500f, 500f), Pin(1, -1, "Part", "note", 0f, 400f));
            // Each tuple gives the window index, the x the grip is dragged to, and the width
            // expected afterwards.
            foreach (var (pin, toX, width) in new[] {
                         (0, 1900f, 600f), (0, 0f, 137.6f), (2, 1919f, 420f), (3, 1900f, 688f) }) {
                Rect window = Readouts[pin];
                // The drag starts 6 px inside the bottom-right corner, where the resize grip is.
                Drag(new Vector2(window.xMax - 6f, window.yMax - 6f), new Vector2(toX, window.yMax));
                // The widths are compared to three decimal places so float rounding in the drag
                // does not fail the check.
                Assert.Equal(width, Readouts[pin].width, 3);
            }
        }

        [Fact]
        public void LoadingSkipsBadPinsAndFillsOrClampsTheRest() {
            Add<Gauge>(1, "Gauge");
            // The first two pins cannot be parsed and are skipped, the third has no position or
            // colour and is filled in, and the fourth asks for a scale of 9.
            Enter("lastScale = 9\n", Pin(1, -1, "Part", "speed", 0f, 0f).Replace("part = 1", "part = one"),
                Pin(1, -1, "Part", "speed", 0f, 0f).Replace("module = -1", "module = x"),
                "PIN\n{\n\tpart = 1\n\tmodule = -1\n\tfield = speed\n}\n",
                Pin(1, -1, "Part", "heat", 1000f, 600f, 9f));
            // Leaving the scene writes the pins back, which is what SavedPins and Saved read.
            FlightScene.Leave();
            Assert.Equal(2, SavedPins);
            // The filled pin gets 500, 80, the colour 1, 0.2, 0.15 and scale 1, while the scale of
            // 9 and lastScale of 9 are both clamped to 4.
            Assert.Equal(new[] { "500", "80", "1", "0.2", "0.15", "1", "4", "4" },
                new[] { Saved("x", 0), Saved("y", 0), Saved("r", 0), Saved("g", 0), Saved("b", 0),
                    Saved("scale", 0), Saved("scale", 1), Saved("lastScale") });
        }

        [Fact]
        public void AModulePinReadsOnlyFromTheModuleItNamed() {
            Part part = Add<Part>(1, "Lamp");
            part.Modules.Add(new Lamp());
            // Index 5 names no module and index 0 is a Lamp, not a Switch, so only the third pin
            // produces a value.
            Enter(Pin(1, 5, "Lamp", "power", 100f, 100f), Pin(1, 0, "Switch", "power", 100f, 300f),
                Pin(1, 0, "Lamp", "power", 100f, 500f));
            Assert.Equal(new[] { "7.00" }, Values());
        }

        [Fact]
        public void ModeSwitchEnginesShareAPinThatReadsTheRunningMode() {
            Part engine = Engine(1);
            Mouse.HoveredPart = engine;
            Enter(Pin(1, 2, "Rocket", "finalThrust", 100f, 100f), Pin(1, 1, "Jet", "intake", 100f, 300f));
            // The Rocket and Jet pins name different modes of one engine, and both show values.
            Assert.Equal(new[] { "200.00KN", "0.50" }, Values());
            ((MultiModeEngine)engine.Modules[0]).runningPrimary = true;
            FlightScene.Frame();
            Assert.Equal("10.00KN", Values()[0]);

            // When the picker is opened on the hovered engine, Thrust is already ticked because
            // the existing pin counts for the mode-switch engine as a whole.
            OpenPanel();
            FlightScene.Click("Add Readout");
            FlightScene.Click(new Vector2(1500f, 900f));
            Assert.Contains("[x] Thrust", Texts("Dual Engine"));
        }

        [Fact]
        public void AServoIsRefreshedEveryFifthOfASecondUntilARefreshThrows() {
            Part arm = Add<Part>(1, "Arm");
            Servo servo = new Servo { position = 12.5f };
            Servo broken = new Servo { broken = true };
            arm.Modules.Add(servo);
            arm.Modules.Add(broken);
            // Console output is captured so the single failure message can be counted, and the old
            // writer is restored even when an assert fails.
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            try {
                Enter(Pin(1, 0, "Servo", "displayedPosition", 100f, 100f),
                    Pin(1, 1, "Servo", "displayedPosition", 100f, 300f));
                Assert.Equal("12.5", Values()[0]);
                Frames(9);
                // After nine more frames the working servo has been refreshed once, and after two
                // more frames a second time.
                Assert.Equal(1, servo.refreshes);
                Frames(2);
                Assert.Equal(2, servo.refreshes);
                // The broken servo is tried once, logs one message, and is not tried again.
                Assert.Equal(1, broken.refreshes);
                Assert.Single(Regex.Matches(log.ToString(), "Could not refresh"));
            } finally {
                Console.SetOut(console);
            }
        }

        [Fact]
        public void ThePickerListsSectionsNumbersTitlesAndLabelsModes() {
            Part engine = Engine(1);
            engine.Resources.Add(new PartResource { resourceName = "Ore", maxAmount = 10 });
            engine.Modules.Add(new ModuleControlSurface());
            engine.Modules.Add(new Lamp());
            engine.Modules.Add(new Lamp());
            Mouse.HoveredPart = engine;
            Enter();
            OpenPanel();
            FlightScene.Click("Add Readout");
            FlightScene.Click(new Vector2(1500f, 900f));
            // Resources get their own section, the mode-switch engine is labelled with its modes,
            // and the two Lamps are numbered because they share a name.
            Assert.Equal(new[] {
                "Dual Engine", "Resources", "[ ] Ore", "Engine (follows the running mode)", "[ ] Thrust",
                "[ ] Intake", "Engine (Closed Cycle only)", "[ ] Specific Impulse", "ModuleControlSurface",
                "[ ] Surface angle (measured)", "Lamp (1)", "[ ] Power (power)", "[ ] Power (max power)",
                "Lamp (2)", "[ ] Power (power)", "[ ] Power (max power)", "Done" }, Texts("Dual Engine"));
        }

        [Fact]
        public void ASurfaceAngleIsMeasuredAndARotorShowsItsOutput() {
            // Each elevon's flap is rotated about x relative to an unrotated flap on the prefab,
            // by 7.5 and by -20 degrees.
            foreach (var (id, angle) in new[] { (1u, 7.5f), (2u, -20f) }) {
                Part elevon = Add<Part>(id, "Elevon");
                elevon.partInfo.partPrefab = new Part();
                elevon.partInfo.partPrefab.model.Add(new Transform { name = "flap" });
                elevon.model.Add(new Transform { name = "flap",
                    localRotation = Quaternion.AngleAxis(angle, Vector3.right) });
                elevon.Modules.Add(new ModuleControlSurface { transformName = "flap" });
            }
            Add<Part>(3, "Rotor").Modules.Add(new ModuleRoboticServoRotor { normalizedOutput = 0.5f, rpmLimit = 460f });
            Enter(Pin(1, 0, "ModuleControlSurface", "#measuredAngle", 100f, 100f),
                Pin(2, 0, "ModuleControlSurface", "#measuredAngle", 100f, 300f),
                Pin(3, 0, "ModuleRoboticServoRotor", "currentRPM", 100f, 500f));
            // The rotor's value is 0.5 × 460 = 230.
            Assert.Equal(new[] { "7.5°", "-20.0°", "230.00" }, Values());
        }

        [Fact]
        public void ThePanelScrollsPastEightRowsAndShrinksWhenRowsGo() {
            string[] pins = new string[9];
            for (uint i = 1; i <= 9; i++) {
                Add<Gauge>(i, "Gauge " + i);
                // The positions spread the windows on a grid; for example, i = 1 gives 1000, 0 and
                // i = 9 gives 600, 600.
                pins[i - 1] = Pin(i, -1, "Part", "speed", 600f + i % 3 * 400f, i / 3 * 200f);
            }
            Enter(pins);
            OpenPanel();
            // The panel height is recorded while nine rows overflow it.
            float scrolled = Panel.height;
            // With nine rows, the ninth gauge is not among the visible texts.
            Assert.DoesNotContain("Gauge 9\nSpeed", Texts("Part Readouts"));
            // Removing seven of the nine parts leaves two rows, so the panel no longer scrolls and
            // becomes shorter.
            vessel.parts.RemoveRange(2, 7);
            FlightScene.Frame();
            Assert.Contains("Gauge 2\nSpeed", Texts("Part Readouts"));
            Assert.True(Panel.height < scrolled);
        }
    }
}
