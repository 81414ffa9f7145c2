/*
 * What every test shares: a fresh game folder and flight state, a pins.cfg writer, the parts the
 * tests build, and a reader of the values that readout windows draw in segment glyphs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Expansions.Serenity;
using KSP.UI.Screens;
using UnityEngine;
using Xunit;

// The stand-in's game state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PartReadouts.Tests {
    public abstract class FlightTest : IDisposable {
        protected readonly string root = Directory.CreateTempSubdirectory("readouts").FullName;
        protected readonly Vessel vessel = new Vessel();

        protected FlightTest() {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            KSPUtil.ApplicationRootPath = root;
            FlightGlobals.ActiveVessel = vessel;
            FlightGlobals.ready = true;
            Mouse.HoveredPart = null;
            GUIUtility.hotControl = 0;
            InputLockManager.lockStack.Clear();
            Screen.SetResolution(1920, 1080, true);
        }

        public void Dispose() {
            FlightScene.Leave();
            Directory.Delete(root, true);
        }

        protected string SaveFile {
            get { return Path.Combine(root, "GameData/PartReadouts/PluginData/pins.cfg"); }
        }

        /// <summary>
        /// A PIN node written as Save writes it, so a file of them comes back unchanged.
        /// </summary>
        protected static string Pin(uint part, int module, string moduleName, string field, float x,
                                    float y, float scale = 2f, int mode = 0) {
            return "PIN\n{\n\tpart = " + part + "\n\tmodule = " + module + "\n\tmoduleName = " +
                moduleName + "\n\tfield = " + field + "\n\tx = " + x + "\n\ty = " + y +
                "\n\tr = 1\n\tg = 0.2\n\tb = 0.15\n\tscale = " + scale + "\n\tmode = " + mode + "\n}\n";
        }

        protected void Write(string saved) {
            Directory.CreateDirectory(Path.GetDirectoryName(SaveFile));
            File.WriteAllText(SaveFile, saved);
        }

        // Saves the pins, enters flight with the launcher ready and plays a frame.
        protected void Enter(params string[] pins) {
            if (pins.Length > 0)
                Write(string.Concat(pins));
            ApplicationLauncher.Start();
            FlightScene.Enter(typeof(ReadoutWindow).Assembly);
            FlightScene.Frame();
        }

        protected string Saved(string name, int pin = -1) {
            ConfigNode save = ConfigNode.Load(SaveFile);
            return (pin < 0 ? save : save.GetNodes("PIN")[pin]).GetValue(name);
        }

        protected int SavedPins {
            get { return ConfigNode.Load(SaveFile).GetNodes("PIN").Length; }
        }

        protected T Add<T>(uint id, string title) where T : Part, new() {
            T part = new T { persistentId = id };
            part.partInfo.title = title;
            vessel.parts.Add(part);
            return part;
        }

        protected Part Tank(uint id, string title, double amount, double max) {
            Part tank = Add<Part>(id, title);
            tank.Resources.Add(new PartResource { resourceName = "LiquidFuel", amount = amount,
                maxAmount = max, info = new PartResourceDefinition { displayName = "Liquid Fuel" } });
            tank.Resources.Add(new PartResource { resourceName = "Oxidizer", amount = 0, maxAmount = 0 });
            return tank;
        }

        // A mode switch (module 0) running its secondary, the Rocket (2); the Jet (1) is primary.
        protected Part Engine(uint id) {
            Part engine = Add<Part>(id, "Dual Engine");
            engine.Modules.Add(new MultiModeEngine { primaryEngineID = "AirBreathing",
                secondaryEngineID = "ClosedCycle", secondaryEngineModeDisplayName = "Closed Cycle",
                runningPrimary = false });
            engine.Modules.Add(new Jet { engineID = "AirBreathing", finalThrust = 10f, intake = 0.5f });
            engine.Modules.Add(new Rocket { engineID = "ClosedCycle", finalThrust = 200f, realIsp = 305f });
            return engine;
        }

        protected static ApplicationLauncherButton Button {
            get { return ApplicationLauncher.Instance.buttons.Single(); }
        }

        protected static void OpenPanel() {
            Button.SetTrue();
            FlightScene.Frame();
        }

        protected static void Frames(int count) {
            for (int i = 0; i < count; i++)
                FlightScene.Frame();
        }

        // Moves the cursor there for two frames, as the hover highlight trails by one.
        protected static void Hover(Vector2 point) {
            FlightScene.Frame(EventType.Ignore, point);
            FlightScene.Frame(EventType.Ignore, point);
        }

        protected static void Drag(Vector2 from, Vector2 to) {
            FlightScene.Frame(EventType.MouseDown, from);
            FlightScene.Frame(EventType.MouseDrag, to);
            FlightScene.Frame(EventType.MouseUp, to);
        }

        protected static bool Shows(string title) {
            return FlightScene.Windows.Any(w => w.title == title);
        }

        // The readout windows of the last frame, in pin order.
        protected static Rect[] Readouts {
            get { return FlightScene.Windows.Where(w => w.title == "").Select(w => w.rect).ToArray(); }
        }

        protected static Rect Panel {
            get { return FlightScene.Windows.Single(w => w.title == "Part Readouts").rect; }
        }

        // The texts shown inside the window of that title, in drawing order.
        protected static string[] Texts(string title) {
            Rect window = FlightScene.Windows.Single(w => w.title == title).rect;
            return FlightScene.Texts.Where(t => window.Contains(t.rect.center)).Select(t => t.text).ToArray();
        }

        // A point in a readout window, in glyph units of its scale from the window's corner.
        protected static Vector2 At(Rect window, float x, float y, float scale = 2f) {
            return new Vector2(window.x + x * scale, window.y + y * scale);
        }

        protected static Color Pixel(Vector2 point) {
            shot = ScreenCapture.CaptureScreenshotAsTexture();
            return Shot(point.x, point.y);
        }

        private static Texture2D shot;

        private static Color Shot(float x, float y) {
            return shot.GetPixel((int)x, Screen.height - 1 - (int)y);
        }

        /// <summary>
        /// Where each stroke, and no other, is lit, in glyph units; a dot sits 2.5 units left of a
        /// cell at 22.5 down. '°' and '%' are drawn from bars of their own.
        /// </summary>
        private static readonly (char stroke, float x, float y)[] Strokes = {
            ('a', 3f, 1f), ('b', 11.7f, 8.5f), ('c', 11.5f, 15f), ('d', 4f, 23f), ('e', 1.2f, 14.8f),
            ('f', 1.2f, 9.2f), ('1', 3f, 12f), ('2', 8.9f, 12.6f), ('i', 6.3f, 3.7f), ('l', 6.3f, 20.3f),
            ('h', 4.4f, 8.6f), ('j', 8.6f, 8.6f), ('k', 4.1f, 17.5f), ('m', 9f, 18.8f)
        };

        private static Dictionary<string, char> glyphs;

        /// <summary>
        /// Reads what a closed readout window draws in its cells: lit strokes matched against the
        /// addon's font, a blank for an unlit cell, so a right aligned value keeps its leading
        /// blanks.
        /// </summary>
        protected static string Value(int index) {
            if (glyphs == null) {
                glyphs = new Dictionary<string, char> { { "a", '°' }, { "jkm", '%' } };
                var font = (Dictionary<char, string>)typeof(ReadoutWindow)
                    .GetField("Font", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                foreach (var glyph in font)
                    glyphs.TryAdd(Lit(s => glyph.Value.Contains(s)), glyph.Key);
            }
            shot = ScreenCapture.CaptureScreenshotAsTexture();
            Rect window = Readouts[index];
            // A closed window is 71 units tall and 28 wider than its cells of 18.
            float scale = window.height / 71f;
            int cells = (int)Math.Round((window.width / scale - 28f) / 18f);
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < cells; i++) {
                Vector2 cell = At(window, 16f + 18f * i, 30f, scale);
                if (i > 0 && On(cell.x - 2.5f * scale, cell.y + 22.5f * scale))
                    text.Append('.');
                string lit = Lit(s => {
                    var p = Strokes.First(t => t.stroke == s);
                    return On(cell.x + p.x * scale, cell.y + p.y * scale);
                });
                char c;
                text.Append(lit == "" ? ' ' : glyphs.TryGetValue(lit, out c) ? c : '~');
            }
            return text.ToString();
        }

        protected static string[] Values() {
            return Enumerable.Range(0, Readouts.Length).Select(i => Value(i).Trim()).ToArray();
        }

        private static string Lit(Func<char, bool> on) {
            return string.Concat(Strokes.Where(p => on(p.stroke)).Select(p => p.stroke));
        }

        // Lit segments are the pin's full colour; unlit ones a faint 12% of it.
        private static bool On(float x, float y) {
            Color c = Shot(x, y);
            return Math.Max(c.r, Math.Max(c.g, c.b)) > 0.5f;
        }
    }

    // A part with a field of each kind that the readouts format differently.
    public class Gauge : Part {
        [KSPField(guiActive = true, guiName = "Speed", guiUnits = "m")]
        public float speed = 3.14159f;
        [KSPField(guiActive = true, guiName = "Heat", guiFormat = "F0", guiUnits = "K")]
        public double heat = 293.4;
        [KSPField(guiActive = true, guiName = "Count", guiFormat = "Q")]
        public int count = 42;
        [KSPField(guiActive = true, guiName = "Note")]
        public string note;
        [KSPField(guiName = "Hidden")]
        public float hidden;
    }

    public class Jet : ModuleEngines {
        [KSPField(guiActive = true, guiName = "Thrust", guiUnits = "kN")]
        public float finalThrust;
        [KSPField(guiActive = true, guiName = "Intake")]
        public float intake;

        public override string GetModuleDisplayName() { return "Engine"; }
    }

    public class Rocket : ModuleEngines {
        [KSPField(guiActive = true, guiName = "Thrust", guiUnits = "kN")]
        public float finalThrust;
        [KSPField(guiActive = true, guiName = "Specific Impulse")]
        public float realIsp;

        public override string GetModuleDisplayName() { return "Engine"; }
    }

    public class Lamp : PartModule {
        [KSPField(guiActive = true, guiName = "Power")]
        public float power = 7f;
        [KSPField(guiActive = true, guiName = "Power")]
        public float maxPower;
    }

    // Counts the game's refreshes of what it displays, and can fail them.
    public class Servo : BaseServo {
        public int refreshes;
        public bool broken;

        protected override void UpdatePAWUI(UI_Scene scene) {
            refreshes++;
            if (broken)
                throw new InvalidOperationException("broken");
            base.UpdatePAWUI(scene);
        }
    }
}
