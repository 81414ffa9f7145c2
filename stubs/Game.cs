/*
 * Stand-in for Kerbal Space Program, which can't run here: only the members PartReadouts calls,
 * doing their work for real, plus FlightScene, which plays the game's loop for the example and the
 * tests. There is no physics, no part loading and no drawing of the scene; the game's side builds
 * its vessel from these classes and sets what the game would (the hovered part, the launcher).
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using UnityEngine;

public delegate void Callback();

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute {
    public enum Startup { Flight }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once) {
        this.startup = startup;
        this.once = once;
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute {
    public bool guiActive;
    public string guiName = "";
    public string guiFormat = "";
    public string guiUnits = "";
}

public class BaseField {
    private readonly FieldInfo member;
    public readonly string name;
    public readonly bool guiActive;
    public readonly string guiName;
    public readonly string guiFormat;
    public readonly string guiUnits;

    public BaseField(KSPField field, FieldInfo member) {
        this.member = member;
        name = member.Name;
        guiActive = field.guiActive;
        guiName = field.guiName;
        guiFormat = field.guiFormat;
        guiUnits = field.guiUnits;
    }

    public object GetValue(object host) { return member.GetValue(host); }
}

/// <summary>
/// The [KSPField] members of a part or module, read as the game does when it loads the part.
/// </summary>
public class BaseFieldList : List<BaseField> {
    public BaseFieldList(object host) {
        foreach (FieldInfo member in host.GetType().GetFields(
                     BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)) {
            KSPField field = member.GetCustomAttribute<KSPField>();
            if (field != null)
                Add(new BaseField(field, member));
        }
    }
}

public class AvailablePart {
    public string title;
    public Part partPrefab;
}

public class PartResourceDefinition {
    public string displayName;
}

public class PartResource {
    public string resourceName;
    public double amount;
    public double maxAmount;
    public PartResourceDefinition info;
}

public class PartResourceList : List<PartResource> {
}

public class PartModuleList : List<PartModule> {
}

public class PartModule : MonoBehaviour {
    private BaseFieldList fields;
    public string moduleName;

    public PartModule() { moduleName = GetType().Name; }

    public BaseFieldList Fields { get { return fields ?? (fields = new BaseFieldList(this)); } }

    public virtual string GetModuleDisplayName() { return moduleName; }
}

public class Part : MonoBehaviour {
    public static readonly Color defaultHighlightColor = new Color(0.4f, 0.8f, 1f);

    private BaseFieldList fields;
    public uint persistentId;
    public AvailablePart partInfo = new AvailablePart();
    public PartModuleList Modules = new PartModuleList();
    public PartResourceList Resources = new PartResourceList();
    /// <summary>
    /// The part's model transforms, which FindModelTransform searches by name.
    /// </summary>
    public List<Transform> model = new List<Transform>();
    /// <summary>
    /// The highlight the game would draw on the part, for the game's side to read.
    /// </summary>
    public bool highlightActive;
    public Color highlightColor = defaultHighlightColor;

    public BaseFieldList Fields { get { return fields ?? (fields = new BaseFieldList(this)); } }

    public Transform FindModelTransform(string childName) { return model.Find(t => t.name == childName); }

    public void SetHighlight(bool active, bool recursive) { highlightActive = active; }

    public void SetHighlightColor(Color color) { highlightColor = color; }

    public void SetHighlightDefault() {
        highlightActive = false;
        highlightColor = defaultHighlightColor;
    }
}

public class Vessel {
    public List<Part> parts = new List<Part>();
}

public static class FlightGlobals {
    public static bool ready;
    public static Vessel ActiveVessel { get; set; }
}

public static class Mouse {
    // The game finds it by a ray from the cursor; the game's side sets it here.
    public static Part HoveredPart { get; set; }
}

public static class HighLogic {
    public static GUISkin Skin { get; } = new GUISkin();
}

public static class KSPUtil {
    // The game folder.
    public static string ApplicationRootPath { get; set; } = "";
}

public class EventVoid {
    public delegate void OnEvent();

    private readonly List<OnEvent> handlers = new List<OnEvent>();

    public void Add(OnEvent evt) {
        if (!handlers.Contains(evt))
            handlers.Add(evt);
    }

    public void Remove(OnEvent evt) { handlers.Remove(evt); }

    public void Fire() {
        foreach (OnEvent handler in handlers.ToArray())
            handler();
    }
}

public static class GameEvents {
    public static readonly EventVoid onHideUI = new EventVoid();
    public static readonly EventVoid onShowUI = new EventVoid();
    public static readonly EventVoid onGUIApplicationLauncherReady = new EventVoid();
}

[Flags]
public enum ControlTypes : ulong { None = 0 }

public static class InputLockManager {
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();

    public static ControlTypes SetControlLock(ControlTypes locks, string lockID) {
        lockStack[lockID] = locks;
        return locks;
    }

    public static void RemoveControlLock(string lockID) { lockStack.Remove(lockID); }
}

public enum UI_Scene { Flight }

public class ModuleControlSurface : PartModule {
    public string transformName;
}

public class ModuleEngines : PartModule {
    public string engineID;
}

public class MultiModeEngine : PartModule {
    public string primaryEngineID;
    public string secondaryEngineID;
    public string secondaryEngineModeDisplayName;
    public bool runningPrimary = true;
}

/// <summary>
/// The game's text format: name = value lines, and a child node as its name, then { and } on
/// lines of their own.
/// </summary>
public class ConfigNode {
    public string name;
    private readonly List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
    private readonly List<ConfigNode> nodes = new List<ConfigNode>();

    public ConfigNode(string name = "") { this.name = name; }

    public void AddValue(string name, object value) {
        values.Add(new KeyValuePair<string, string>(name, value == null ? "" : value.ToString()));
    }

    public string GetValue(string name) {
        foreach (KeyValuePair<string, string> value in values)
            if (value.Key == name)
                return value.Value;
        return null;
    }

    public ConfigNode AddNode(string name) {
        ConfigNode node = new ConfigNode(name);
        nodes.Add(node);
        return node;
    }

    public ConfigNode[] GetNodes(string name) { return nodes.FindAll(n => n.name == name).ToArray(); }

    public static ConfigNode Load(string fileFullName) {
        if (!File.Exists(fileFullName))
            return null;
        Stack<ConfigNode> open = new Stack<ConfigNode>();
        open.Push(new ConfigNode());
        string pending = "";
        foreach (string raw in File.ReadAllLines(fileFullName)) {
            int comment = raw.IndexOf("//", StringComparison.Ordinal);
            string line = (comment >= 0 ? raw.Substring(0, comment) : raw).Trim();
            int equals = line.IndexOf('=');
            if (line == "{")
                open.Push(open.Peek().AddNode(pending));
            else if (line == "}" && open.Count > 1)
                open.Pop();
            else if (equals >= 0)
                open.Peek().AddValue(line.Substring(0, equals).Trim(), line.Substring(equals + 1).Trim());
            else
                pending = line;
        }
        return open.ToArray()[open.Count - 1];
    }

    public void Save(string fileFullName) {
        StringBuilder text = new StringBuilder();
        Write(text, "");
        File.WriteAllText(fileFullName, text.ToString());
    }

    private void Write(StringBuilder text, string indent) {
        foreach (KeyValuePair<string, string> value in values)
            text.Append(indent).Append(value.Key).Append(" = ").Append(value.Value).Append('\n');
        foreach (ConfigNode node in nodes) {
            text.Append(indent).Append(node.name).Append('\n').Append(indent).Append("{\n");
            node.Write(text, indent + "\t");
            text.Append(indent).Append("}\n");
        }
    }
}

namespace Expansions.Serenity {
    public class BaseServo : PartModule {
        /// <summary>
        /// What the servo does now, and what its fields show; the game copies one into the other
        /// only when asked, in UpdatePAWUI.
        /// </summary>
        public float position;
        [KSPField(guiActive = true, guiName = "Current Position", guiFormat = "F1")]
        public float displayedPosition;

        protected virtual void UpdatePAWUI(UI_Scene scene) { displayedPosition = position; }
    }

    public class ModuleRoboticServoRotor : BaseServo {
        public float normalizedOutput;
        public float rpmLimit;
        [KSPField(guiActive = true, guiName = "Current RPM")]
        public float currentRPM;
    }
}

namespace KSP.UI.Screens {
    public class ApplicationLauncherButton {
        internal Callback onTrue;
        internal Callback onFalse;
        public ApplicationLauncher.AppScenes scenes;
        public Texture texture;
        public bool isOn { get; private set; }

        public void SetTrue(bool makeCall = true) {
            isOn = true;
            if (makeCall && onTrue != null)
                onTrue();
        }

        public void SetFalse(bool makeCall = true) {
            isOn = false;
            if (makeCall && onFalse != null)
                onFalse();
        }
    }

    public class ApplicationLauncher {
        [Flags]
        public enum AppScenes { NEVER = 0, FLIGHT = 1, MAPVIEW = 2 }

        public static bool Ready { get; private set; }
        public static ApplicationLauncher Instance { get; private set; }
        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// The game's side: the launcher comes up, and its ready event fires.
        /// </summary>
        public static void Start() {
            Instance = new ApplicationLauncher();
            Ready = true;
            GameEvents.onGUIApplicationLauncherReady.Fire();
        }

        // The launcher belongs to its scene and goes with it.
        internal static void Stop() {
            Instance = null;
            Ready = false;
        }

        public ApplicationLauncherButton AddModApplication(Callback onTrue, Callback onFalse, Callback onHover,
            Callback onHoverOut, Callback onEnable, Callback onDisable, AppScenes visibleInScenes, Texture texture) {
            ApplicationLauncherButton button = new ApplicationLauncherButton {
                onTrue = onTrue, onFalse = onFalse, scenes = visibleInScenes, texture = texture
            };
            buttons.Add(button);
            return button;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) { buttons.Remove(button); }
    }
}

/// <summary>
/// The game's side of a flight scene: entering creates the flight addons of an assembly and calls
/// Start; each frame calls Update, then OnGUI for Layout, the frame's mouse event if there is one,
/// and Repaint; leaving calls OnDestroy.
/// </summary>
public static class FlightScene {
    public const float FrameTime = 0.02f;
    private static readonly List<MonoBehaviour> addons = new List<MonoBehaviour>();

    public static IList<(string text, Rect rect)> Texts { get { return GUI.texts; } }
    public static IList<(int id, string title, Rect rect)> Windows { get { return GUI.shown; } }

    public static void Enter(Assembly assembly) {
        if (addons.Count > 0)
            Leave();
        foreach (Type type in assembly.GetTypes()) {
            KSPAddon addon = type.GetCustomAttribute<KSPAddon>();
            if (addon != null && addon.startup == KSPAddon.Startup.Flight)
                addons.Add((MonoBehaviour)Activator.CreateInstance(type));
        }
        Call("Start");
    }

    public static void Frame() { Frame(EventType.Ignore, Input.point); }

    /// <summary>
    /// Plays a frame with the cursor at a GUI point, y down from the top, and a left mouse event
    /// there, or EventType.Ignore for none.
    /// </summary>
    public static void Frame(EventType input, Vector2 point) {
        Time.time += FrameTime;
        Input.point = point;
        Input.pressed = input == EventType.MouseDown;
        Call("Update");
        foreach (EventType type in new[] { EventType.Layout, input, EventType.Repaint }) {
            if (type == EventType.Ignore)
                continue;
            GUI.BeginEvent(type);
            Call("OnGUI");
            GUI.EndEvent();
        }
        Input.pressed = false;
    }

    public static void Click(Vector2 point) {
        Frame(EventType.MouseDown, point);
        Frame(EventType.MouseUp, point);
    }

    // Clicks the middle of the first text shown that equals text.
    public static void Click(string text) { Click(Find(text).center); }

    public static Rect Find(string text) {
        foreach (var shown in Texts)
            if (shown.text == text)
                return shown.rect;
        throw new InvalidOperationException("Not shown: " + text);
    }

    public static void Leave() {
        Call("OnDestroy");
        addons.Clear();
        KSP.UI.Screens.ApplicationLauncher.Stop();
    }

    private static void Call(string name) {
        foreach (MonoBehaviour addon in addons) {
            MethodInfo method = addon.GetType().GetMethod(name,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try {
                if (method != null)
                    method.Invoke(addon, null);
            } catch (TargetInvocationException e) {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }
}
