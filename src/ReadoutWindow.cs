/*
 * Keeps a list of pins, each naming a part by persistent id, a module index or one of two negative
 * markers, and a field or resource, and draws each pin as a draggable IMGUI window showing the
 * current value in segment glyphs built from small bars. Start loads the pins and adds a toolbar
 * button. Update turns a click on a part into a picker window whose toggles add or remove pins.
 * OnGUI reads each pin whose part is on the active vessel, sizes its window and settles moved
 * windows so they do not overlap. Colour, scale and mode edits, removals and resizes are written
 * to a config file, which is also saved on destroy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Expansions.Serenity;
using KSP.UI.Screens;
using UnityEngine;

/*
 * HUD windows, each showing a field of a part or a resource it holds,
 * sized, coloured and moved by dragging. Choose the parts and fields from
 * the dialog opened by the toolbar button.
 */
namespace PartReadouts {
    /// <summary>
    /// Created each time the flight scene starts. Unity calls Start, Update, OnGUI and OnDestroy on
    /// it; the static textures, font table and servo refresh caches outlive any one instance.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ReadoutWindow : MonoBehaviour {
        /// <summary>
        /// Module index markers stored in a pin: -1 reads the part's own fields and -2 a resource;
        /// any index from zero up names a module in the part's module list.
        /// </summary>
        private const int PartFields = -1;
        public const int ResourceFields = -2;
        /// <summary>
        /// Pseudo field name that, on a control surface module, makes Read measure the surface
        /// transform's rotation instead of looking up a real field.
        /// </summary>
        private const string Measured = "#measuredAngle";
        /// <summary>
        /// All readouts in creation order; windows are drawn and settled in this order, and the
        /// panel lists its rows in it too.
        /// </summary>
        private readonly List<Pin> pins = new List<Pin>();
        /// <summary>
        /// Count of pins on the active vessel at the last Layout pass; it starts at -1 so the first
        /// count always differs. DrawManager uses it to switch to a scroll view past eight rows.
        /// </summary>
        private int listed = -1;

        /// <summary>
        /// The panel's and picker's screen rects. GUILayout windows grow to fit their content, so
        /// setting hud.height to 0 lets the panel shrink back.
        /// </summary>
        private Rect hud = new Rect(100f, 100f, 260f, 60f);
        private Rect picker = new Rect(440f, 100f, 380f, 450f);
        private Vector2 scroll;
        /// <summary>
        /// Part clicked while picking; the picker lists its fields and Row adds pins for it.
        /// </summary>
        private Part selected;
        /// <summary>
        /// visible shows the panel, picking waits in Update for a click on a part, and choosing
        /// shows the picker. ClosePanel clears all three.
        /// </summary>
        private bool visible;
        private ApplicationLauncherButton button;
        private Texture2D icon;
        private bool picking;
        private bool choosing;
        /// <summary>
        /// Set while the game's UI is hidden; OnGUI draws nothing then and the hover lock is
        /// released.
        /// </summary>
        private bool uiHidden;
        /// <summary>
        /// Window ids: the panel takes the component's instance id, the picker the next one, and
        /// each pin a further id from nextWindowId, so no two windows share one.
        /// </summary>
        private int hudId;
        private int pickerId;
        private int nextWindowId;
        /// <summary>
        /// Pin queued by an X button or an unticked picker row, and pin queued by a ticked row.
        /// OnGUI applies both on the next Layout event, so a Layout pass and the events after it
        /// draw the same windows and panel rows.
        /// </summary>
        private Pin removing;
        private Pin adding;
        private Vector2 listScroll;
        /// <summary>
        /// hoverNow is the pin whose panel row is under the cursor in the current Repaint.
        /// hoverPrev holds the one from the previous Repaint, and it drives both the part highlight
        /// and the readout outline.
        /// </summary>
        private Pin hoverNow;
        private Pin hoverPrev;
        /// <summary>
        /// Part currently given the hover highlight, kept so it can be reset when the hover moves
        /// elsewhere.
        /// </summary>
        private Part highlighted;

        /// <summary>
        /// Id of the input lock held while the cursor is over any of the mod's windows. hoverLocked
        /// mirrors whether it is set, so it is only set or removed on a change.
        /// </summary>
        private const string HoverLock = "PartReadoutsHover";
        private bool hoverLocked;
        /// <summary>
        /// SnapDistance is the snapping range in pixels. CharStep is the width of one character
        /// cell in glyph units, and SmallText the scale of label text against the value.
        /// </summary>
        private const float SnapDistance = 10f;
        private const float CharStep = 18f;
        private const float SmallText = 0.5f;
        /// <summary>
        /// MaxChars caps the cleaned text; MinCells is the fewest cells a value window shows.
        /// </summary>
        private const int MaxChars = 32;
        private const int MinCells = 8;
        /// <summary>
        /// Layout sizes in unscaled units; each drawn size is multiplied by the pin's scale. Frame
        /// is the border added on every side.
        /// </summary>
        private const float Edge = 5f;
        private const float Frame = 7f;
        private const float HeaderHeight = 20f;
        private const float ValueHeight = 32f;
        private const float EditorHeight = 70f;
        private const float ModeHeight = 18f;
        /// <summary>
        /// Bounds for a pin's scale, applied when loading and when dragging the resize grip.
        /// </summary>
        private const float MinScale = 0.8f;
        private const float MaxScale = 4f;

        /// <summary>
        /// Distance from the cursor to the window's right edge when the grip was grabbed, so the
        /// edge keeps that distance while dragging instead of jumping to the cursor.
        /// </summary>
        private float grabOffset;

        private const int fastenerStyle = 0;
        private static readonly string[] FastenerNames = {
            "Screws", "Phillips", "Hex bolts", "Hex socket",
            "Rivets", "Brass rivets"
        };
        private static readonly float[] FastenerAngles = {
            25f, 80f, 140f, 105f, 160f, 50f
        };
        private static readonly Texture2D[] fasteners = new Texture2D[6];

        /// <summary>
        /// Built on first use and reused for the session: the palette icon and the rounded corner
        /// mask.
        /// </summary>
        private static Texture2D palette;
        private static Texture2D mask;

        /// <summary>
        /// Preset colours offered in the editor; the first equals lastColor's starting value and
        /// the toolbar icon's colour.
        /// </summary>
        private static readonly Color[] Presets = {
            new Color(1f, 0.2f, 0.15f), new Color(1f, 0.7f, 0f),
            new Color(0.2f, 1f, 0.3f), new Color(0.3f, 0.7f, 1f),
            Color.white
        };

        /// <summary>
        /// Resource display modes by index: 0 the amount, 1 a percentage of capacity, 2 the amount
        /// over capacity, as FormatResource reads them.
        /// </summary>
        private static readonly string[] ModeNames = { "UNITS", "%", "BOTH" };
        /// <summary>
        /// Settings the most recent edit left behind; Row gives them to each new pin and Save
        /// persists them.
        /// </summary>
        private int lastMode;
        private Color lastColor = new Color(1f, 0.2f, 0.15f);
        private float lastScale = 1.5f;

        /// <summary>
        /// Config file under the game's root folder holding the panel position, the last settings
        /// and one PIN node per readout.
        /// </summary>
        private static string SaveFile {
            get {
                return Path.Combine(KSPUtil.ApplicationRootPath,
                    "GameData/PartReadouts/PluginData/pins.cfg");
            }
        }

        // Glyphs are built from named strokes: the segments a to f, the middle
        // halves 1 and 2, the centre bars i and l and the diagonals h, j, k and m.

        private static readonly Dictionary<char, string> Font =
            new Dictionary<char, string> {
            {'0', "abcdef"}, {'1', "bc"}, {'2', "abde12"}, {'3', "abcd12"},
            {'4', "bcf12"}, {'5', "acdf12"}, {'6', "acdef12"}, {'7', "abc"},
            {'8', "abcdef12"}, {'9', "abcdf12"}, {'A', "abcef12"}, {'B', "abcdil2"},
            {'C', "adef"}, {'D', "abcdil"}, {'E', "adef12"}, {'F', "aef12"},
            {'G', "acdef2"}, {'H', "bcef12"}, {'I', "adil"}, {'J', "bcde"},
            {'K', "ef1jm"}, {'L', "def"}, {'M', "bcefhj"}, {'N', "bcefhm"},
            {'O', "abcdef"}, {'P', "abef12"}, {'Q', "abcdefm"}, {'R', "abef12m"},
            {'S', "acdf12"}, {'T', "ail"}, {'U', "bcdef"}, {'V', "efkj"},
            {'W', "bcefkm"}, {'X', "hjkm"}, {'Y', "hjl"}, {'Z', "adjk"},
            {'-', "12"}, {'+', "12il"}, {'=', "d12"}, {'_', "d"},
            {'/', "jk"}, {'\\', "hm"}, {'(', "jm"}, {')', "hk"}, {'<', "jm"},
            {'>', "hk"}, {'*', "hijklm12"}, {'|', "il"}, {'?', "ab2l"},
            {'\'', "i"}, {'²', "abde12"}
        };

        /// <summary>
        /// Drawing state shared by DrawText, DrawChar and Bar: the current glyph's top left in
        /// pixels and the pixels per glyph unit. DrawText sets them before each glyph.
        /// </summary>
        private static float originX;
        private static float originY;
        private static float unit;

        /// <summary>
        /// Bold label style for picker headings, built on first use because GUI.skin can only be
        /// read inside OnGUI.
        /// </summary>
        private static GUIStyle headerStyle;

        // BaseServo refreshes its displayed fields in a non-public method.
        private static readonly MethodInfo UpdateMenu = typeof(BaseServo).GetMethod(
            "UpdatePAWUI", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// For each servo module, the Time.time after which RefreshServo may call its refresh
        /// again.
        /// </summary>
        private static readonly Dictionary<PartModule, float> nextRefresh =
            new Dictionary<PartModule, float>();
        /// <summary>
        /// Servo modules whose refresh threw; they are never tried again.
        /// </summary>
        private static readonly HashSet<PartModule> refreshFailed =
            new HashSet<PartModule>();

        /// <summary>
        /// Pins are loaded before anything is drawn. The button is added now if the launcher is
        /// ready, or later when its ready event fires; AddButton returns early once a button
        /// exists, so a second call adds nothing.
        /// </summary>
        public void Start() {
            hudId = GetInstanceID();
            pickerId = hudId + 1;
            nextWindowId = hudId + 2;
            GameEvents.onHideUI.Add(HideUI);
            GameEvents.onShowUI.Add(ShowUI);
            Load();
            icon = MakeIcon();
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            if (ApplicationLauncher.Ready)
                AddButton();
        }

        private void AddButton() {
            if (button != null || ApplicationLauncher.Instance == null)
                return;
            // The button's on and off callbacks open and close the panel; it shows in flight and
            // in map view.
            button = ApplicationLauncher.Instance.AddModApplication(
                OpenPanel, ClosePanel, null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW,
                icon);
        }

        private void OpenPanel() {
            visible = true;
        }

        /// <summary>
        /// Closing the panel also cancels part picking and hides the picker.
        /// </summary>
        private void ClosePanel() {
            visible = false;
            picking = false;
            choosing = false;
        }

        // The toolbar icon, drawn pixel by pixel with a drop shadow.
        private static Texture2D MakeIcon() {
            // Every pixel is cleared first, so only the logo strokes end up opaque.
            Texture2D texture = new Texture2D(38, 38, TextureFormat.ARGB32, false);
            for (int x = 0; x < 38; x++)
                for (int y = 0; y < 38; y++)
                    texture.SetPixel(x, y, Color.clear);
            // The shadow goes down first, one pixel down and right, and the logo is drawn over it.
            DrawLogo(texture, 1, new Color(0f, 0f, 0f, 0.65f));
            DrawLogo(texture, 0, new Color(1f, 0.2f, 0.15f));
            texture.Apply();
            return texture;
        }

        private static void DrawLogo(Texture2D texture, int offset, Color color) {
            Fill(texture, 7 + offset, 6 + offset, 8, 4, color);
            Fill(texture, 14 + offset, 9 + offset, 4, 9, color);
            Fill(texture, 4 + offset, 21 + offset, 4, 10, color);
            Fill(texture, 4 + offset, 9 + offset, 4, 9, color);
            Fill(texture, 7 + offset, 17 + offset, 8, 4, color);
            Fill(texture, 22 + offset, 21 + offset, 4, 10, color);
            Fill(texture, 25 + offset, 17 + offset, 8, 4, color);
        }

        private static void Fill(Texture2D texture, int left, int top, int width,
                                 int height, Color color) {
            // Texture rows count up from the bottom, so y is flipped to let callers give top-down
            // coordinates.
            for (int x = left; x < left + width; x++)
                for (int y = top; y < top + height; y++)
                    texture.SetPixel(x, 37 - y, color);
        }

        public void OnDestroy() {
            GameEvents.onHideUI.Remove(HideUI);
            GameEvents.onShowUI.Remove(ShowUI);
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            if (button != null && ApplicationLauncher.Instance != null)
                ApplicationLauncher.Instance.RemoveModApplication(button);
            if (icon != null)
                Destroy(icon);
            if (hoverLocked)
                InputLockManager.RemoveControlLock(HoverLock);
            // hoverPrev is cleared so UpdateHighlight returns the highlighted part to its default
            // before the component goes away; the pins are then saved.
            hoverPrev = null;
            UpdateHighlight(null);
            Save();
        }

        // The game's F2 hides the mod's own windows and buttons like any other.

        private void HideUI() {
            uiHidden = true;
        }

        private void ShowUI() {
            uiHidden = false;
        }

        // While the cursor is over one of the windows, clicks are kept from
        // reaching the scene behind.

        private void UpdateHoverLock() {
            bool hovering = false;

            if (!uiHidden && FlightGlobals.ready) {
                // Input.mousePosition counts y up from the bottom while GUI rects count down from
                // the top, so y is flipped before any Contains test.
                Vector2 point = new Vector2(Input.mousePosition.x,
                    Screen.height - Input.mousePosition.y);
                hovering = (visible && hud.Contains(point)) ||
                    (choosing && picker.Contains(point));

                // A pin window only counts when its part is on the active vessel, since only those
                // pins are drawn.
                if (!hovering) {
                    Vessel vessel = FlightGlobals.ActiveVessel;
                    foreach (Pin pin in pins)
                        if (pin.rect.Contains(point) &&
                            FindPart(vessel, pin.part) != null) {
                            hovering = true;
                            break;
                        }
                }
            }

            // The lock is only set or removed when the hover state changes, not every frame.
            if (hovering == hoverLocked)
                return;
            hoverLocked = hovering;

            if (hovering)
                InputLockManager.SetControlLock((ControlTypes)1024L, HoverLock);
            else
                InputLockManager.RemoveControlLock(HoverLock);
        }

        /// <summary>
        /// While picking, a left click outside all the mod's windows selects the part under the
        /// cursor and opens the picker for it. A click on a window is ignored, so pressing the
        /// panel's cancel button does not also pick the part behind it.
        /// </summary>
        public void Update() {
            UpdateHoverLock();

            if (!picking || uiHidden)
                return;
            if (!Input.GetMouseButtonDown(0))
                return;
            Vector2 point = new Vector2(Input.mousePosition.x,
                Screen.height - Input.mousePosition.y);
            if ((visible && hud.Contains(point)) ||
                (choosing && picker.Contains(point)))
                return;
            Vessel vessel = FlightGlobals.ActiveVessel;
            foreach (Pin pin in pins)
                if (FindPart(vessel, pin.part) != null && pin.rect.Contains(point))
                    return;
            Part part = Mouse.HoveredPart;
            // A click on empty space leaves picking on until a part is hit.
            if (part != null) {
                selected = part;
                choosing = true;
                picking = false;
                scroll = Vector2.zero;
            }
        }

        /// <summary>
        /// Each event pass updates the hover highlight on Repaint, draws the pin windows, applies a
        /// queued removal on Layout, resizes the panel when its row count changes, then draws the
        /// panel and the picker.
        /// </summary>
        public void OnGUI() {
            if (!FlightGlobals.ready)
                return;
            Vessel vessel = FlightGlobals.ActiveVessel;
            // On each Repaint the row found hovered in the previous Repaint becomes hoverPrev and
            // hoverNow is reset for DrawManager to fill again, so the highlight trails the cursor
            // by one frame. Hidden UI or a closed panel clears it.
            if (Event.current.type == EventType.Repaint) {
                hoverPrev = uiHidden || !visible ? null : hoverNow;
                hoverNow = null;
                UpdateHighlight(vessel);
            }

            if (uiHidden)
                return;
            // The game's skin applies to the panel and picker; readout windows pass GUIStyle.none
            // and paint themselves.
            GUI.skin = HighLogic.Skin;

            // Pins of parts not on the active vessel, and pins whose field can no longer be read,
            // get no window this frame but stay in the list and in the save file.
            foreach (Pin pin in pins) {
                Part part = FindPart(vessel, pin.part);
                if (part == null)
                    continue;
                string label, value;
                if (!Read(part, pin, out label, out value))
                    continue;

                // The window callback closes over pin, field and text, which hold this pin's values
                // for the frame.
                // Both strings lose tags and digit group separators, become upper case and are
                // capped at 32 characters.
                string text = Clean(value);
                string field = Clean(label);

                // Remember where the window sat when its editor opens, and put
                // it back when the editor closes unless it was moved meanwhile.

                if (pin.editingColor && !pin.wasEditing) {
                    pin.homeY = pin.rect.y;
                    pin.bumpSet = false;
                } else if (!pin.editingColor && pin.wasEditing) {
                    // bumpY is the y recorded on the first Repaint after the editor opened, after
                    // the taller window was clamped on screen. If y is still within half a pixel
                    // of it, the window was not dragged meanwhile, so it goes back to homeY.
                    if (pin.bumpSet && Mathf.Abs(pin.rect.y - pin.bumpY) < 0.5f)
                        pin.rect.y = pin.homeY;
                    pin.bumpSet = false;
                }
                pin.wasEditing = pin.editingColor;

                // The window is sized to its cells, taller while its editor is open.

                Vector2 size = Measure(pin, text);
                pin.rect.width = size.x;
                pin.rect.height = size.y;

                // The rect is clamped before it is passed in and again on return, so neither a
                // drag nor a size change leaves the window partly off screen. GUIStyle.none makes
                // the window draw no background of its own.
                pin.rect = OnScreen(GUI.Window(pin.windowId, OnScreen(pin.rect),
                    id => DrawReadout(pin, field, text), GUIContent.none,
                    GUIStyle.none));

                // An open editor stays in front and is not settled; otherwise a
                // moved window is settled among the others.

                if (pin.editingColor) {
                    GUI.BringWindowToFront(pin.windowId);
                    if (!pin.bumpSet && Event.current.type == EventType.Repaint) {
                        pin.bumpY = pin.rect.y;
                        pin.bumpSet = true;
                    }
                } else if (pin.rect != pin.placed) {
                    pin.rect = Settle(pin.rect, Obstacles(vessel, pin));
                    pin.placed = pin.rect;
                }
            }

            // Changing the list on Layout keeps the set of windows and panel rows the same between
            // a Layout pass and the events that follow it.
            if ((removing != null || adding != null) && Event.current.type == EventType.Layout) {
                pins.Remove(removing);
                if (adding != null)
                    AddPin(adding, float.NaN, float.NaN);
                removing = null;
                adding = null;
                Save();
            }

            // The hud shrinks back to fit when the number of listed readouts changes.

            if (visible && Event.current.type == EventType.Layout) {
                // Counts only pins on the active vessel, which are the rows DrawManager shows.
                int now = 0;
                foreach (Pin pin in pins)
                    if (FindPart(vessel, pin.part) != null)
                        now++;
                if (now != listed)
                    hud.height = 0f;
                listed = now;
            }

            // Both windows are clamped onto the screen after each draw.
            if (visible)
                hud = OnScreen(GUILayout.Window(hudId, hud, DrawHud,
                    "Part Readouts", GUILayout.Width(340f)));
            // The picker is titled with the selected part's name and only draws while selected is
            // set.
            if (choosing && selected != null)
                picker = OnScreen(GUILayout.Window(pickerId, picker, DrawPicker,
                    selected.partInfo.title, GUILayout.Width(380f)));
        }

        /// <summary>
        /// Rects a pin must not overlap: other pins that are shown, already measured (width above
        /// zero) and not editing, since an open editor is neither settled nor an obstacle.
        /// </summary>
        private List<Rect> Obstacles(Vessel vessel, Pin self) {
            List<Rect> rects = new List<Rect>();
            foreach (Pin pin in pins)
                if (pin != self && !pin.editingColor && pin.rect.width > 0f &&
                    FindPart(vessel, pin.part) != null)
                    rects.Add(pin.rect);
            return rects;
        }

        /// <summary>
        /// Overlap with half a pixel of slack, so windows that only share an edge do not collide.
        /// Example: a ends at x 100 and b starts at 100; the test 100 &lt; 99.5 fails, so there is
        /// no overlap.
        /// </summary>
        private static bool Overlaps(Rect a, Rect b) {
            return a.x < b.xMax - 0.5f && b.x < a.xMax - 0.5f &&
                   a.y < b.yMax - 0.5f && b.y < a.yMax - 0.5f;
        }

        /// <summary>
        /// True when the window overlaps none of the rects; an empty list gives true.
        /// </summary>
        private static bool Free(Rect window, List<Rect> others) {
            foreach (Rect other in others)
                if (Overlaps(window, other))
                    return false;
            return true;
        }

        // Stops a window where it was dropped, unless it collides, in which
        // case the nearest free spot against the other windows' edges is chosen.

        private static Rect Settle(Rect wanted, List<Rect> others) {
            // Candidate x positions: the dropped x first, then for each other window the spots
            // flush to its left, flush to its right and aligned with its left edge; y likewise
            // with tops and bottoms. Index 0 is the dropped position, which Closest skips.
            List<float> xs = new List<float> { wanted.x };
            List<float> ys = new List<float> { wanted.y };
            foreach (Rect other in others) {
                xs.Add(other.x - wanted.width);
                xs.Add(other.xMax);
                xs.Add(other.x);
                ys.Add(other.y - wanted.height);
                ys.Add(other.yMax);
                ys.Add(other.y);
            }

            Rect best = wanted;
            // Only a colliding drop searches: every x and y pair is tried, and the nearest by
            // squared distance that is on screen and free wins. Example: width 172 dropped at x
            // 250 over a window spanning 100 to 300; -72 is off screen, 100 still overlaps, so x
            // 300 wins at distance 2500. With no valid pair the dropped rect is kept.
            if (!Free(wanted, others)) {
                float bestDistance = float.MaxValue;
                foreach (float x in xs)
                    foreach (float y in ys) {
                        Rect slot = new Rect(x, y, wanted.width, wanted.height);
                        float distance = (x - wanted.x) * (x - wanted.x) +
                                         (y - wanted.y) * (y - wanted.y);
                        if (distance >= bestDistance ||
                            OnScreen(slot) != slot ||
                            !Free(slot, others))
                            continue;
                        best = slot;
                        bestDistance = distance;
                    }
            }

            // Then lines up with another pin's edge, if it's close enough.

            best = Snap(best, new Rect(Closest(best.x, xs), best.y,
                best.width, best.height), others);
            // x is snapped first and y after, each kept only if the moved rect stays on screen and
            // free, so an edge within SnapDistance pixels pulls the window into line.
            best = Snap(best, new Rect(best.x, Closest(best.y, ys),
                best.width, best.height), others);
            return best;
        }

        /// <summary>
        /// Returns the edge nearest value within SnapDistance, scanning from index 1 to skip the
        /// value's own entry; a tie goes to the later edge. Example: value 103 and edges 103, 100,
        /// 110 give 100 at gap 3; 110 is 7 away and loses.
        /// </summary>
        private static float Closest(float value, List<float> edges) {
            float snapped = value;
            float gap = SnapDistance;
            for (int i = 1; i < edges.Count; i++) {
                float distance = Mathf.Abs(edges[i] - value);
                if (distance <= gap) {
                    snapped = edges[i];
                    gap = distance;
                }
            }
            return snapped;
        }

        /// <summary>
        /// Takes the snapped rect only when clamping would not move it and it overlaps nothing.
        /// </summary>
        private static Rect Snap(Rect current, Rect snapped, List<Rect> others) {
            return OnScreen(snapped) == snapped && Free(snapped, others)
                ? snapped : current;
        }

        // Keeps a window fully on the screen.

        private static Rect OnScreen(Rect window) {
            // When the window is larger than the screen the upper bound is 0, so it sits at the
            // left or top edge. Example: a 258 pixel window at x 1800 on a 1920 pixel screen moves
            // to 1662.
            window.x = Mathf.Clamp(window.x, 0f,
                Mathf.Max(0f, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0f,
                Mathf.Max(0f, Screen.height - window.height));
            return window;
        }

        // The panel listing the readouts, with the button to add one.

        private void DrawHud(int id) {
            // The close button sits at the panel's top right. SetFalse is passed false, so the
            // button's off callback is not invoked and ClosePanel is called directly.
            if (GUI.Button(new Rect(hud.width - 28f, 4f, 22f, 20f), "X")) {
                if (button != null)
                    button.SetFalse(false);
                ClosePanel();
            }

            // The same button starts and cancels picking.
            if (GUILayout.Button(picking ? "Click a part... (cancel)" : "Add Readout"))
                picking = !picking;

            DrawManager();
            // DragWindow comes last so the buttons above get their clicks first.
            GUI.DragWindow();
        }

        // Highlights the part whose readout row is under the cursor.

        private void UpdateHighlight(Vessel vessel) {
            // The wanted part is the hovered row's part when it is on the given vessel; nothing is
            // done when it is already the highlighted part, so highlight calls are not repeated
            // every frame.
            Part wanted = hoverPrev != null ? FindPart(vessel, hoverPrev.part) : null;
            if (wanted == highlighted)
                return;
            // The previous part returns to its default highlight before the new one is lit in
            // amber.
            if (highlighted != null)
                highlighted.SetHighlightDefault();
            highlighted = wanted;
            if (wanted != null) {
                wanted.SetHighlightColor(new Color(1f, 0.85f, 0.2f));
                wanted.SetHighlight(true, false);
            }
        }

        // More than eight readouts get a scrollable list.

        private void DrawManager() {
            Vessel vessel = FlightGlobals.ActiveVessel;
            // listed comes from the last Layout pass, so Layout and Repaint agree on whether the
            // scroll view exists.
            bool scrolled = listed > 8;
            if (scrolled)
                listScroll = GUILayout.BeginScrollView(listScroll,
                    GUILayout.Height(320f));

            // The first pass counts rows per part title and field label; the second numbers only
            // keys that occur more than once, in list order. Example: two tanks of the same title
            // showing the same resource get headings ending in (1) and (2).
            Dictionary<string, int> counts = new Dictionary<string, int>();
            Dictionary<string, int> numbers = new Dictionary<string, int>();

            foreach (Pin pin in pins) {
                Part part = FindPart(vessel, pin.part);
                if (part == null)
                    continue;
                string key = EntryKey(part, pin);
                int count;
                counts.TryGetValue(key, out count);
                counts[key] = count + 1;
            }

            foreach (Pin pin in pins) {
                Part part = FindPart(vessel, pin.part);
                if (part == null)
                    continue;

                // Readouts of the same part title and field are numbered
                // to tell them apart.

                string field = ReadLabel(part, pin);
                string key = EntryKey(part, pin);
                string heading = part.partInfo.title;
                if (counts[key] > 1) {
                    int number;
                    numbers.TryGetValue(key, out number);
                    numbers[key] = number = number + 1;
                    heading = heading + " (" + number + ")";
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label(heading + "\n" + field, GUILayout.Width(260f));
                // The X only queues the pin; OnGUI removes it on the next Layout and saves.
                if (GUILayout.Button("X", GUILayout.Width(30f)))
                    removing = pin;
                GUILayout.EndHorizontal();

                // The row's real rect is only known on Repaint.
                if (Event.current.type == EventType.Repaint &&
                    GUILayoutUtility.GetLastRect().Contains(Event.current.mousePosition))
                    hoverNow = pin;
            }

            if (scrolled)
                GUILayout.EndScrollView();
        }

        /// <summary>
        /// Label for a row. When Read fails, as for a field no longer present, the stored field
        /// name is shown with (unavailable).
        /// </summary>
        private static string ReadLabel(Part part, Pin pin) {
            string label, value;
            return Read(part, pin, out label, out value)
                ? label : pin.field + " (unavailable)";
        }

        /// <summary>
        /// Joins part title and label, so rows differing in either get no number.
        /// </summary>
        private static string EntryKey(Part part, Pin pin) {
            return part.partInfo.title + "|" + ReadLabel(part, pin);
        }

        /// <summary>
        /// Unscaled width of the cell area: 18 units per cell plus 14 of margin. Example: 8 cells
        /// give 158, and FullWidth adds 14 for the frame, giving 172.
        /// </summary>
        private static float BaseWidth(Pin pin) {
            return pin.cells * CharStep + 14f;
        }

        // The frame adds its width on both sides.

        private static float FullWidth(Pin pin) {
            return BaseWidth(pin) + 2 * Frame;
        }

        /// <summary>
        /// Cells only grow while the mode stays the same, so a value shrinking from 12345 to 9
        /// keeps its window width; a mode change resets them for a fresh fit.
        /// </summary>
        private static Vector2 Measure(Pin pin, string text) {
            if (pin.mode != pin.shownMode) {
                pin.cells = 0;       // switching mode starts a fresh fit
                pin.shownMode = pin.mode;
            }
            // At least MinCells and at least the text's cells. Example: 12.5 needs 3 cells, so 8
            // are kept.
            pin.cells = Mathf.Max(pin.cells, Mathf.Max(Cells(text), MinCells));
            // Unscaled height: 5 + 20 + 32 = 57, plus 70 for an open editor and 18 more for a
            // resource's mode buttons, plus 14 for the frame; 71 when closed, 159 for an open
            // resource editor.
            float unscaled = Edge + HeaderHeight + ValueHeight;
            if (pin.editingColor)
                unscaled += EditorHeight;
            if (pin.editingColor && pin.IsResource)
                unscaled += ModeHeight;
            unscaled += 2 * Frame;     // room for the frame

            // Shrink the scale so the window fits on the screen.

            pin.scale = Mathf.Min(pin.scale,
                Mathf.Min(Screen.width / FullWidth(pin),
                          Screen.height / unscaled));
            // Returns pixels: at scale 1.5 a closed 8 cell window is 258 by 106.5. The reduced
            // scale is written back to the pin and is not raised again here.
            return new Vector2(FullWidth(pin) * pin.scale, unscaled * pin.scale);
        }

        /// <summary>
        /// Draws a pin's window in window-local pixels: frame, palette button, close cross, field
        /// label, unlit cells and value, the colour and mode controls while editing, then the hover
        /// outline and resize grip.
        /// </summary>
        private void DrawReadout(Pin pin, string field, string text) {
            float scale = pin.scale;
            float width = BaseWidth(pin);

            DrawFrame(pin.rect.width, pin.rect.height, scale);

            // The contents sit inside the frame.

            float frame = Frame * scale;
            // The group offsets the content by the scaled frame, so the unscaled positions below
            // are measured from inside the frame.
            GUI.BeginGroup(new Rect(frame, frame,
                pin.rect.width - 2 * frame, pin.rect.height - 2 * frame));

            Rect colorRect = new Rect(Edge * scale, Edge * scale, 14f * scale, 14f * scale);
            Rect gridRect = new Rect(6f * scale, 7f * scale, 10f * scale,
                10f * scale);

            if (palette == null)
                palette = MakePalette();
            GUI.color = pin.color;
            GUI.DrawTexture(gridRect, palette);
            // An invisible button over the palette icon toggles the editor; closing it saves the
            // chosen colour.
            if (GUI.Button(colorRect, GUIContent.none, GUIStyle.none)) {
                pin.editingColor = !pin.editingColor;
                if (!pin.editingColor)
                    Save();
            }
            // A 9 unit close square at the top right; its cross is two diagonals of nine one unit
            // squares stepping half a unit each.
            Rect closeRect = new Rect((width - 11f) * scale, 2f * scale,
                9f * scale, 9f * scale);
            GUI.color = Color.gray;
            for (int i = 0; i <= 8; i++) {
                float step = i * 0.5f * scale;
                float block = closeRect.x + 2.5f * scale + step;
                GUI.DrawTexture(new Rect(block, closeRect.y + 2f * scale + step,
                    scale, scale), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(block, closeRect.y + 6f * scale - step,
                    scale, scale), Texture2D.whiteTexture);
            }
            if (GUI.Button(closeRect, GUIContent.none, GUIStyle.none))
                removing = pin;

            // How many half size characters fit on the label line: each takes 9 units (18 × 0.5)
            // after 19 units at the left and 12 at the right. Example: width 158 gives (158 − 31)
            // / 9, so 14 characters.
            int room = (int)((width - 19f - 12f) / (SmallText * CharStep));
            DrawText(Fit(field, room), 19f * scale, 6f * scale,
                scale * SmallText, pin.color);

            // Unlit 8 glyphs fill every cell at 12% alpha, then the value is right aligned to the
            // same edge so its lit segments land on the unlit ones. Example: 8 cells leave a 9
            // unit gap at the left, and 12.5 (3 cells) starts at width − 5 − 54.
            float gap = width - Edge - pin.cells * CharStep;
            Color empty = new Color(pin.color.r, pin.color.g, pin.color.b, 0.12f);
            for (int i = 0; i < pin.cells; i++)
                DrawText(DigitCell, (gap + i * CharStep) * scale,
                    23f * scale, scale, empty);
            DrawText(text, (width - Edge - Cells(text) * CharStep) * scale,
                23f * scale, scale, pin.color);

            if (pin.editingColor) {
                // lastColor only follows a change made in this editor, so opening it alone does
                // not replace the colour new pins receive.
                Color chosen = pin.color;
                DrawColorEditor(pin, width);
                if (pin.color.r != chosen.r || pin.color.g != chosen.g ||
                    pin.color.b != chosen.b)
                    lastColor = pin.color;
                if (pin.IsResource)
                    DrawModes(pin, width);
            }

            GUI.EndGroup();

            // The readout whose row is hovered in the panel gets an outline.
            if (pin == hoverPrev) {
                Color highlight = new Color(1f, 0.85f, 0.2f);
                Box(new Rect(0f, 0f, pin.rect.width, 2f), highlight);
                Box(new Rect(0f, pin.rect.height - 2f, pin.rect.width, 2f), highlight);
                Box(new Rect(0f, 0f, 2f, pin.rect.height), highlight);
                Box(new Rect(pin.rect.width - 2f, 0f, 2f, pin.rect.height), highlight);
            }

            // The grip is handled after the content and before DragWindow, so its MouseDown is
            // taken before the window drag can start.
            ResizeHandle(pin);
            // GUI.color is reset so later drawing is not tinted.
            GUI.color = Color.white;
            GUI.DragWindow();
        }

        // An outer plate, a face, a ring and a dark socket.

        private static void DrawFrame(float w, float h, float u) {
            // Four layers drawn back to front; each inset layer leaves a rim of the one below
            // visible.
            Color outside = new Color(0.29f, 0.30f, 0.32f);
            Color face = new Color(0.052f, 0.056f, 0.062f);
            Color ring = new Color(0.255f, 0.263f, 0.285f);
            Color socket = new Color(0.016f, 0.016f, 0.020f);
            RoundRect(new Rect(0f, 0f, w, h), 2.4f * u, outside);
            RoundRect(new Rect(1f, 1f, w - 2f, h - 2f),
                2.4f * u, face);
            // The socket is inset 3.6 units from the window edge; the ring reaches rim pixels
            // beyond it, at least 1.5.
            float inset = 3.6f * u;
            float rim = Mathf.Max(1.5f, 0.3f * u);
            RoundRect(new Rect(inset - rim, inset - rim,
                w - 2f * inset + 2f * rim, h - 2f * inset + 2f * rim),
                1.9f * u + rim, ring);
            RoundRect(new Rect(inset, inset, w - 2f * inset, h - 2f * inset),
                1.9f * u, socket);
        }

        // A rounded rectangle, drawn in nine slices of the mask texture.

        private static void RoundRect(Rect r, float radius, Color color) {
            // The mask is built on the first call and shared by every later one.
            if (mask == null)
                mask = MakeMask();
            // The radius is clamped to half the shorter side so the corner slices do not cross.
            // Example: a 10 pixel tall rect asked for radius 8 uses 5.
            radius = Mathf.Max(0f, Mathf.Min(radius,
                Mathf.Min(r.width, r.height) / 2f));
            GUI.color = color;

            // Cut points in x and y with matching texture coordinates: the mask's corner arcs fill
            // its outer quarters, so corners map to 0 to 0.25 and 0.75 to 1, and the middle slices
            // stretch.
            float[] xs = { r.x, r.x + radius, r.xMax - radius, r.xMax };
            float[] ys = { r.y, r.y + radius, r.yMax - radius, r.yMax };
            float[] us = { 0f, 0.25f, 0.75f, 1f };
            for (int row = 0; row < 3; row++)
                for (int col = 0; col < 3; col++) {
                    float w = xs[col + 1] - xs[col];
                    float h = ys[row + 1] - ys[row];
                    if (w <= 0f || h <= 0f)
                        continue;
                    // Texture v counts up from the bottom, so screen row 0 takes the band from
                    // 0.75 to 1 and row 2 the band from 0 to 0.25.
                    Rect coords = new Rect(us[col], us[3 - row - 1],
                        us[col + 1] - us[col], us[3 - row] - us[3 - row - 1]);
                    GUI.DrawTextureWithTexCoords(new Rect(xs[col], ys[row], w, h),
                        mask, coords);
                }
        }

        // White inside, transparent outside, anti aliased at the edge.

        private static Texture2D MakeMask() {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.ARGB32, false);
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    // i and j are the pixel centre's distances to the nearest vertical and
                    // horizontal edge. Only inside the 16 pixel corner squares is the distance to
                    // that corner's arc centre used; elsewhere outside stays -1 and alpha is full.
                    float i = Mathf.Min(x + 0.5f, 64 - x - 0.5f);
                    float j = Mathf.Min(y + 0.5f, 64 - y - 0.5f);
                    float outside = -1f;
                    if (i < 16f && j < 16f)
                        outside = Mathf.Sqrt(
                            (16f - i) * (16f - i) + (16f - j) * (16f - j)) - 16f;
                    // Alpha is 0.5 minus the distance past the arc, clamped, a ramp about one
                    // pixel wide: half a pixel inside the curve gives 1, half a pixel outside
                    // gives 0.
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f,
                        Mathf.Clamp01(0.5f - outside)));
                }
            texture.Apply();
            return texture;
        }

        // A fastener head, drawn from a 48px texture supersampled when made,
        // turned by an angle of its own.

        private static void DrawFastener(float cx, float cy, float radius, int id) {
            Texture2D fastener = fasteners[fastenerStyle];
            if (fastener == null)
                fastener = fasteners[fastenerStyle] = MakeFastener(fastenerStyle);
            Matrix4x4 saved = GUI.matrix;
            GUIUtility.RotateAroundPivot(FastenerAngles[id % FastenerAngles.Length],
                new Vector2(cx, cy));
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(cx - radius, cy - radius, radius * 2f, radius * 2f),
                fastener);
            GUI.matrix = saved;
        }

        private static Texture2D MakeFastener(int style) {
            const int size = 48;
            Texture2D texture = new Texture2D(size, size, TextureFormat.ARGB32, true);
            texture.filterMode = FilterMode.Trilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int py = 0; py < size; py++)
                for (int px = 0; px < size; px++) {
                    float r = 0f, g = 0f, b = 0f, covered = 0f;
                    const int samples = 3;
                    for (int sy = 0; sy < samples; sy++)
                        for (int sx = 0; sx < samples; sx++) {
                            float x = ((px + (sx + 0.5f) / samples) / size) * 2f - 1f;
                            float y = ((py + (sy + 0.5f) / samples) / size) * 2f - 1f;
                            Color color = FastenerPixel(style, x, y);
                            r += color.r * color.a;
                            g += color.g * color.a;
                            b += color.b * color.a;
                            covered += color.a;
                        }
                    Color pixel = covered > 0f
                        ? new Color(r / covered, g / covered, b / covered,
                                    covered / (samples * samples))
                        : Color.clear;
                    texture.SetPixel(px, size - 1 - py, pixel);
                }
            texture.Apply();
            return texture;
        }

        // Hexagon distance, flat at top and bottom.

        private static float Hex(float x, float y) {
            return Mathf.Max(Mathf.Abs(x) * 0.866f + Mathf.Abs(y) * 0.5f,
                             Mathf.Abs(y));
        }

        // A metal head drawn per pixel: a lit dome with a slot, a cross or a
        // socket, a rivet, or a hex bolt.

        private static Color FastenerPixel(int style, float x, float y) {
            float d = Mathf.Sqrt(x * x + y * y);
            if (d > 1f)
                return Color.clear;

            Color metal = new Color(0.66f, 0.68f, 0.72f);
            Color dark = new Color(0.07f, 0.07f, 0.08f);

            // Hex bolt body, with a light that wraps around the faces.
            if (style == 2) {
                if (Hex(x, y) > 0.8f) {
                    float shade = Mathf.Clamp(0.55f - 0.3f * x - 0.4f * y,
                                              0.2f, 0.9f);
                    return d > 0.95f ? dark :
                        new Color(0.36f * shade + 0.1f, 0.37f * shade + 0.1f,
                                  0.40f * shade + 0.1f);
                }
                // A round lit dome in the middle.
                if (d < 0.6f) {
                    float z = d / 0.6f;
                    float bulge = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
                    float light = Mathf.Clamp(
                        -0.45f * x / 0.6f - 0.55f * y / 0.6f + 0.75f * bulge,
                        0f, 1f);
                    float intensity = 0.3f + 0.7f * light;
                    return new Color(metal.r * intensity,
                                     metal.g * intensity,
                                     metal.b * intensity);
                }
                float angle = Mathf.Atan2(y, x) + Mathf.PI;
                int hex = (int)Mathf.Floor(angle / (Mathf.PI / 3f)) % 6;
                float flat = (hex + 0.5f) * (Mathf.PI / 3f) - Mathf.PI;
                float facing = Mathf.Cos(flat) * -0.6f +
                               Mathf.Sin(flat) * -0.8f;
                float face = Mathf.Clamp(0.5f + 0.5f * facing, 0.18f, 1f);
                return new Color(metal.r * face, metal.g * face, metal.b * face);
            }

            if (d > 0.84f)
                return dark;

            // A shaded dome from above left: light and shadow bands.
            float xn = x / 0.84f;
            float yn = y / 0.84f;
            float r = d / 0.84f;
            float domeBulge = Mathf.Sqrt(Mathf.Max(0f, 1f - r * r));
            float lit = Mathf.Clamp(-0.45f * xn - 0.55f * yn + 0.75f * domeBulge,
                                    0f, 1f);
            float domeShade = 0.20f + 0.80f * lit;

            // A catchlight patch toward the upper left.
            float gloss = Mathf.Max(0f,
                1f - (Mathf.Pow(xn + 0.4f, 2f) + Mathf.Pow(yn + 0.42f, 2f)) * 40f);

            Color skin = new Color(
                metal.r * domeShade + gloss * 0.35f,
                metal.g * domeShade + gloss * 0.35f,
                metal.b * domeShade + gloss * 0.35f);
            Color groove = new Color(0.05f, 0.05f, 0.06f);

            // Head slot: a line across for a screw, a cross for phillips.
            switch (style) {
                case 0:
                    if (Mathf.Abs(yn) < 0.12f && Mathf.Abs(xn) < 0.82f)
                        return yn > 0.05f
                            ? new Color(0.42f, 0.44f, 0.48f) : groove;
                    return skin;
                case 1:
                    if ((Mathf.Abs(yn) < 0.09f && Mathf.Abs(xn) < 0.62f) ||
                        (Mathf.Abs(xn) < 0.09f && Mathf.Abs(yn) < 0.62f))
                        return groove;
                    return skin;
                // Hex socket: a dark hexagon recessed in the dome.
                case 3:
                    if (Hex(xn, yn) < 0.42f) {
                        float inside = 0.05f + 0.16f *
                            Mathf.Clamp((xn + yn) * 0.6f + 0.5f, 0f, 1f);
                        return new Color(inside, inside, inside * 1.05f);
                    }
                    return skin;
                case 4: // Rivet
                    // No slot, a lit flange with a dark ring inside it.
                    if (r > 0.8f) {
                        float flanged = 0.3f + 0.5f *
                            Mathf.Clamp(-0.5f * xn - 0.6f * yn + 0.6f, 0f, 1f);
                        return new Color(metal.r * flanged,
                                         metal.g * flanged,
                                         metal.b * flanged);
                    }
                    if (r > 0.75f)
                        return new Color(0.06f, 0.06f, 0.07f);
                    return skin;
                default: // Brass rivet, a plain brass dome
                    Color brass = new Color(0.86f, 0.63f, 0.26f);
                    float puff = 0.2f + 0.8f * lit;
                    if (r > 0.74f && r < 0.8f)
                        puff *= 0.45f;
                    if (r < 0.1f)
                        puff *= 0.6f;
                    return new Color(brass.r * puff + gloss * 0.6f,
                                     brass.g * puff + gloss * 0.55f,
                                     brass.b * puff + gloss * 0.4f);
            }
        }

        // A grip in the bottom right corner scales the window; dragging
        // anywhere else on the window moves it.

        private void ResizeHandle(Pin pin) {
            // The grip area is the 24 pixel square at the window's lower right.
            Rect corner = new Rect(pin.rect.width - 24f, pin.rect.height - 24f, 24f, 24f);

            // The dots start inside the frame, so the grip sits in the socket's corner.
            float size = Frame * pin.scale * 0.7f + Edge;
            float right = pin.rect.width - size;
            float bottom = pin.rect.height - size;
            // The grip brightens while the cursor is over it or while any control is held.
            bool near = GUIUtility.hotControl != 0 ||
                corner.Contains(Event.current.mousePosition);
            Color ink = near
                ? new Color(1f, 1f, 1f, 0.9f)
                : new Color(0.62f, 0.64f, 0.68f, 0.85f);
            // Six dots in a triangle: row i has i + 1 dots, 4 pixels apart.
            for (int i = 0; i < 3; i++)
                for (int j = 0; j <= i; j++)
                    Box(new Rect(right - j * 4f - 2f, bottom - (i - j) * 4f - 2f,
                        2f, 2f), ink);

            // A control id claims the drag: a MouseDown in the corner makes it the hot control,
            // and drags and the release are only handled while it stays hot.
            int control = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            if (e.type == EventType.MouseDown && e.button == 0 &&
                corner.Contains(e.mousePosition)) {
                GUIUtility.hotControl = control;
                grabOffset = pin.rect.width - e.mousePosition.x;
                e.Use();
            } else if (GUIUtility.hotControl == control && e.type == EventType.MouseDrag) {
                // Unscaled height, recovered from the current rect.
                float height = pin.rect.height / pin.scale;

                // The largest scale that keeps the window on the screen.

                float most = Mathf.Min((Screen.width - pin.rect.x) / FullWidth(pin),
                                       (Screen.height - pin.rect.y) / height);

                // Nor into another readout's box.

                if (!pin.editingColor)
                    foreach (Rect other in Obstacles(FlightGlobals.ActiveVessel, pin)) {
                        // Only windows that reach right of and below the pin's top left can be hit
                        // by growing it. obstructed is the scale at which the pin's right or
                        // bottom edge reaches the obstacle; the larger is used because both edges
                        // must pass before the two overlap. A window already overlapping gives no
                        // positive limit.
                        if (other.xMax <= pin.rect.x || other.yMax <= pin.rect.y)
                            continue;
                        float obstructed = Mathf.Max(
                            (other.x - pin.rect.x) / FullWidth(pin),
                            (other.y - pin.rect.y) / height);
                        if (obstructed > 0f)
                            most = Mathf.Min(most, obstructed);
                    }

                // The scale puts the right edge at the cursor plus grabOffset. Example: FullWidth
                // 172, cursor x 240 and grabOffset 18 give 258 / 172 = 1.5. MinScale is applied
                // last, so it overrides the screen and obstacle limits.
                float wanted = (e.mousePosition.x + grabOffset) / FullWidth(pin);
                pin.scale = Mathf.Max(MinScale,
                    Mathf.Min(wanted, Mathf.Min(MaxScale, most)));
                // lastScale follows, so the next new pin starts at this size.
                lastScale = pin.scale;
                e.Use();
            } else if (GUIUtility.hotControl == control && e.type == EventType.MouseUp) {
                GUIUtility.hotControl = 0;
                e.Use();
                // Saved once on release rather than on every drag step.
                Save();
            }
        }

        // Buttons choosing how a resource is shown, the current one filled
        // with the pin's own colour.

        private void DrawModes(Pin pin, float width) {
            float scale = pin.scale;
            // The mode buttons sit below the value (20 + 32) and the colour editor (70), 122 units
            // down, in three equal slots across the inner width.
            float top = HeaderHeight + ValueHeight + EditorHeight;
            float slot = (width - 2 * Edge) / ModeNames.Length;

            for (int i = 0; i < ModeNames.Length; i++) {
                bool chosen = pin.mode == i;
                Rect block = new Rect((Edge + i * slot + 1f) * scale,
                    top * scale, (slot - 2f) * scale, 15f * scale);
                Box(block, chosen ? pin.color : new Color(0.15f, 0.15f, 0.15f));

                // The label is centred, dark on the chosen block.

                float label = ModeNames[i].Length * CharStep * SmallText * scale;
                DrawText(ModeNames[i], block.x + (block.width - label) / 2f,
                    block.y + 1.5f * scale, scale * SmallText,
                    chosen ? Color.black : pin.color);

                if (GUI.Button(block, GUIContent.none, GUIStyle.none)) {
                    // Sets the pin's mode and the default for new pins; Measure sees the mode
                    // change and refits the cells.
                    pin.mode = i;
                    lastMode = i;
                    Save();
                }
            }
        }

        /// <summary>
        /// Five preset swatches in one row below the value, then R, G and B sliders 19, 35 and 51
        /// units further down; each slider returns its channel to be written back into the colour.
        /// </summary>
        private static void DrawColorEditor(Pin pin, float width) {
            float scale = pin.scale;
            float top = HeaderHeight + ValueHeight;
            float slot = (width - 2 * Edge) / Presets.Length;

            for (int i = 0; i < Presets.Length; i++) {
                Rect swatch = new Rect((Edge + i * slot + 2f) * scale, top * scale,
                    (slot - 4f) * scale, 14f * scale);
                Box(swatch, Presets[i]);
                if (GUI.Button(swatch, GUIContent.none, GUIStyle.none))
                    pin.color = Presets[i];
            }

            pin.color.r = Channel(pin, "R", pin.color.r, width, top + 19f, Color.red);
            pin.color.g = Channel(pin, "G", pin.color.g, width, top + 35f, Color.green);
            pin.color.b = Channel(pin, "B", pin.color.b, width, top + 51f, Color.blue);
        }

        /// <summary>
        /// A slider drawn as a grey track with a tinted fill proportional to amount, which is kept
        /// between 0 and 1.
        /// </summary>
        private static float Channel(Pin pin, string name, float amount,
                                     float width, float top, Color tint) {
            float scale = pin.scale;
            DrawText(name, 5f * scale, top * scale, scale * SmallText, tint);
            Rect track = new Rect(17f * scale, top * scale,
                (width - 2 * Edge - 14f) * scale, 12f * scale);
            Box(new Rect(track.x, track.y, track.width, track.height),
                new Color(0.15f, 0.15f, 0.15f));
            Box(new Rect(track.x, track.y, track.width * amount, track.height), tint);

            int control = GUIUtility.GetControlID(FocusType.Passive);
            Event e = Event.current;
            // A click sets the value at once, and it follows drags until the button is released.
            // Example: clicking a quarter of the way along the track gives 0.25.
            bool grab = e.type == EventType.MouseDown && e.button == 0 &&
                        track.Contains(e.mousePosition);
            if (grab)
                GUIUtility.hotControl = control;
            // While any other control is hot the value comes back unchanged.
            if (GUIUtility.hotControl != control)
                return amount;

            if (grab || e.type == EventType.MouseDrag) {
                amount = Mathf.Clamp((e.mousePosition.x - track.x) / track.width, 0f, 1f);
                e.Use();
            } else if (e.type == EventType.MouseUp) {
                GUIUtility.hotControl = 0;
                e.Use();
            }
            return amount;
        }

        // The palette icon that opens the colour editor, supersampled.

        private static Texture2D MakePalette() {
            Texture2D texture = new Texture2D(64, 64, TextureFormat.ARGB32, true);
            texture.filterMode = FilterMode.Trilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // Each pixel samples a 4 by 4 grid; alpha is the share of samples inside the shape and
            // the colour is white, so the icon takes its tint from GUI.color.
            const int samples = 4;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++) {
                    int inside = 0;
                    for (int sy = 0; sy < samples; sy++)
                        for (int sx = 0; sx < samples; sx++)
                            if (InPalette(x + (sx + 0.5f) / samples,
                                          y + (sy + 0.5f) / samples))
                                inside++;
                    // Rows are flipped so InPalette's y counts down from the top.
                    texture.SetPixel(x, 63 - y, new Color(1f, 1f, 1f,
                        inside / (float)(samples * samples)));
                }
            texture.Apply();
            return texture;
        }

        // A disc with a notch and five holes, like a painter's palette.

        private static bool InPalette(float x, float y) {
            // Inside the large disc and outside the notch and all five holes, in 64 pixel icon
            // coordinates.
            return Inside(x, y, 32f, 32f, 30f) &&
                   !Inside(x, y, 54f, 49f, 13f) &&
                   !Inside(x, y, 38f, 46f, 6f) &&
                   !Inside(x, y, 17f, 36f, 6f) &&
                   !Inside(x, y, 21f, 19f, 6f) &&
                   !Inside(x, y, 39f, 16f, 6f) &&
                   !Inside(x, y, 49f, 29f, 5f);
        }

        private static bool Inside(float x, float y, float cx, float cy,
                                   float radius) {
            return (x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius;
        }

        // Strips rich text tags and digit group separators, upper cases the
        // text and caps its length.

        private static string Clean(string value) {
            // Rich text tags are removed first so markup in a label or value is not drawn.
            string noTags = Regex.Replace(value, "<[^>]*>", "");
            string group = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
            // Group separators are removed only between a digit and three more digits, so
            // 1,234,567 with a comma separator becomes 1234567; a remaining comma would otherwise
            // be drawn as a decimal dot.
            if (group.Length > 0)
                noTags = Regex.Replace(noTags, "(?<=\\d)" + Regex.Escape(group) + "(?=\\d{3})", "");
            // Upper case because the font has only upper case letters; a character with no glyph
            // draws nothing but still takes a cell.
            string clean = noTags.Trim().ToUpperInvariant();
            return clean.Length > MaxChars ? clean.Substring(0, MaxChars) : clean;
        }

        // Cuts a text down to the room it has.

        private static string Fit(string text, int room) {
            // A negative room gives an empty string.
            return text.Length > room ? text.Substring(0, Mathf.Max(room, 0)) : text;
        }

        // Counts the cells a text takes; decimal separators take none.

        private static int Cells(string text) {
            // Example: 12.5 takes 3 cells, and -1,5 also takes 3.
            int cells = 0;
            foreach (char c in text)
                if (!IsDot(c))
                    cells++;
            return cells;
        }

        // A decimal separator is drawn between cells, as in a digital clock,
        // and culture dependent.

        private static bool IsDot(char c) {
            // Both . and , count, whichever one the current culture uses.
            return c == '.' || c == ',';
        }
        /// <summary>
        /// The glyph with all six outer segments and both middle halves lit, drawn in every cell as
        /// the unlit background.
        /// </summary>
        private const string DigitCell = "8";

        /// <summary>
        /// Fills an area with a solid colour by tinting the white texture; GUI.color is left set to
        /// that colour.
        /// </summary>
        private static void Box(Rect area, Color color) {
            GUI.color = color;
            GUI.DrawTexture(area, Texture2D.whiteTexture);
        }

        private static void DrawText(string text, float x, float y, float size,
                                     Color color) {
            // Paints only on Repaint, so layout and input events cost nothing. x and y are pixels,
            // and size is pixels per glyph unit.
            if (Event.current.type != EventType.Repaint)
                return;
            GUI.color = color;
            originY = y;
            unit = size;
            foreach (char c in text) {
                originX = x;
                // A dot does not advance x: it is drawn 4 units left of the next cell's origin at
                // the baseline, in the 5 unit gap after the previous glyph, which is 13 units
                // wide.
                if (IsDot(c)) {
                    Bar(-4f, 21f, 3f, 3f);
                } else {
                    DrawChar(c);
                    x += CharStep * size;
                }
            }
        }

        // Draws one glyph at the current origin.
        private static void DrawChar(char c) {
            // A few glyphs are built from bars directly instead of the stroke table; positions are
            // glyph units on a cell about 13 wide and 24 tall.
            if (c == ':') {
                Bar(5f, 6f, 3f, 3f);
                Bar(5f, 15f, 3f, 3f);
                return;
            }
            if (c == '°') {
                Bar(2f, 0f, 7f, 2f);
                Bar(2f, 6f, 7f, 2f);
                Bar(2f, 0f, 2f, 8f);
                Bar(7f, 0f, 2f, 8f);
                return;
            }
            if (c == '%') {
                Bar(0f, 2f, 5f, 5f);
                Bar(8f, 17f, 5f, 5f);
                // The percent slash is nine 3 unit squares stepping from upper right to lower
                // left.
                for (int i = 0; i <= 8; i++)
                    Bar(10f - i * 1.25f, 2f + i * 2.25f, 3f, 3f);
                return;
            }
            if (c == '#') {
                Bar(3f, 4f, 2f, 16f);
                Bar(8f, 4f, 2f, 16f);
                Bar(1f, 8f, 11f, 2f);
                Bar(1f, 14f, 11f, 2f);
                return;
            }

            string strokes;
            // Characters with no entry draw nothing.
            if (!Font.TryGetValue(c, out strokes))
                return;
            foreach (char stroke in strokes)
                switch (stroke) {
                    // Outer segments are 3 units thick and 9 long, leaving the corners open
                    // between them.
                    case 'a': Bar(2f, 0f, 9f, 3f); break;
                    case 'b': Bar(10f, 2f, 3f, 9f); break;
                    case 'c': Bar(10f, 13f, 3f, 9f); break;
                    case 'd': Bar(2f, 21f, 9f, 3f); break;
                    case 'e': Bar(0f, 13f, 3f, 9f); break;
                    case 'f': Bar(0f, 2f, 3f, 9f); break;
                    case '1': Bar(2f, 10.5f, 4.5f, 3f); break;
                    case '2': Bar(6.5f, 10.5f, 4.5f, 3f); break;
                    case 'i': Bar(5f, 2f, 3f, 9f); break;
                    case 'l': Bar(5f, 13f, 3f, 9f); break;
                    case 'h': Diagonal(2f, 3f, 5f, 9f); break;
                    case 'j': Diagonal(8f, 3f, 5f, 9f); break;
                    case 'k': Diagonal(5f, 13f, 2f, 19f); break;
                    case 'm': Diagonal(5f, 13f, 8f, 19f); break;
                }
        }

        /// <summary>
        /// A diagonal is six overlapping 3 unit squares at even steps from the first point to the
        /// second.
        /// </summary>
        private static void Diagonal(float x1, float y1, float x2, float y2) {
            for (int i = 0; i <= 5; i++)
                Bar(Mathf.Lerp(x1, x2, i / 5f), Mathf.Lerp(y1, y2, i / 5f),
                    3f, 3f);
        }

        /// <summary>
        /// Offsets and sizes are glyph units, scaled by unit and placed at the current origin; the
        /// colour is whatever GUI.color holds.
        /// </summary>
        private static void Bar(float x, float y, float width, float height) {
            GUI.DrawTexture(new Rect(originX + x * unit, originY + y * unit,
                                     width * unit, height * unit),
                            Texture2D.whiteTexture);
        }

        // A listing of every shown field in the part.

        private void DrawPicker(int id) {
            if (headerStyle == null) {
                headerStyle = new GUIStyle(GUI.skin.label);
                headerStyle.fontStyle = FontStyle.Bold;
            }
            // Sections: the part's own fields shown in flight, its resources, then each module
            // with such fields or that is a control surface.
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(360f));
            List<BaseField> owned = new List<BaseField>();
            foreach (BaseField f in selected.Fields)
                if (f.guiActive)
                    owned.Add(f);
            // Rows for the part's own fields store PartFields as their module, and resource rows
            // store ResourceFields.
            if (owned.Count > 0) {
                GUILayout.Label("Part", headerStyle);
                foreach (BaseField f in owned)
                    Row(PartFields, "Part", f.name, FieldTitle(selected.Fields, f, selected));
            }
            if (selected.Resources.Count > 0) {
                GUILayout.Label("Resources", headerStyle);
                foreach (PartResource r in selected.Resources)
                    Row(ResourceFields, "Resource", r.resourceName, ResourceTitle(r));
            }

            // Each module with fields to show, or a control surface:

            List<int> modules = new List<int>();
            Dictionary<string, int> names = new Dictionary<string, int>();
            // The first pass keeps the module indices to list and counts each title, so the second
            // pass can number titles that repeat.
            for (int m = 0; m < selected.Modules.Count; m++) {
                bool steers = selected.Modules[m] is ModuleControlSurface;
                if (PickerFields(selected.Modules[m]).Count == 0 && !steers)
                    continue;
                modules.Add(m);
                string title = ModuleTitle(selected, selected.Modules[m]);
                int n;
                names.TryGetValue(title, out n);
                names[title] = n + 1;
            }

            Dictionary<string, int> numbers = new Dictionary<string, int>();
            foreach (int m in modules) {
                PartModule module = selected.Modules[m];
                string title = ModuleTitle(selected, module);
                if (names[title] > 1) {
                    int number;
                    numbers.TryGetValue(title, out number);
                    numbers[title] = number = number + 1;
                    title = title + " (" + number + ")";
                }
                GUILayout.Label(title, headerStyle);
                // A control surface also gets the measured angle row, stored under the Measured
                // field name.
                if (module is ModuleControlSurface)
                    Row(m, module.moduleName, Measured, "Surface angle (measured)");
                foreach (BaseField f in PickerFields(module))
                    Row(m, module.moduleName, f.name, FieldTitle(module.Fields, f, module));
            }

            GUILayout.EndScrollView();
            // Done only closes the picker; each toggle has already saved.
            if (GUILayout.Button("Done"))
                choosing = false;
            GUI.DragWindow();
        }

        // A mode switch's other engine lists only the fields its primary
        // lacks, as the primary's readouts follow the running mode.

        private List<BaseField> PickerFields(PartModule module) {
            // Only fields shown in flight (guiActive) are offered.
            List<BaseField> fields = new List<BaseField>();
            PartModule primary = FirstMode(selected);
            // grouped is true for an engine of the part's mode switch other than the primary one.
            bool grouped = primary != null && module != primary &&
                IsModeEngine(selected, module);
            foreach (BaseField f in module.Fields) {
                if (!f.guiActive)
                    continue;

                if (grouped && HasField(primary, f.name))
                    continue;

                fields.Add(f);
            }
            return fields;
        }

        private static string ModuleTitle(Part part, PartModule module) {
            string title = null;
            // The display name call is wrapped because it may throw; a failed or empty name falls
            // back to moduleName.
            try {
                title = module.GetModuleDisplayName();
            } catch (Exception) {
            }
            if (string.IsNullOrEmpty(title))
                title = module.moduleName;

            // Mode engines get a suffix: the primary follows whichever mode runs, and the other is
            // labelled with the switch's display name for the secondary mode, or its engine id
            // when that is empty.
            if (IsModeEngine(part, module)) {
                MultiModeEngine ms = ModeSwitch(part);
                ModuleEngines engine = (ModuleEngines)module;
                if (module == FirstMode(part))
                    title += " (follows the running mode)";
                else
                    title += " (" + (string.IsNullOrEmpty(
                        ms.secondaryEngineModeDisplayName)
                        ? engine.engineID
                        : ms.secondaryEngineModeDisplayName) + " only)";
            }
            return title;
        }

        // The part's switch between two engine modes, if it has one.

        private static MultiModeEngine ModeSwitch(Part part) {
            // First MultiModeEngine on the part, or null.
            foreach (PartModule module in part.Modules) {
                MultiModeEngine ms = module as MultiModeEngine;
                if (ms != null)
                    return ms;
            }
            return null;
        }

        /// <summary>
        /// True for an engine module whose id equals either the primary or the secondary id of the
        /// part's mode switch.
        /// </summary>
        private static bool IsModeEngine(Part part, PartModule module) {
            ModuleEngines engine = module as ModuleEngines;
            MultiModeEngine ms = ModeSwitch(part);
            return engine != null && ms != null &&
                (engine.engineID == ms.primaryEngineID ||
                 engine.engineID == ms.secondaryEngineID);
        }

        /// <summary>
        /// First engine module with the given id; null when none has it.
        /// </summary>
        private static PartModule EngineWithId(Part part, string id) {
            foreach (PartModule module in part.Modules) {
                ModuleEngines engine = module as ModuleEngines;
                if (engine != null && engine.engineID == id)
                    return module;
            }
            return null;
        }

        private static PartModule FirstMode(Part part) {
            MultiModeEngine ms = ModeSwitch(part);
            return ms == null ? null
                : EngineWithId(part, ms.primaryEngineID);
        }

        /// <summary>
        /// Engine of the mode now running, picked by the switch's runningPrimary flag; null without
        /// a switch.
        /// </summary>
        private static PartModule RunningMode(Part part) {
            MultiModeEngine ms = ModeSwitch(part);
            if (ms == null)
                return null;
            return EngineWithId(part, ms.runningPrimary
                ? ms.primaryEngineID : ms.secondaryEngineID);
        }

        private static bool HasField(PartModule module, string name) {
            foreach (BaseField f in module.Fields)
                if (f.name == name)
                    return true;
            return false;
        }

        /// <summary>
        /// Both indices in range and both mode engines of the part. Negative indices, such as the
        /// part and resource markers, are never the same engine.
        /// </summary>
        private static bool SameEngine(Part part, int a, int b) {
            if (a < 0 || b < 0 || a >= part.Modules.Count || b >= part.Modules.Count)
                return false;
            return IsModeEngine(part, part.Modules[a]) &&
                   IsModeEngine(part, part.Modules[b]);
        }

        private void Row(int module, string moduleName, string field, string title) {
            Part part = selected;
            // A pin matches by part, field and module, or by a pair of mode engines, so a field's
            // toggle shows ticked from either mode's list.
            Pin existing = pins.Find(p => p.part == part.persistentId && p.field == field &&
                // One readout covers both engines of a mode switch.
                (p.module == module || SameEngine(part, p.module, module)));
            bool shown = existing != null;

            GUILayout.BeginHorizontal();
            GUILayout.Space(14f);
            // The toggle only acts on a change; an unchanged toggle returns here.
            bool wanted = GUILayout.Toggle(shown, title);
            GUILayout.EndHorizontal();
            if (wanted == shown)
                return;
            // New pins copy the last colour, scale and mode. The panel may already have handled
            // this event, so the change is only queued; OnGUI applies it on the next Layout, places
            // a new pin with AddPin and saves.
            if (wanted)
                adding = new Pin {
                    part = part.persistentId,
                    module = module,
                    moduleName = moduleName,
                    field = field,
                    color = lastColor,
                    scale = lastScale,
                    mode = lastMode,
                    shownMode = lastMode
                };
            else
                removing = existing;
        }

        private void AddPin(Pin pin, float x, float y) {
            // Default positions cycle over six slots: with two pins already in the list the new
            // one gets x 560 and y 280, and the seventh reuses the first slot. The zero size keeps
            // Obstacles from counting it until OnGUI measures it.
            int step = pins.Count % 6;
            if (float.IsNaN(x))
                x = 500f + step * 30f;
            if (float.IsNaN(y))
                y = 80f + step * 100f;
            pin.rect = new Rect(x, y, 0f, 0f);
            // Each pin gets a fresh window id, never reused in the session.
            pin.windowId = nextWindowId++;
            pins.Add(pin);
        }

        // Name collisions among a module's own fields get their own field name in brackets.

        private static string FieldTitle(BaseFieldList list, BaseField f, object host) {
            // Two fields get fixed titles whatever their GUI names are.
            if (f.name == "independentThrottle")
                return "Is Independent Throttle?";
            if (f.name == "independentThrottlePercentage")
                return "Throttle";

            string title = Title(f);
            // twins counts the field itself, so two or more means another field shares its title.
            int twins = 0;
            foreach (BaseField other in list)
                if (Title(other) == title)
                    twins++;
            if (twins < 2)
                return title;

            // The field name is split before each capital and lowered: maxThrust becomes max
            // thrust.
            StringBuilder split = new StringBuilder();
            foreach (char c in f.name) {
                if (char.IsUpper(c) && split.Length > 0)
                    split.Append(' ');
                split.Append(char.ToLower(c));
            }
            return title + " (" + split + ")";
        }

        private static string Title(BaseField f) {
            return string.IsNullOrEmpty(f.guiName) ? f.name : f.guiName;
        }

        /// <summary>
        /// Linear search of the vessel's parts by persistent id; null for a null vessel or a part
        /// not on it, which hides the pin.
        /// </summary>
        private static Part FindPart(Vessel vessel, uint id) {
            if (vessel == null)
                return null;
            foreach (Part part in vessel.parts)
                if (part.persistentId == id)
                    return part;
            return null;
        }

        // Reads a pin's label and value from a resource, the part's own
        // fields or one of its modules.

        private static bool Read(Part part, Pin pin, out string label, out string value) {
            // Defaults are the stored field name and n/a.
            label = pin.field;
            value = "n/a";
            object host = part;
            BaseFieldList list = part.Fields;

            // Resources are matched by name; a resource no longer in the part returns false.
            if (pin.IsResource) {
                foreach (PartResource r in part.Resources) {
                    if (r.resourceName != pin.field)
                        continue;
                    label = ResourceTitle(r);
                    value = FormatResource(r.amount, r.maxAmount, pin.mode);
                    return true;
                }
                return false;
            }

            // Module pins check that the index is in range and that the module there still has the
            // stored name, so a part whose module list changed is not read from the wrong module.
            if (pin.module != PartFields) {
                if (pin.module < 0 || pin.module >= part.Modules.Count)
                    return false;
                PartModule module = part.Modules[pin.module];
                if (module.moduleName != pin.moduleName)
                    return false;
                // An engine of a mode switch reads from whichever mode is running:
                if (IsModeEngine(part, module)) {
                    // Switches to the running mode's engine only when it has the field, so a field
                    // only one mode has still reads from the stored module.
                    PartModule running = RunningMode(part);
                    if (running != null && HasField(running, pin.field))
                        module = running;
                }
                if (pin.field == Measured) {
                    label = "Surface angle (measured)";
                    value = MeasureAngle(part, module as ModuleControlSurface);
                    return true;
                }
                // Servos get their displayed fields refreshed first:
                RefreshServo(module);
                host = module;
                list = module.Fields;
            }

            foreach (BaseField f in list) {
                if (f.name != pin.field)
                    continue;
                // FieldTitle sees the same field list the value is read from.
                label = FieldTitle(list, f, host);
                object raw = f.GetValue(host);
                ModuleRoboticServoRotor rotor = host as ModuleRoboticServoRotor;
                // For a rotor the RPM shown is normalizedOutput times rpmLimit rather than the
                // field's stored value.
                if (rotor != null && f.name == "currentRPM")
                    raw = rotor.normalizedOutput * rotor.rpmLimit;
                value = Format(f, raw);
                return true;
            }
            return false;
        }

        // A servo updates its displayed fields only when asked; ask it at
        // most every 0.2 seconds, and never again once it fails.

        private static void RefreshServo(PartModule module) {
            BaseServo servo = module as BaseServo;
            // Only BaseServo modules, only when the non-public method was found, and never after a
            // failure.
            if (servo == null || UpdateMenu == null || refreshFailed.Contains(module))
                return;
            float due;
            // At most one call per 0.2 seconds of game time per module: called at 10.0, it is due
            // again at 10.2.
            if (nextRefresh.TryGetValue(module, out due) && Time.time < due)
                return;
            nextRefresh[module] = Time.time + 0.2f;
            try {
                // Invoked with the flight scene; an exception is logged once and the module joins
                // refreshFailed.
                UpdateMenu.Invoke(servo, new object[] { UI_Scene.Flight });
            } catch (Exception e) {
                refreshFailed.Add(module);
                Debug.LogWarning("[PartReadouts] Could not refresh " +
                                 module.moduleName + ": " + e.Message);
            }
        }

        private static string ResourceTitle(PartResource r) {
            // The display name when there is one, else the resource name; everything from a ^
            // after the first character is dropped.
            string name = r.info == null || string.IsNullOrEmpty(r.info.displayName)
                ? r.resourceName : r.info.displayName;
            int split = name.IndexOf('^');
            return split > 0 ? name.Substring(0, split) : name;
        }

        private static string FormatResource(double amount, double max, int mode) {
            // Example: 45 of 180 gives 25% in mode 1, 45.0/180.0 in mode 2 and 45.0 otherwise;
            // zero capacity shows 0%.
            if (mode == 1)
                return (max > 0.0 ? amount / max * 100.0 : 0.0).ToString("F0") + "%";
            if (mode == 2)
                return amount.ToString("F1") + "/" + max.ToString("F1");
            return amount.ToString("F1");
        }

        private static string Format(BaseField field, object raw) {
            // A null value shows n/a without units.
            if (raw == null)
                return "n/a";
            string text = raw.ToString();
            IFormattable number = raw as IFormattable;
            if (number != null) {
                // The field's own format string, or F2 for float and double; other numbers get
                // null, their default format. A format the value rejects is ignored and the plain
                // ToString text kept. Units are appended: 3.14159f with units m/s shows 3.14m/s.
                string format = string.IsNullOrEmpty(field.guiFormat)
                    ? (raw is float || raw is double ? "F2" : null)
                    : field.guiFormat;
                try {
                    text = number.ToString(format, CultureInfo.CurrentCulture);
                } catch (FormatException) {
                }
            }
            return text + field.guiUnits;
        }

        // The surface's rotation against the prefab's, in -180..180, signed
        // by the direction of its axis.

        private static string MeasureAngle(Part part, ModuleControlSurface surface) {
            if (surface == null || part.partInfo.partPrefab == null)
                return "n/a";
            Transform current = part.FindModelTransform(surface.transformName);
            Transform placed = part.partInfo.partPrefab.FindModelTransform(surface.transformName);
            if (current == null || placed == null)
                return "n/a";
            // delta is the live transform's local rotation relative to the prefab's.
            Quaternion delta = Quaternion.Inverse(placed.localRotation) * current.localRotation;
            float angle;
            Vector3 axis;
            delta.ToAngleAxis(out angle, out axis);
            // ToAngleAxis gives 0 to 360 and values above 180 are folded, so 350 becomes -10; the
            // sign flips when the axis points against Vector3.right.
            if (angle > 180f)
                angle -= 360f;
            if (Vector3.Dot(axis, Vector3.right) < 0f)
                angle = -angle;
            return angle.ToString("F1") + "°";
        }

        /// <summary>
        /// A missing or unreadable file leaves the defaults. A pin is skipped when its part id or
        /// module index does not parse; missing colour channels keep the pin's initial colour,
        /// scale defaults to 1 and is clamped to 0.8 to 4, and a missing x or y becomes NaN so
        /// AddPin places it.
        /// </summary>
        private void Load() {
            if (!File.Exists(SaveFile))
                return;
            ConfigNode save = ConfigNode.Load(SaveFile);
            if (save == null)
                return;
            float x;
            if (float.TryParse(save.GetValue("x"), out x))
                hud.x = x;
            float y;
            if (float.TryParse(save.GetValue("y"), out y))
                hud.y = y;
            lastColor.r = ReadFloat(save, "lastR", lastColor.r);
            lastColor.g = ReadFloat(save, "lastG", lastColor.g);
            lastColor.b = ReadFloat(save, "lastB", lastColor.b);
            lastScale = Mathf.Clamp(ReadFloat(save, "lastScale", lastScale),
                                    MinScale, MaxScale);
            // lastMode is 0 when absent.
            lastMode = (int)ReadFloat(save, "lastMode", 0f);
            foreach (ConfigNode node in save.GetNodes("PIN")) {
                uint part;
                if (!uint.TryParse(node.GetValue("part"), out part))
                    continue;
                int module;
                if (!int.TryParse(node.GetValue("module"), out module))
                    continue;
                Pin pin = new Pin {
                    part = part,
                    module = module,
                    moduleName = node.GetValue("moduleName"),
                    field = node.GetValue("field")
                };
                pin.color.r = ReadFloat(node, "r", pin.color.r);
                pin.color.g = ReadFloat(node, "g", pin.color.g);
                pin.color.b = ReadFloat(node, "b", pin.color.b);
                pin.scale = Mathf.Clamp(ReadFloat(node, "scale", 1f), MinScale, MaxScale);
                pin.mode = pin.shownMode = (int)ReadFloat(node, "mode", 0f);
                AddPin(pin,
                       ReadFloat(node, "x", float.NaN),
                       ReadFloat(node, "y", float.NaN));
            }
        }

        /// <summary>
        /// GetValue returns null for a missing key and float.TryParse fails on null, so the
        /// fallback is used.
        /// </summary>
        private static float ReadFloat(ConfigNode node, string name, float fallback) {
            float value;
            return float.TryParse(node.GetValue(name), out value) ? value : fallback;
        }

        /// <summary>
        /// Rewrites the whole state each time: panel position, last settings, then one PIN node per
        /// pin in list order with its position, colour, scale and mode. Pins whose parts are not on
        /// the active vessel are written too. Failures are logged rather than thrown.
        /// </summary>
        private void Save() {
            try {
                ConfigNode save = new ConfigNode();
                save.AddValue("x", hud.x);
                save.AddValue("y", hud.y);
                save.AddValue("lastR", lastColor.r);
                save.AddValue("lastG", lastColor.g);
                save.AddValue("lastB", lastColor.b);
                save.AddValue("lastScale", lastScale);
                save.AddValue("lastMode", lastMode);
                foreach (Pin pin in pins) {
                    ConfigNode node = save.AddNode("PIN");
                    node.AddValue("part", pin.part);
                    node.AddValue("module", pin.module);
                    node.AddValue("moduleName", pin.moduleName);
                    node.AddValue("field", pin.field);
                    node.AddValue("x", pin.rect.x);
                    node.AddValue("y", pin.rect.y);
                    node.AddValue("r", pin.color.r);
                    node.AddValue("g", pin.color.g);
                    node.AddValue("b", pin.color.b);
                    node.AddValue("scale", pin.scale);
                    node.AddValue("mode", pin.mode);
                }
                // The folder is created first so the save works on a fresh install.
                Directory.CreateDirectory(Path.GetDirectoryName(SaveFile));
                save.Save(SaveFile);
            } catch (Exception e) {
                Debug.LogWarning("[PartReadouts] Could not save: " + e.Message);
            }
        }
    }
}
