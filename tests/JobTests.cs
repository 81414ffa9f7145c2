/*
 * One test for each job in JOBS.md, driving ReadoutWindow as the stand-in game creates it.
 */
using System.IO;
using System.Linq;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

namespace PartReadouts.Tests {
    public class JobTests : FlightTest {
        /// <summary>
        /// The colour that hovering a panel row must light that row's part with, and also the edge
        /// of its readout window.
        /// </summary>
        private static readonly Color Amber = new Color(1f, 0.85f, 0.2f);

        [Fact]
        public void J1_StartLoadsThePinsAndAddsOneButtonOnceTheLauncherIsReady() {
            Add<Gauge>(1, "Gauge");
            string saved = "x = 300\ny = 200\nlastR = 0.2\nlastG = 1\nlastB = 0.3\nlastScale = 2.5\n" +
                "lastMode = 2\n" + Pin(1, -1, "Part", "speed", 700, 400, 2.5f, 1)
                .Replace("r = 1\n\tg = 0.2\n\tb = 0.15", "r = 0.3\n\tg = 0.7\n\tb = 1");
            Write(saved);
            FlightScene.Enter(typeof(ReadoutWindow).Assembly);
            ApplicationLauncher.Start();
            GameEvents.onGUIApplicationLauncherReady.Fire();

            ApplicationLauncherButton button = Button;
            Assert.Equal(ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW,
                button.scenes);
            // The icon pixel is (1, 0.2, 0.15), which is neither the saved last colour (0.2, 1,
            // 0.3) nor this pin's colour (0.3, 0.7, 1).
            Assert.Equal(new Color(1f, 0.2f, 0.15f), ((Texture2D)button.texture).GetPixel(10, 30));
            OpenPanel();
            // At scale 2.5 a closed window of 172 by 71 glyph units gives 430 by 177.5, since 172
            // = 28 + 18 × 8 cells.
            Assert.Equal(new Rect(700f, 400f, 430f, 177.5f), Readouts.Single());
            Assert.Equal(new Vector2(300f, 200f), new Vector2(Panel.x, Panel.y));
            FlightScene.Leave();
            // Leaving rewrites the file, and the text, which Pin wrote in Save's own layout, must
            // come back byte for byte.
            Assert.Equal(saved, File.ReadAllText(SaveFile));
        }

        [Fact]
        public void J2_TheButtonOpensThePanelAndItsXClosesItWithThePicker() {
            Mouse.HoveredPart = Add<Gauge>(1, "Gauge");
            Enter();
            Assert.False(Shows("Part Readouts"));
            OpenPanel();
            FlightScene.Click("Add Readout");
            // With the picker armed, a click away from any window picks the hovered Gauge and
            // opens its window.
            FlightScene.Click(new Vector2(1500f, 900f));
            Assert.True(Shows("Gauge"));
            FlightScene.Click("Add Readout");

            // The panel's X, clicked while both the panel and the picker are open, must close both
            // of them and turn the button off.
            FlightScene.Click("X");
            FlightScene.Frame();
            Assert.Empty(FlightScene.Windows);
            Assert.False(Button.isOn);
            OpenPanel();
            // After the panel reopens it holds only its title, its X and the add button, with no
            // rows, and the Gauge picker stays shut.
            Assert.Equal(new[] { "Part Readouts", "X", "Add Readout" }, Texts("Part Readouts"));
            Assert.False(Shows("Gauge"));
            Button.SetFalse();
            FlightScene.Frame();
            Assert.Empty(FlightScene.Windows);
        }

        [Fact]
        public void J3_APickedPartsRowsAddAndRemovePins() {
            Gauge gauge = Add<Gauge>(1, "Gauge");
            Enter(Pin(1, -1, "Part", "speed", 1000f, 600f));
            OpenPanel();
            Mouse.HoveredPart = gauge;
            FlightScene.Click("Add Readout");
            // The cancel label disarms picking, so the next click on the hovered part opens
            // nothing.
            FlightScene.Click("Click a part... (cancel)");
            FlightScene.Click(new Vector2(1500f, 100f));
            FlightScene.Click("Add Readout");
            // A click on a readout window and a click with no part hovered neither pick anything
            // nor stop picking; the hovered click afterwards still opens the picker.
            FlightScene.Click(Readouts[0].center);
            Assert.False(Shows("Gauge"));
            Mouse.HoveredPart = null;
            FlightScene.Click(new Vector2(1500f, 100f));
            Assert.False(Shows("Gauge"));

            Mouse.HoveredPart = gauge;
            FlightScene.Click(new Vector2(1500f, 100f));
            // Speed is already pinned, so it shows [x]; Hidden has no guiActive and gets no row.
            Assert.Equal(new[] { "Gauge", "Part", "[x] Speed", "[ ] Heat", "[ ] Count", "[ ] Note", "Done" },
                Texts("Gauge"));
            FlightScene.Click("[ ] Heat");
            Assert.Equal(new[] { "speed", "heat" },
                ConfigNode.Load(SaveFile).GetNodes("PIN").Select(n => n.GetValue("field")));
            // The new pin is saved at scale 1.5, although the loaded pin has 2 and the file sets
            // no last scale.
            Assert.Equal("1.5", Saved("scale", 1));
            FlightScene.Click("[x] Heat");
            Assert.Equal(1, SavedPins);
            FlightScene.Click("Done");
            Assert.False(Shows("Gauge"));
        }

        [Fact]
        public void J4_EachPinOnTheVesselShowsItsValueInSegments() {
            Add<Gauge>(1, "Gauge");
            Tank(2, "Tank", 45, 180);
            Enter(Pin(1, -1, "Part", "speed", 100f, 100f), Pin(1, -1, "Part", "heat", 100f, 300f),
                Pin(2, -2, "Resource", "LiquidFuel", 100f, 500f), Pin(9, -1, "Part", "speed", 600f, 100f),
                Pin(1, -1, "Part", "gone", 600f, 300f));

            // Each value has 8 cells plus a dot that takes no cell of its own: 3.14159 with unit m
            // reads 3.14M, 293.4 with F0 and K reads 293K, and the fuel reads 45.0.
            Assert.Equal(new[] { "    3.14M", "    293K", "     45.0" },
                Enumerable.Range(0, 3).Select(Value));
            // Width is 2 × (28 + 18 × 8) = 344, so 8 cells at scale 2.
            Assert.Equal(344f, Readouts[0].width);
            // The first cell of the speed holds an unlit 8 at 12% of the pin's red.
            Assert.InRange(Pixel(At(Readouts[0], 19f, 31f)).r, 0.1f, 0.2f);
            FlightScene.Leave();
            // The pins to the absent part 9 and to the unknown field draw nothing here, but all
            // five are still saved when leaving.
            Assert.Equal(5, SavedPins);
        }

        [Fact]
        public void J5_ADroppedWindowSettlesFreeSnappedAndOnScreen() {
            Add<Gauge>(1, "Gauge");
            Enter(Pin(1, -1, "Part", "speed", 200f, 200f), Pin(1, -1, "Part", "heat", 1000f, 200f));
            Vector2 grab = Readouts[1].center;
            Drag(grab, grab + new Vector2(-700f, 50f));
            // Dropped at (300, 250) it would overlap the first window, which spans y 200 to 342,
            // so it settles just below it at y 342.
            Assert.Equal(new Rect(300f, 342f, 344f, 142f), Readouts[1]);

            grab = Readouts[1].center;
            Drag(grab, grab + new Vector2(-92f, 158f));
            // Moving by (-92, 158) from (300, 342) reaches (208, 500); x snaps 8 pixels to the
            // first window's x of 200.
            Assert.Equal(new Vector2(200f, 500f), new Vector2(Readouts[1].x, Readouts[1].y));
            grab = Readouts[1].center;
            Drag(grab, grab + new Vector2(1700f, 0f));
            // A drop at x 1900 is pulled back so the 344 wide window ends at the 1920 screen edge:
            // 1920 - 344 = 1576.
            Assert.Equal(1576f, Readouts[1].x);
            FlightScene.Leave();
            Assert.Equal("1576", Saved("x", 1));
        }

        [Fact]
        public void J6_TheGripSetsTheScaleThatNewPinsTake() {
            Mouse.HoveredPart = Add<Gauge>(1, "Gauge");
            Enter(Pin(1, -1, "Part", "speed", 200f, 200f));
            Rect window = Readouts[0];
            // The grip is grabbed 6 pixels inside the bottom right corner, and the pointer is
            // moved 86 pixels right.
            Drag(new Vector2(window.xMax - 6f, window.yMax - 6f), new Vector2(window.xMax + 80f, window.yMax));
            // The width goes from 344 to 430, which is 172 units at scale 2.5, so the drag sets
            // the scale and not a free width.
            Assert.Equal(430f, Readouts[0].width, 3);
            Assert.Equal("2.5", Saved("scale", 0));

            OpenPanel();
            FlightScene.Click("Add Readout");
            FlightScene.Click(new Vector2(1500f, 900f));
            FlightScene.Click("[ ] Heat");
            Assert.Equal("2.5", Saved("scale", 1));
        }

        [Fact]
        public void J7_TheEditorSetsColourAndModeForThePinAndNewPins() {
            Mouse.HoveredPart = Tank(1, "Tank", 1250, 5000);
            Enter(Pin(1, -2, "Resource", "LiquidFuel", 200f, 200f, 2f, 2));
            // In mode 2 the tank shows amount and maximum, 13 characters with their dots.
            Assert.Equal("1250.0/5000.0", Value(0));
            Rect window = Readouts[0];
            // The four clicks, given in glyph units from the window's corner, leave the pin in
            // mode 1 with colour (0.2, 1, 0.3); mode 1 shows 1250 of 5000 as 25%.
            FlightScene.Click(At(window, 19f, 19f));
            FlightScene.Click(At(window, 113f, 66f));
            FlightScene.Click(At(window, 113f, 136.5f));
            FlightScene.Click(At(window, 19f, 19f));
            Assert.Equal("     25%", Value(0));
            Assert.Equal(new[] { "0.2", "1", "0.3", "1" },
                new[] { "r", "g", "b", "mode" }.Select(name => Saved(name, 0)));

            OpenPanel();
            FlightScene.Click("Add Readout");
            FlightScene.Click(new Vector2(1500f, 900f));
            FlightScene.Click("[ ] Oxidizer");
            Assert.Equal(new[] { "0.2", "1", "0.3", "1" },
                new[] { "r", "g", "b", "mode" }.Select(name => Saved(name, 1)));
        }

        [Fact]
        public void J8_AWindowsXAndARowsXRemoveTheirPins() {
            Add<Gauge>(1, "Gauge");
            Enter(Pin(1, -1, "Part", "speed", 200f, 100f), Pin(1, -1, "Part", "heat", 200f, 300f),
                Pin(1, -1, "Part", "count", 200f, 500f));
            // This is the readout's own X near its top right, 158.5 of its 172 units across.
            FlightScene.Click(At(Readouts[0], 158.5f, 13.5f));
            Assert.Equal(2, Readouts.Length);
            Assert.Equal(2, SavedPins);

            OpenPanel();
            // The first X is the panel's close button, so the second one is the first row's, which
            // after the earlier removal is the heat pin.
            FlightScene.Click(FlightScene.Texts.Where(t => t.text == "X").ElementAt(1).rect.center);
            Assert.Equal(new[] { "42" }, Values());
            Assert.Equal("count", Saved("field", 0));
            Assert.Equal(1, SavedPins);
        }

        [Fact]
        public void J9_ThePanelListsRowsAndLightsTheHoveredOnesPart() {
            Tank(1, "Tank", 45, 180);
            Part second = Tank(2, "Tank", 90, 180);
            Enter(Pin(1, -2, "Resource", "LiquidFuel", 600f, 100f), Pin(2, -2, "Resource", "LiquidFuel", 600f, 300f),
                Pin(2, -2, "Resource", "Water", 600f, 500f));
            OpenPanel();
            // The two parts of the same title get a number each to tell them apart; the Water pin
            // names a resource its tank lacks and is marked unavailable with no number.
            Assert.Equal(new[] { "Tank (1)\nLiquid Fuel", "Tank (2)\nLiquid Fuel", "Tank\nWater (unavailable)" },
                Texts("Part Readouts").Where(t => t.Contains('\n')));

            Hover(FlightScene.Find("Tank (2)\nLiquid Fuel").center);
            Assert.True(second.highlightActive);
            Assert.Equal(Amber, second.highlightColor);
            // While its row is hovered, the readout's top edge is drawn amber too.
            Assert.Equal(Amber, Pixel(new Vector2(Readouts[1].center.x, Readouts[1].y + 1f)));
            Hover(new Vector2(1500f, 900f));
            Assert.False(second.highlightActive);
            Assert.Equal(Part.defaultHighlightColor, second.highlightColor);
        }

        [Fact]
        public void J10_TheCursorOverAWindowSetsTheHoverLock() {
            Mouse.HoveredPart = Add<Gauge>(1, "Gauge");
            // The pin to part 5 has no part and so no window, so the point where it would sit,
            // (1600, 150), must not lock.
            Enter(Pin(1, -1, "Part", "speed", 1000f, 600f), Pin(5, -1, "Part", "speed", 1500f, 100f));
            OpenPanel();
            FlightScene.Click("Add Readout");
            FlightScene.Click(new Vector2(1500f, 900f));
            foreach (var (x, y, locked) in new[] {
                         (150f, 150f, true), (1200f, 900f, false), (600f, 200f, true),
                         (1100f, 650f, true), (1600f, 150f, false) }) {
                Hover(new Vector2(x, y));
                Assert.Equal(locked, InputLockManager.lockStack.ContainsKey("PartReadoutsHover"));
            }
        }

        [Fact]
        public void J11_HidingTheUIHidesTheWindowsLightAndPicking() {
            Gauge gauge = Add<Gauge>(1, "Gauge");
            Enter(Pin(1, -1, "Part", "speed", 1000f, 600f));
            OpenPanel();
            FlightScene.Click("Add Readout");
            Hover(FlightScene.Find("Gauge\nSpeed").center);
            Assert.True(gauge.highlightActive);

            GameEvents.onHideUI.Fire();
            FlightScene.Frame();
            Assert.Empty(FlightScene.Windows);
            Assert.False(gauge.highlightActive);
            Mouse.HoveredPart = gauge;
            // While the UI is hidden, a click on the hovered part opens no picker, and none
            // appears once the UI is shown again.
            FlightScene.Click(new Vector2(1500f, 100f));
            GameEvents.onShowUI.Fire();
            FlightScene.Frame();
            Assert.Single(Readouts);
            Assert.True(Shows("Part Readouts"));
            Assert.False(Shows("Gauge"));
        }

        [Fact]
        public void J12_LeavingReleasesEverythingAndTheNextFlightLoadsItBack() {
            Gauge gauge = Add<Gauge>(1, "Gauge");
            Enter(Pin(1, -1, "Part", "speed", 1000f, 600f));
            OpenPanel();
            Hover(FlightScene.Find("Gauge\nSpeed").center);
            Assert.NotEmpty(InputLockManager.lockStack);
            Assert.True(gauge.highlightActive);
            ApplicationLauncher launcher = ApplicationLauncher.Instance;
            Texture icon = Button.texture;
            // The file is deleted before leaving, so finding the pin again at the next entry
            // proves that Leave wrote it.
            File.Delete(SaveFile);

            FlightScene.Leave();
            // Leaving removes the button, destroys its icon, releases every input lock and turns
            // off the part's highlight.
            Assert.Empty(launcher.buttons);
            Assert.True(icon.destroyed);
            Assert.Empty(InputLockManager.lockStack);
            Assert.False(gauge.highlightActive);
            Enter();
            Assert.Equal(new Vector2(1000f, 600f), new Vector2(Readouts.Single().x, Readouts.Single().y));
        }
    }
}
