/*
 * Draws a flight-scene overlay in which each pinned part value is its own IMGUI window, rendered
 * with a hand-built segment font. Update catches the click that chooses a part, DrawPicker toggles
 * which of its fields, resources or measured surface angle become pins, and OnGUI then reads,
 * cleans, measures, draws and places every pin each frame. Placement goes through Settle, which
 * keeps pin windows on screen and apart, while ResizeHandle, the colour editor and the mode
 * buttons change a pin's scale, colour and mode. The pins list is the state all of this shares;
 * Load fills it at start, and Save writes it after each edit and on destroy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace PartReadouts {
    /// <summary>
    /// The false argument makes the game create a fresh instance on every entry into the flight
    /// scene, so Start and OnDestroy bracket one flight session.
    /// </summary>
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public class ReadoutWindow : MonoBehaviour {
        /// <summary>
        /// One pinned readout: what to read (part id, module slot or sentinel, module name, field),
        /// where its window sits and how it looks; module holds PartFields, ResourceFields or an
        /// index into the part's modules, and cells, shownMode and placed are caches that Measure
        /// and OnGUI keep between frames.
        /// </summary>
        class Pin {
            public uint part;
            public int module;
            public string moduleName;
            public string field;
            public Rect rect;
            public Color color = new Color(1f, 0.2f, 0.15f);
            public float scale = 1.5f;
            public bool IsResource { get { return module == ResourceFields; } }
            public bool editingColor;
            public int mode;
            /// <summary>
            /// Mode that the current cells count was measured for; when mode differs, Measure
            /// clears cells so the new mode can start narrower.
            /// </summary>
            public int shownMode = -1;
            /// <summary>
            /// Widest cell count seen so far in this mode, at least MinCells; it only grows, so a
            /// value falling from 1000 to 999 keeps the window the same width.
            /// </summary>
            public int cells;
            /// <summary>
            /// Rect as last settled; OnGUI runs Settle again only when rect differs from it, that
            /// is after a drag, a resize or a size change.
            /// </summary>
            public Rect placed;
            public int windowId;
        }

        /// <summary>
        /// Sentinel module values: PartFields reads the part's own fields and ResourceFields reads
        /// the resource named by field; real module indices are 0 or above, which Read relies on.
        /// </summary>
        const int PartFields = -1;
        public const int ResourceFields = -2;
        /// <summary>
        /// Field name that no module field uses; Read treats it as a request to compute the
        /// control-surface deflection from transforms.
        /// </summary>
        const string Measured = "#measuredAngle";
        /// <summary>
        /// Every pin across all vessels; pins whose part is not on the active vessel are kept and
        /// saved but skipped in drawing, picking and obstacles.
        /// </summary>
        private readonly List<Pin> pins = new List<Pin>();
        Vector2 scroll;
        Part selected;
        bool visible;
        Rect hud = new Rect(100, 100, 260, 60);
        Rect picker = new Rect(440, 100, 380, 450);
        ApplicationLauncherButton button;
        Texture2D icon;
        /// <summary>
        /// picking waits for the next click on a part, choosing keeps the picker open for selected,
        /// and uiHidden mirrors the game's hide-UI toggle and suppresses all drawing and picking.
        /// </summary>
        bool picking, choosing, uiHidden;
        int hudId, pickerId, nextWindowId;
        /// <summary>
        /// Pin queued for removal by an X button or an unticked picker row, and pin queued by a
        /// ticked row; OnGUI applies them only during a Layout event, so the list does not change
        /// between a Layout pass and the events after it.
        /// </summary>
        Pin removing;
        Pin adding;
        Vector2 listScroll;
        /// <summary>
        /// Number of pins on the active vessel at the last hud layout; -1 makes the first
        /// comparison differ.
        /// </summary>
        int listed = -1;
        /// <summary>
        /// Colour, scale and mode of the last edit; new pins start with them, and they are saved
        /// alongside the pins.
        /// </summary>
        Color lastColor = new Color(1f, 0.2f, 0.15f);
        float lastScale = 1.5f;
        int lastMode;
        /// <summary>
        /// Distance from the mouse to the window's right edge when a resize drag begins.
        /// </summary>
        float grabOffset;
        /// <summary>
        /// SnapDistance doubles as the colour-dot size and width padding; CharStep is one digit
        /// cell in unscaled units, and SmallText scales header and button text.
        /// </summary>
        const float SnapDistance = 10f, CharStep = 18f, SmallText = 0.5f;
        /// <summary>
        /// MaxChars caps the cleaned text length; MinCells is the narrowest readout and also the
        /// pin count above which the hud list scrolls.
        /// </summary>
        const int MaxChars = 32, MinCells = 8;
        /// <summary>
        /// Layout metrics in unscaled units; each pin window is laid out at scale 1 and multiplied
        /// by pin.scale.
        /// </summary>
        const float Edge = 5f, HeaderHeight = 20f, ValueHeight = 32f, EditorHeight = 70f, ModeHeight = 18f;
        const float MinScale = 0.8f, MaxScale = 4f;
        /// <summary>
        /// Built lazily on first draw and shared by all pins; it is white with alpha only, so
        /// GUI.color tints it per pin.
        /// </summary>
        static Texture2D palette;
        /// <summary>
        /// Swatches offered by the colour editor; the first equals the default pin colour.
        /// </summary>
        static readonly Color[] Presets = {
            new Color(1f, 0.2f, 0.15f), new Color(1f, 0.7f, 0f), new Color(0.2f, 1f, 0.3f), new Color(0.3f, 0.7f, 1f), Color.white
        };
        /// <summary>
        /// Index matches Pin.mode as read by FormatResource: 0 amount, 1 percentage, 2 amount over
        /// maximum.
        /// </summary>
        static readonly string[] ModeNames = { "UNITS", "%", "BOTH" };

        /// <summary>
        /// One config file holds the hud position, the defaults and all pins, under the game's root
        /// directory.
        /// </summary>
        static string SaveFile {
            get { return Path.Combine(KSPUtil.ApplicationRootPath, "GameData/PartReadouts/PluginData/pins.cfg"); }
        }

        // ─── setup ───

        public void Start() {
            // Window ids must be unique among IMGUI windows: the instance id goes to the hud, the
            // next to the picker, and a running counter from there to pins, handed out by AddPin.
            hudId = GetInstanceID(); pickerId = hudId + 1; nextWindowId = hudId + 2;
            GameEvents.onHideUI.Add(HideUI);
            GameEvents.onShowUI.Add(ShowUI);
            // Load runs before any drawing so saved pins exist on the first OnGUI.
            Load();
            icon = MakeIcon();
            // The launcher may already be ready before Start, so both the event and a direct call
            // are used; the null check in AddButton stops them from adding two buttons.
            GameEvents.onGUIApplicationLauncherReady.Add(AddButton);
            if (ApplicationLauncher.Ready) AddButton();
        }

        void AddButton() {
            if (button != null || ApplicationLauncher.Instance == null) return;
            // The button's on and off callbacks open and close the panel, and it shows in flight
            // and map view.
            button = ApplicationLauncher.Instance.AddModApplication(OpenPanel, ClosePanel, null, null, null, null,
                ApplicationLauncher.AppScenes.FLIGHT | ApplicationLauncher.AppScenes.MAPVIEW, icon);
        }

        void OpenPanel() { visible = true; }

        /// <summary>
        /// Closing also cancels a pending pick and hides the picker.
        /// </summary>
        void ClosePanel() { visible = false; picking = false; choosing = false; }

        // ─── logo, drawn once ───

        static Texture2D MakeIcon() {
            // Every pixel is cleared first so only the shapes drawn below show.
            Texture2D texture = new Texture2D(38, 38, TextureFormat.ARGB32, false);
            for (int x = 0; x < 38; x++) for (int y = 0; y < 38; y++) texture.SetPixel(x, y, Color.clear);
            // Drawn twice: first a translucent dark copy shifted one pixel right and down, then
            // the coloured copy on top, which leaves a drop shadow.
            DrawLogo(texture, 1, new Color(0f, 0f, 0f, 0.65f));
            DrawLogo(texture, 0, new Color(1f, 0.2f, 0.15f));
            // Apply uploads the SetPixel changes to the GPU.
            texture.Apply();
            return texture;
        }

        static void DrawLogo(Texture2D texture, int offset, Color color) {
            Fill(texture, 7 + offset, 6 + offset, 8, 4, color);
            Fill(texture, 14 + offset, 9 + offset, 4, 9, color);
            Fill(texture, 4 + offset, 21 + offset, 4, 10, color);
            Fill(texture, 4 + offset, 9 + offset, 4, 9, color);
            Fill(texture, 7 + offset, 17 + offset, 8, 4, color);
            Fill(texture, 22 + offset, 21 + offset, 4, 10, color);
            Fill(texture, 25 + offset, 17 + offset, 8, 4, color);
        }

        static void Fill(Texture2D texture, int left, int top, int width, int height, Color color) {
            // Coordinates are given top-down, but SetPixel counts rows from the bottom, so y is
            // flipped across the 38-pixel height, e.g. top 6 becomes row 31.
            for (int x = left; x < left + width; x++)
                for (int y = top; y < top + height; y++) texture.SetPixel(x, 37 - y, color);
        }

        /// <summary>
        /// Removes the same handlers Start added, so a later flight's instance does not share
        /// events with this destroyed one, then saves the final layout.
        /// </summary>
        public void OnDestroy() {
            GameEvents.onHideUI.Remove(HideUI);
            GameEvents.onShowUI.Remove(ShowUI);
            GameEvents.onGUIApplicationLauncherReady.Remove(AddButton);
            if (button != null && ApplicationLauncher.Instance != null) ApplicationLauncher.Instance.RemoveModApplication(button);
            if (icon != null) UnityEngine.Object.Destroy(icon);
            Save();
        }

        void HideUI() { uiHidden = true; }

        void ShowUI() { uiHidden = false; }

        // ─── the pick ───

        public void Update() {
            // Acts only on the frame the left button goes down while a pick is pending.
            if (!picking || uiHidden || !Input.GetMouseButtonDown(0)) return;
            // Input.mousePosition counts y from the screen bottom, while GUI rects count from the
            // top, so y is flipped before the Contains tests.
            Vector2 mouse = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
            // Clicks on the hud, the open picker or any visible pin window belong to those windows
            // and must not select the part behind them.
            if (visible && hud.Contains(mouse)) return;
            if (choosing && picker.Contains(mouse)) return;
            Vessel vessel = FlightGlobals.ActiveVessel;
            foreach (Pin pin in pins) {
                if (FindPart(vessel, pin.part) != null && pin.rect.Contains(mouse)) return;
            }
            // A click on empty space leaves picking on, so the user can try again.
            Part hit = Mouse.HoveredPart;
            if (hit != null) {
                selected = hit;
                choosing = true;
                // One part per pick: picking ends and the picker opens at the top of its list.
                picking = false;
                scroll = Vector2.zero;
            }
        }

        // ─── every pin, its own window, every frame ───

        public void OnGUI() {
            // Nothing is drawn while the game UI is hidden or before flight globals are ready.
            if (uiHidden || !FlightGlobals.ready) return;
            GUI.skin = HighLogic.Skin;
            Vessel vessel = FlightGlobals.ActiveVessel;
            // Pins on other vessels or with unreadable values are skipped, so they get no window
            // this frame.
            foreach (Pin pin in pins) {
                Part part = FindPart(vessel, pin.part);
                if (part == null) continue;
                string label, value;
                if (!Read(part, pin, out label, out value)) continue;
                // Copies for the lambda, so the window callback draws this pin's values whenever
                // IMGUI invokes it.
                Pin shown = pin;
                string text = Clean(value);
                string field = Clean(label);
                // Size is set before GUI.Window so the window is drawn at the size the current
                // text needs; the position comes from the previous frame or a drag.
                Vector2 size = Measure(pin, text);
                pin.rect.width = size.x;
                pin.rect.height = size.y;
                // Clamped both going in and coming out, so neither a drag nor a resize leaves the
                // window off screen.
                pin.rect = OnScreen(GUI.Window(pin.windowId, OnScreen(pin.rect),
                    (int id) => DrawReadout(shown, field, text), GUIContent.none, GUIStyle.none));
                // While the colour editor is open the window grows over its neighbours, so it is
                // raised to the front and not settled; Obstacles ignores it too.
                if (pin.editingColor) {
                    GUI.BringWindowToFront(pin.windowId);
                } else if (pin.rect != pin.placed) {
                    // Runs only when the rect moved or resized since the last placement, so an
                    // untouched pin costs no search each frame.
                    pin.rect = Settle(pin.rect, Obstacles(vessel, pin));
                    pin.placed = pin.rect;
                }
            }
            // Deferred changes happen on Layout, before the frame's controls are built, and Save
            // persists them.
            if ((removing != null || adding != null) && Event.current.type == EventType.Layout) {
                pins.Remove(removing);
                if (adding != null) AddPin(adding, float.NaN, float.NaN);
                removing = null;
                adding = null;
                Save();
            }
            // When the number of listed pins changes, height is zeroed so GUILayout.Window
            // recomputes it and the hud shrinks as well as grows.
            if (visible && Event.current.type == EventType.Layout) {
                int count = 0;
                foreach (Pin pin in pins) if (FindPart(vessel, pin.part) != null) count++;
                if (count != listed) hud.height = 0;
                listed = count;
            }
            // The hud is clamped on screen after layout; the picker shows only while choosing with
            // a selected part.
            if (visible) hud = OnScreen(GUILayout.Window(hudId, hud, DrawHud, "Part Readouts", GUILayout.Width(340)));
            if (choosing && selected != null)
                picker = OnScreen(GUILayout.Window(pickerId, picker, DrawPicker, selected.partInfo.title, GUILayout.Width(380)));
        }

        // ─── collision: a window cannot end up inside another ───

        List<Rect> Obstacles(Vessel vessel, Pin self) {
            // Collects rects of other pins that are shown on the active vessel, already measured
            // (nonzero width) and not in colour editing.
            List<Rect> obstacles = new List<Rect>();
            foreach (Pin other in pins) {
                if (other != self && !other.editingColor && other.rect.width > 0
                        && FindPart(vessel, other.part) != null) obstacles.Add(other.rect);
            }
            return obstacles;
        }

        static bool Overlaps(Rect a, Rect b) {
            // Edges must overlap by more than half a pixel, so windows that touch after snapping,
            // or differ by float rounding, count as free.
            return a.x < b.xMax - 0.5f && b.x < a.xMax - 0.5f && a.y < b.yMax - 0.5f && b.y < a.yMax - 0.5f;
        }

        static bool Free(Rect window, List<Rect> others) {
            // An empty list means every rect is free.
            foreach (Rect other in others) if (Overlaps(window, other)) return false;
            return true;
        }

        // Somewhere sensible: where it was wanted, or beside another pin, on screen and free.
        static Rect Settle(Rect wanted, List<Rect> others) {
            // Candidate x positions are the wanted x plus, for each other pin, just left of it,
            // just right of it and aligned with its left edge; y works the same way, and every x
            // is paired with every y.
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
            Rect result = wanted;
            // A free wanted spot is kept; otherwise the on-screen free candidate closest by
            // squared distance wins. E.g. x 100 blocked by a pin spanning 90 to 248 can move to
            // 248 at cost 148² = 21904, while x -68 is off screen. If nothing fits, the wanted
            // rect stays. Cost is tested first, so Free runs only for closer candidates.
            if (!Free(wanted, others)) {
                float best = float.MaxValue;
                foreach (float x in xs) {
                    foreach (float y in ys) {
                        Rect candidate = new Rect(x, y, wanted.width, wanted.height);
                        float cost = (x - wanted.x) * (x - wanted.x) + (y - wanted.y) * (y - wanted.y);
                        if (cost >= best || OnScreen(candidate) != candidate || !Free(candidate, others)) continue;
                        result = candidate;
                        best = cost;
                    }
                }
            }
            // Then each axis separately snaps to an edge within SnapDistance, so pins line up; a
            // snap that would overlap or leave the screen is dropped, because Snap keeps the
            // current rect.
            result = Snap(result, new Rect(Closest(result.x, xs), result.y, result.width, result.height), others);
            result = Snap(result, new Rect(result.x, Closest(result.y, ys), result.width, result.height), others);
            return result;
        }

        /// <summary>
        /// Index 0 holds the wanted coordinate itself and is skipped, so only other pins' edges
        /// attract. Ties go to the later edge, and with no edge within 10 px the value comes back
        /// unchanged, e.g. x 243 with edges 248 and 90 snaps to 248.
        /// </summary>
        static float Closest(float value, List<float> edges) {
            float best = value;
            float bestGap = SnapDistance;
            for (int i = 1; i < edges.Count; i++) {
                float gap = Mathf.Abs(edges[i] - value);
                if (gap <= bestGap) {
                    best = edges[i];
                    bestGap = gap;
                }
            }
            return best;
        }

        static Rect Snap(Rect current, Rect snapped, List<Rect> others) {
            return OnScreen(snapped) == snapped && Free(snapped, others) ? snapped : current;
        }

        static Rect OnScreen(Rect window) {
            // Mathf.Max keeps the upper bound non-negative, so a window wider than the screen is
            // pinned at 0.
            window.x = Mathf.Clamp(window.x, 0f, Mathf.Max(0f, Screen.width - window.width));
            window.y = Mathf.Clamp(window.y, 0f, Mathf.Max(0f, Screen.height - window.height));
            return window;
        }

        void DrawHud(int id) {
            // SetFalse(false) switches the launcher button off without firing its callback, so
            // ClosePanel is called directly.
            if (GUI.Button(new Rect(hud.width - 28, 4, 22, HeaderHeight), "X")) {
                if (button != null) button.SetFalse(false);
                ClosePanel();
            }
            if (GUILayout.Button(picking ? "Click a part... (cancel)" : "Add Readout")) picking = !picking;
            DrawManager();
            // Called last, so the buttons above get their clicks before a drag starts.
            GUI.DragWindow();
        }

        void DrawManager() {
            Vessel vessel = FlightGlobals.ActiveVessel;
            // The scroll view appears only above MinCells pins, using the count OnGUI set on
            // Layout, so Layout and Repaint build the same controls.
            bool scrolling = listed > MinCells;
            if (scrolling) listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(320));
            foreach (Pin pin in pins) {
                Part part = FindPart(vessel, pin.part);
                if (part == null) continue;
                string label, value;
                // An unreadable value still gets a row so the pin can be removed.
                if (!Read(part, pin, out label, out value)) label = pin.field + " (unavailable)";
                GUILayout.BeginHorizontal();
                // persistentId modulo 1000 tells identical parts apart by a short suffix, e.g.
                // 4012345678 shows as #678.
                GUILayout.Label(part.partInfo.title + " #" + part.persistentId % 1000 + "\n" + label, GUILayout.Width(260));
                // Removal is only queued, because the pins list is being iterated.
                if (GUILayout.Button("X", GUILayout.Width(30))) removing = pin;
                GUILayout.EndHorizontal();
            }
            if (scrolling) GUILayout.EndScrollView();
        }

        /// <summary>
        /// Unscaled window width: one CharStep per cell plus padding, e.g. 8 cells give 8 × 18 + 10
        /// + 4 = 158.
        /// </summary>
        static float BaseWidth(Pin pin) {
            return pin.cells * CharStep + SnapDistance + 4;
        }

        static Vector2 Measure(Pin pin, string text) {
            // Switching mode resets cells, so the width can shrink to fit the new format;
            // otherwise cells is the running maximum of the text's cells and MinCells.
            if (pin.mode != pin.shownMode) {
                pin.cells = 0;
                pin.shownMode = pin.mode;
            }
            pin.cells = Mathf.Max(pin.cells, Mathf.Max(Cells(text), MinCells));
            // Base height is the value row plus header and margins; the colour editor adds its
            // rows, and resource pins also get the mode buttons.
            float height = ValueHeight + 25;
            if (pin.editingColor) height += EditorHeight;
            if (pin.editingColor && pin.IsResource) height += CharStep;
            // Scale is lowered, never raised, to fit the screen, e.g. 158 wide on a 1280 screen
            // caps it near 8.1, so 1.5 stays and the window is 237 by 85.5 pixels.
            pin.scale = Mathf.Min(pin.scale, Mathf.Min(Screen.width / BaseWidth(pin), Screen.height / height));
            return new Vector2(BaseWidth(pin) * pin.scale, height * pin.scale);
        }

        /// <summary>
        /// Everything is laid out in unscaled units from BaseWidth and multiplied by pin.scale, so
        /// the whole readout grows uniformly; the frame uses pin.rect as Measure sized it.
        /// </summary>
        void DrawReadout(Pin pin, string field, string text) {
            float scale = pin.scale;
            float width = BaseWidth(pin);
            // A grey frame two pixels wide around a black face.
            Box(new Rect(0, 0, pin.rect.width, pin.rect.height), new Color(0.25f, 0.25f, 0.27f));
            Box(new Rect(2, 2, pin.rect.width - 4, pin.rect.height - 4), Color.black);

            // levels is the click area for the colour dot, a little larger than the dot drawn
            // inside it.
            Rect levels = new Rect(Edge * scale, Edge * scale, 14f * scale, 14f * scale);
            Rect dot = new Rect((Edge + 1) * scale, (Edge + 2) * scale, SnapDistance * scale, SnapDistance * scale);
            if (palette == null) palette = MakePalette();
            GUI.color = pin.color;
            GUI.DrawTexture(dot, palette);
            // Clicking toggles the colour editor; closing it saves the colour.
            if (GUI.Button(levels, GUIContent.none, GUIStyle.none)) {
                pin.editingColor = !pin.editingColor;
                if (!pin.editingColor) Save();
            }

            // Close control in the top-right corner; the cross is drawn as nine scaled dots along
            // each diagonal, half a unit apart.
            Rect close = new Rect((width - 11) * scale, 2f * scale, 9f * scale, 9f * scale);
            GUI.color = Color.gray;
            for (int i = 0; i <= 8; i++) {
                float step = i * SmallText * scale;
                float left = close.x + 2.5f * scale + step;
                GUI.DrawTexture(new Rect(left, close.y + 2f * scale + step, scale, scale), Texture2D.whiteTexture);
                GUI.DrawTexture(new Rect(left, close.y + 6f * scale - step, scale, scale), Texture2D.whiteTexture);
            }
            if (GUI.Button(close, GUIContent.none, GUIStyle.none)) removing = pin;

            // Header characters that fit between the dot and the close control, each SmallText ×
            // CharStep = 9 units wide; at width 158 that is (158 − 31) / 9 = 14 characters.
            int room = (int)((width - 19 - 12) / (SmallText * CharStep));
            DrawText(Fit(field, room), 19f * scale, (Edge + 1) * scale, scale * SmallText, pin.color);
            // Cells are right-aligned; each first gets a faint 8, with every segment lit, as an
            // unlit background, and the value is drawn over them right-aligned by its own cell
            // count.
            float start = width - Edge - pin.cells * CharStep;
            Color box = new Color(pin.color.r, pin.color.g, pin.color.b, 0.12f);
            for (int i = 0; i < pin.cells; i++) DrawText("8", (start + i * CharStep) * scale, 23f * scale, scale, box);
            DrawText(text, (width - Edge - Cells(text) * CharStep) * scale, 23f * scale, scale, pin.color);

            if (pin.editingColor) {
                Color before = pin.color;
                DrawColorEditor(pin, width);
                // Only a real RGB change becomes the default for new pins, so merely opening the
                // editor leaves lastColor as it was.
                if (pin.color.r != before.r || pin.color.g != before.g || pin.color.b != before.b) lastColor = pin.color;
                if (pin.IsResource) DrawModes(pin, width);
            }

            // Resize is handled before DragWindow, so a press on the grip is used up and does not
            // start a window drag.
            ResizeHandle(pin);
            GUI.color = Color.white;
            GUI.DragWindow();
        }

        // ─── the corner: grab it and make the readout bigger ───

        void ResizeHandle(Pin pin) {
            // grip is a 12-pixel square in the bottom-right corner; the grey dots drawn in it only
            // mark it.
            Rect grip = new Rect(pin.rect.width - 12, pin.rect.height - 12, 12, 12);
            for (int i = 0; i < 3; i++) Box(new Rect(pin.rect.width - Edge - i * 3, pin.rect.height - Edge, 2, 2), Color.gray);
            Box(new Rect(pin.rect.width - Edge, pin.rect.height - Edge - 3, 2, 2), Color.gray);
            Box(new Rect(pin.rect.width - Edge, pin.rect.height - Edge - 6, 2, 2), Color.gray);

            // A control id lets the drag keep hotControl even after the mouse leaves the grip.
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event current = Event.current;
            if (current.type == EventType.MouseDown && current.button == 0 && grip.Contains(current.mousePosition)) {
                GUIUtility.hotControl = id;
                // Mouse positions here are window-local, so mouse x plus grabOffset is the new
                // right edge being dragged.
                grabOffset = pin.rect.width - current.mousePosition.x;
                current.Use();
            } else if (GUIUtility.hotControl == id && current.type == EventType.MouseDrag) {
                // Unscaled height, recovered from the current rect.
                float height = pin.rect.height / pin.scale;
                // Largest scale that keeps the window on screen from its current top-left corner.
                float max = Mathf.Min((Screen.width - pin.rect.x) / BaseWidth(pin), (Screen.height - pin.rect.y) / height);
                // never bigger than the space it has, never under the next readout
                if (!pin.editingColor) {
                    foreach (Rect other in Obstacles(FlightGlobals.ActiveVessel, pin)) {
                        // Pins wholly left of or above this one cannot be grown into; for the
                        // rest, room is the larger of the horizontal and vertical scale that
                        // reaches them, since staying apart on either axis is enough to avoid
                        // overlap.
                        if (other.xMax <= pin.rect.x || other.yMax <= pin.rect.y) continue;
                        float room = Mathf.Max((other.x - pin.rect.x) / BaseWidth(pin), (other.y - pin.rect.y) / height);
                        if (room > 0) max = Mathf.Min(max, room);
                    }
                }
                // E.g. a 158-unit base with the right edge dragged to 395 gives scale 2.5, kept
                // between MinScale and the smaller of MaxScale and max; MinScale wins when max
                // falls below it.
                float wanted = (current.mousePosition.x + grabOffset) / BaseWidth(pin);
                pin.scale = Mathf.Max(MinScale, Mathf.Min(wanted, Mathf.Min(MaxScale, max)));
                lastScale = pin.scale;
                current.Use();
            } else if (GUIUtility.hotControl == id && current.type == EventType.MouseUp) {
                // Release frees the control and saves the new scale.
                GUIUtility.hotControl = 0;
                current.Use();
                Save();
            }
        }

        // ─── modes: units, %, both — only meaningful for resources ───

        void DrawModes(Pin pin, float width) {
            float scale = pin.scale;
            // Mode buttons sit below the value row and the colour editor, each a third of the
            // inner width.
            float top = (Edge + ValueHeight + 15 + EditorHeight) * scale;
            float cell = (width - SnapDistance) / ModeNames.Length;
            for (int i = 0; i < ModeNames.Length; i++) {
                bool chosen = pin.mode == i;
                Rect area = new Rect((Edge + i * cell + 1f) * scale, top, (cell - 2) * scale, 15f * scale);
                Box(area, chosen ? pin.color : new Color(0.15f, 0.15f, 0.15f));
                // Label width in pixels, used to centre the label in its button.
                float letters = ModeNames[i].Length * CharStep * SmallText * scale;
                DrawText(ModeNames[i], area.x + (area.width - letters) / 2, area.y + 1.5f * scale, scale * SmallText,
                    chosen ? Color.black : pin.color);
                // An invisible button over the drawn box; the choice also becomes the default for
                // new pins.
                if (GUI.Button(area, GUIContent.none, GUIStyle.none)) {
                    pin.mode = i;
                    lastMode = i;
                    Save();
                }
            }
        }

        // ─── the colour editor: presets, then R G B sliders ───

        static void DrawColorEditor(Pin pin, float width) {
            // Preset swatches fill one row, then three sliders set each channel directly on
            // pin.color; DrawReadout detects a change by comparing with the colour from before.
            float scale = pin.scale;
            float top = Edge + ValueHeight + 15;
            float cell = (width - SnapDistance) / Presets.Length;
            for (int i = 0; i < Presets.Length; i++) {
                Rect area = new Rect((Edge + i * cell + 2f) * scale, top * scale, (cell - 4f) * scale, 14f * scale);
                Box(area, Presets[i]);
                if (GUI.Button(area, GUIContent.none, GUIStyle.none)) pin.color = Presets[i];
            }
            pin.color.r = Channel(pin, "R", pin.color.r, width, top + 19, Color.red);
            pin.color.g = Channel(pin, "G", pin.color.g, width, top + 35, Color.green);
            pin.color.b = Channel(pin, "B", pin.color.b, width, top + 51, Color.blue);
        }

        /// <summary>
        /// A hand-made slider: a press inside the bar takes hotControl, and the press and each drag
        /// set amount from the mouse position along the bar, e.g. 25 of 100 pixels gives 0.25,
        /// clamped to 0–1 outside it. Release frees the control; while any other control is hot,
        /// amount comes back unchanged.
        /// </summary>
        static float Channel(Pin pin, string name, float amount, float width, float top, Color tint) {
            float scale = pin.scale;
            DrawText(name, Edge * scale, top * scale, scale * SmallText, tint);
            Rect line = new Rect(17 * scale, top * scale, (width - SnapDistance - 14f) * scale, 12f * scale);
            Box(new Rect(line.x, line.y, line.width, line.height), new Color(0.15f, 0.15f, 0.15f));
            // The filled part is proportional to the current amount.
            Box(new Rect(line.x, line.y, line.width * amount, line.height), tint);
            int id = GUIUtility.GetControlID(FocusType.Passive);
            Event current = Event.current;
            bool grab = current.type == EventType.MouseDown && current.button == 0 && line.Contains(current.mousePosition);
            if (grab) GUIUtility.hotControl = id;
            if (GUIUtility.hotControl != id) return amount;
            if (grab || current.type == EventType.MouseDrag) {
                amount = Mathf.Clamp((current.mousePosition.x - line.x) / line.width, 0f, 1f);
                current.Use();
            } else if (current.type == EventType.MouseUp) {
                GUIUtility.hotControl = 0;
                current.Use();
            }
            return amount;
        }

        /// <summary>
        /// Each of the 64 × 64 pixels tests a 4 × 4 grid of sample points against the shape, and
        /// hits over 16 becomes alpha, so the edges are anti-aliased; e.g. 12 of 16 samples inside
        /// gives alpha 0.75.
        /// </summary>
        static Texture2D MakePalette() {
            // Mipmaps with trilinear filtering keep the shape smooth when drawn small.
            Texture2D texture = new Texture2D(64, 64, TextureFormat.ARGB32, true);
            texture.filterMode = FilterMode.Trilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            for (int x = 0; x < 64; x++) {
                for (int y = 0; y < 64; y++) {
                    int hits = 0;
                    for (int i = 0; i < 4; i++)
                        for (int j = 0; j < 4; j++)
                            if (InPalette(x + (i + 0.5f) / 4f, y + (j + 0.5f) / 4f)) hits++;
                    // Rows are flipped because SetPixel counts from the bottom.
                    texture.SetPixel(x, 63 - y, new Color(1f, 1f, 1f, hits / 16f));
                }
            }
            texture.Apply();
            return texture;
        }

        /// <summary>
        /// The shape is a radius-30 disc centred in the texture, with six smaller discs cut out of
        /// it.
        /// </summary>
        static bool InPalette(float x, float y) {
            if (!Inside(x, y, 32, 32, 30)) return false;
            if (Inside(x, y, 54, 49, 13) || Inside(x, y, 38, 46, 6) || Inside(x, y, 17, 36, 6) || Inside(x, y, 21, 19, 6)
                    || Inside(x, y, 39, 16, 6) || Inside(x, y, 49, 29, 5)) return false;
            return true;
        }

        static bool Inside(float x, float y, float cx, float cy, float radius) {
            // Squared distance is compared with the squared radius, so no square root is needed;
            // points on the rim count as inside.
            return (x - cx) * (x - cx) + (y - cy) * (y - cy) <= radius * radius;
        }

        /// <summary>
        /// Strips rich-text tags, removes the culture's group separator between a digit and three
        /// more digits (e.g. 1,234.5 becomes 1234.5 where commas group), then trims, upper-cases
        /// because the font has capitals only, and cuts to MaxChars.
        /// </summary>
        static string Clean(string value) {
            string plain = Regex.Replace(value, "<[^>]*>", "");
            string separator = CultureInfo.CurrentCulture.NumberFormat.NumberGroupSeparator;
            if (separator.Length > 0) plain = Regex.Replace(plain, "(?<=\\d)" + Regex.Escape(separator) + "(?=\\d{3})", "");
            plain = plain.Trim().ToUpperInvariant();
            return plain.Length > MaxChars ? plain.Substring(0, MaxChars) : plain;
        }

        static string Fit(string text, int room) {
            // Truncates without an ellipsis; a negative room gives an empty string.
            return text.Length <= room ? text : text.Substring(0, Mathf.Max(room, 0));
        }

        /// <summary>
        /// Dots and commas take no cell, because DrawText draws them in the gap before the next
        /// character, so 12.5 needs 3 cells.
        /// </summary>
        static int Cells(string text) {
            int count = 0;
            foreach (char letter in text) if (!IsDot(letter)) count++;
            return count;
        }

        static bool IsDot(char c) {
            return c == '.' || c == ',';
        }

        static void Box(Rect area, Color color) {
            GUI.color = color;
            GUI.DrawTexture(area, Texture2D.whiteTexture);
        }

        static void DrawText(string text, float x, float y, float size, Color color) {
            // Drawing happens only on Repaint; on other events GUI.DrawTexture would draw nothing.
            if (Event.current.type != EventType.Repaint) return;
            GUI.color = color;
            // Shared statics pass the origin and size to DrawChar and Bar for the current
            // character.
            originY = y;
            unit = size;
            foreach (char letter in text) {
                originX = x;
                // A dot is drawn just left of the current position, between the previous character
                // and the next, and does not advance x; characters with no glyph still advance,
                // leaving a blank cell.
                if (IsDot(letter)) Bar(-4f, 21f, 3f, 3f);
                else { DrawChar(letter); x += CharStep * size; }
            }
        }

        /// <summary>
        /// Set by DrawText before each character; Bar multiplies its offsets by unit and adds the
        /// origin.
        /// </summary>
        static float originX, originY, unit;

        /// <summary>
        /// Glyphs fill a 13 by 24 unit cell; colon, degree, percent and hash are drawn directly,
        /// everything else comes from Font, and a character missing from Font draws nothing.
        /// </summary>
        static void DrawChar(char c) {
            if (c == ':') { Bar(5f, 6f, 3f, 3f); Bar(5f, 15f, 3f, 3f); return; }
            if (c == '°') {
                Bar(2f, 0f, 7f, 2f); Bar(2f, 6f, 7f, 2f);
                Bar(2f, 0f, 2f, 8f); Bar(7f, 0f, 2f, 8f);
                return;
            }
            if (c == '%') {
                Bar(0f, 2f, 5f, 5f); Bar(8f, 17f, 5f, 5f);
                // The percent slash is nine squares stepped from top right to bottom left.
                for (int i = 0; i <= 8; i++) Bar(10f - i * 1.25f, 2f + i * 2.25f, 3f, 3f);
                return;
            }
            if (c == '#') {
                Bar(3f, 4f, 2f, 16f); Bar(8f, 4f, 2f, 16f);
                Bar(1f, 8f, 11f, 2f); Bar(1f, 14f, 11f, 2f);
                return;
            }
            string segments;
            if (!Font.TryGetValue(c, out segments)) return;
            foreach (char s in segments) {
                switch (s) {
                    // a to f are the outer segments clockwise from the top; 1 and 2 are the left
                    // and right halves of the middle bar; i and l are the upper and lower centre
                    // verticals; h and j run from the top corners in to the centre, and k and m
                    // from the centre out to the bottom corners.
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
        }

        /// <summary>
        /// Approximated by six 3-unit squares at even steps between the two points.
        /// </summary>
        static void Diagonal(float x1, float y1, float x2, float y2) {
            for (int i = 0; i <= 5; i++) Bar(Mathf.Lerp(x1, x2, i / 5f), Mathf.Lerp(y1, y2, i / 5f), 3f, 3f);
        }

        static void Bar(float x, float y, float width, float height) {
            GUI.DrawTexture(new Rect(originX + x * unit, originY + y * unit, width * unit, height * unit),
                Texture2D.whiteTexture);
        }

        /// <summary>
        /// Offers toggles for the selected part's fields, then its resources, then each module's
        /// fields, listing only fields marked guiActive; control-surface modules also get the
        /// computed angle row.
        /// </summary>
        void DrawPicker(int id) {
            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(360));
            foreach (BaseField field in selected.Fields)
                if (field.guiActive) Row(PartFields, "Part", field.name, Title(field));
            foreach (PartResource resource in selected.Resources)
                Row(ResourceFields, "Resource", resource.resourceName, ResourceTitle(resource));
            for (int i = 0; i < selected.Modules.Count; i++) {
                PartModule module = selected.Modules[i];
                // The module's index identifies it, and Read checks it again against the module
                // name.
                if (module is ModuleControlSurface) Row(i, module.moduleName, Measured, "Surface angle (measured)");
                foreach (BaseField field in module.Fields)
                    if (field.guiActive) Row(i, module.moduleName, field.name, Title(field));
            }
            GUILayout.EndScrollView();
            // Done only closes the picker; pins already toggled stay.
            if (GUILayout.Button("Done")) choosing = false;
            GUI.DragWindow();
        }

        void Row(int module, string moduleName, string field, string title) {
            // A pin matches on part id, module slot and field name, so toggling off removes
            // exactly the pin this row made.
            Pin existing = pins.Find(p => p.part == selected.persistentId && p.module == module && p.field == field);
            bool watching = existing != null;
            bool toggled = GUILayout.Toggle(watching, title + "  [" + moduleName + "]");
            if (toggled == watching) return;
            // The hud may already have handled this event, so the change is only queued; OnGUI
            // applies it on the next Layout and saves it.
            if (toggled)
                adding = new Pin { part = selected.persistentId, module = module, moduleName = moduleName, field = field, color = lastColor, scale = lastScale, mode = lastMode, shownMode = lastMode };
            else
                removing = existing;
        }

        void AddPin(Pin pin, float x, float y) {
            // Unplaced pins are staggered in a cycle of six, e.g. with 2 pins already the new one
            // goes to 560, 280, and the seventh is back at 500, 80.
            int stagger = pins.Count % 6;
            if (float.IsNaN(x)) x = 500 + stagger * 30;
            if (float.IsNaN(y)) y = 80 + stagger * 100;
            // Zero size marks the pin as unmeasured until the next OnGUI, which also keeps it out
            // of Obstacles.
            pin.rect = new Rect(x, y, 0, 0);
            pin.windowId = nextWindowId++;
            pins.Add(pin);
        }

        static string Title(BaseField f) {
            return f.guiName != null && f.guiName.Length > 0 ? f.guiName : f.name;
        }

        /// <summary>
        /// Linear search by persistent id; it returns null with no active vessel or when the part
        /// is elsewhere, which is how pins on other vessels are hidden.
        /// </summary>
        static Part FindPart(Vessel vessel, uint id) {
            if (vessel == null) return null;
            foreach (Part part in vessel.parts) if (part.persistentId == id) return part;
            return null;
        }

        /// <summary>
        /// Fills label and value and returns false when the target is gone: no resource with that
        /// name, a module slot out of range or holding another module, or a field not found.
        /// Part-field pins read the part itself; module pins switch target and field list to the
        /// module.
        /// </summary>
        static bool Read(Part part, Pin pin, out string label, out string value) {
            label = pin.field; value = "n/a";
            object target = part;
            BaseFieldList fields = part.Fields;
            if (pin.IsResource) {
                foreach (PartResource resource in part.Resources) {
                    if (resource.resourceName != pin.field) continue;
                    label = ResourceTitle(resource);
                    value = FormatResource(resource.amount, resource.maxAmount, pin.mode);
                    return true;
                }
                return false;
            }
            if (pin.module != PartFields) {
                if (pin.module < 0 || pin.module >= part.Modules.Count) return false;
                PartModule module = part.Modules[pin.module];
                // The name check catches a module list that changed since the pin was made, so a
                // stale index never reads the wrong module.
                if (module.moduleName != pin.moduleName) return false;
                if (pin.field == Measured) {
                    label = "Surface angle (measured)";
                    value = MeasureAngle(part, module as ModuleControlSurface);
                    return true;
                }
                target = module;
                fields = module.Fields;
            }
            foreach (BaseField field in fields) {
                if (field.name != pin.field) continue;
                label = Title(field);
                // GetValue reads from the object that owns the field list, the part or the module.
                value = Format(field, field.GetValue(target));
                return true;
            }
            return false;
        }

        static string ResourceTitle(PartResource r) {
            // Falls back to the internal name when no display name is set, and drops everything
            // from a caret on; a caret at index 0 is kept.
            string title = r.info != null && !string.IsNullOrEmpty(r.info.displayName) ? r.info.displayName : r.resourceName;
            int caret = title.IndexOf('^');
            return caret > 0 ? title.Substring(0, caret) : title;
        }

        static string FormatResource(double amount, double max, int mode) {
            // E.g. 45 of 180 gives 25% and a zero maximum gives 0%; mode 2 shows 45.0/180.0; any
            // other mode shows the amount alone.
            if (mode == 1) return (max > 0 ? amount / max * 100 : 0).ToString("F0") + "%";
            if (mode == 2) return amount.ToString("F1") + "/" + max.ToString("F1");
            return amount.ToString("F1");
        }

        /// <summary>
        /// Numbers use the field's guiFormat, or two decimals for float and double, in the current
        /// culture; a format string the value rejects falls back to plain ToString. Units are
        /// always appended.
        /// </summary>
        static string Format(BaseField f, object raw) {
            if (raw == null) return "n/a";
            string output = raw.ToString();
            IFormattable numeric = raw as IFormattable;
            if (numeric != null) {
                string layout = string.IsNullOrEmpty(f.guiFormat) ? (raw is float || raw is double ? "F2" : null) : f.guiFormat;
                try { output = numeric.ToString(layout, CultureInfo.CurrentCulture); }
                catch (FormatException) { }
            }
            return output + f.guiUnits;
        }

        static string MeasureAngle(Part part, ModuleControlSurface surface) {
            // The prefab gives the neutral pose of the same named transform; a missing prefab or
            // transform yields n/a.
            if (surface == null || part.partInfo.partPrefab == null) return "n/a";
            Transform current = part.FindModelTransform(surface.transformName);
            Transform neutral = part.partInfo.partPrefab.FindModelTransform(surface.transformName);
            if (current == null || neutral == null) return "n/a";
            // delta is the rotation from the neutral local rotation to the current one.
            Quaternion delta = Quaternion.Inverse(neutral.localRotation) * current.localRotation;
            float angle; Vector3 axis;
            delta.ToAngleAxis(out angle, out axis);
            // ToAngleAxis gives 0 to 360 degrees, so large angles wrap to negative, e.g. 350
            // becomes −10; an axis pointing against local x flips the sign, so the reading is
            // signed the same way for both directions of travel.
            if (angle > 180f) angle -= 360f;
            if (Vector3.Dot(axis, Vector3.right) < 0) angle = -angle;
            return angle.ToString("F1") + "°";
        }

        // ─── one file for all the pins ───

        void Load() {
            // A missing or unparsable file leaves every default in place.
            if (!File.Exists(SaveFile)) return;
            ConfigNode root = ConfigNode.Load(SaveFile);
            if (root == null) return;
            // Missing values fail TryParse and keep their current values.
            float x; if (float.TryParse(root.GetValue("x"), out x)) hud.x = x;
            float y; if (float.TryParse(root.GetValue("y"), out y)) hud.y = y;
            lastColor.r = ReadFloat(root, "lastR", lastColor.r);
            lastColor.g = ReadFloat(root, "lastG", lastColor.g);
            lastColor.b = ReadFloat(root, "lastB", lastColor.b);
            // Saved scales are clamped to the resize range.
            lastScale = Mathf.Clamp(ReadFloat(root, "lastScale", lastScale), MinScale, MaxScale);
            lastMode = (int)ReadFloat(root, "lastMode", 0);
            foreach (ConfigNode node in root.GetNodes("PIN")) {
                uint id; int module;
                // Pins without a valid part id or module number are skipped.
                if (!uint.TryParse(node.GetValue("part"), out id)) continue;
                if (!int.TryParse(node.GetValue("module"), out module)) continue;
                Pin pin = new Pin { part = id, module = module, moduleName = node.GetValue("moduleName"), field = node.GetValue("field") };
                pin.color.r = ReadFloat(node, "r", pin.color.r);
                pin.color.g = ReadFloat(node, "g", pin.color.g);
                pin.color.b = ReadFloat(node, "b", pin.color.b);
                pin.scale = Mathf.Clamp(ReadFloat(node, "scale", 1f), MinScale, MaxScale);
                pin.mode = pin.shownMode = (int)ReadFloat(node, "mode", 0);
                // A pin saved without a position gets the staggered default from AddPin.
                AddPin(pin, ReadFloat(node, "x", float.NaN), ReadFloat(node, "y", float.NaN));
            }
        }

        /// <summary>
        /// A missing value gives null, which TryParse rejects, so both missing and malformed values
        /// yield fallback.
        /// </summary>
        static float ReadFloat(ConfigNode node, string name, float fallback) {
            float value;
            return float.TryParse(node.GetValue(name), out value) ? value : fallback;
        }

        /// <summary>
        /// Rebuilds the whole file from memory each time, pins of other vessels included; any
        /// exception while writing is logged as a warning and play continues.
        /// </summary>
        void Save() {
            try {
                ConfigNode root = new ConfigNode();
                root.AddValue("x", hud.x);
                root.AddValue("y", hud.y);
                root.AddValue("lastR", lastColor.r);
                root.AddValue("lastG", lastColor.g);
                root.AddValue("lastB", lastColor.b);
                root.AddValue("lastScale", lastScale);
                root.AddValue("lastMode", lastMode);
                foreach (Pin pin in pins) {
                    ConfigNode node = root.AddNode("PIN");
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
                // The folder is created if needed before writing.
                Directory.CreateDirectory(Path.GetDirectoryName(SaveFile));
                root.Save(SaveFile);
            } catch (Exception exception) {
                Debug.LogWarning("[PartReadouts] Could not save: " + exception.Message);
            }
        }

        /// <summary>
        /// Segment recipes per character, drawn by DrawChar; e.g. '7' is abc, the top bar and both
        /// right verticals. Characters missing here, apart from the four drawn directly, render
        /// blank.
        /// </summary>
        static readonly Dictionary<char, string> Font = new Dictionary<char, string> {
            { '0', "abcdef" }, { '1', "bc" }, { '2', "abde12" }, { '3', "abcd12" },
            { '4', "bcf12" }, { '5', "acdf12" }, { '6', "acdef12" }, { '7', "abc" },
            { '8', "abcdef12" }, { '9', "abcdf12" },
            { 'A', "abcef12" }, { 'B', "abcdil2" }, { 'C', "adef" }, { 'D', "abcdil" },
            { 'E', "adef12" }, { 'F', "aef12" }, { 'G', "acdef2" }, { 'H', "bcef12" },
            { 'I', "adil" }, { 'J', "bcde" }, { 'K', "ef1jm" }, { 'L', "def" },
            { 'M', "bcefhj" }, { 'N', "bcefhm" }, { 'O', "abcdef" }, { 'P', "abef12" },
            { 'Q', "abcdefm" }, { 'R', "abef12m" }, { 'S', "acdf12" }, { 'T', "ail" },
            { 'U', "bcdef" }, { 'V', "efkj" }, { 'W', "bcefkm" }, { 'X', "hjkm" },
            { 'Y', "hjl" }, { 'Z', "adjk" },
            { '-', "12" }, { '+', "12il" }, { '=', "d12" }, { '_', "d" },
            { '/', "jk" }, { '\\', "hm" }, { '(', "jm" }, { ')', "hk" },
            { '<', "jm" }, { '>', "hk" }, { '*', "hijklm12" }, { '|', "il" },
            { '?', "ab2l" }, { '\'', "i" },
            { '²', "abde12" }
        };
    }
}
