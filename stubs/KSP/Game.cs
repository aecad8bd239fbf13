// Stand-in for the game: scenes and their addons, events, the editor, flight,
// input locks and the toolbar (ApplicationLauncher).
using System;
using System.Collections.Generic;
using System.Reflection;
using KSP.UI.Screens;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { EditorAny }
    public Startup startup;
    public bool once;
    /// <summary>
    /// The once flag is stored but never read, so every editor load here makes the addon again. In
    /// KSP, an addon marked once is made only the first time its scene loads.
    /// </summary>
    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public enum GameScenes { LOADING, EDITOR, FLIGHT }

[Flags]
public enum ControlTypes : ulong { None = 0, EDITOR_LOCK = 319882983748136957 }

public static class InputLockManager
{
    public static readonly Dictionary<string, ControlTypes> lockStack = new Dictionary<string, ControlTypes>();
    public static void SetControlLock(ControlTypes locks, string id) => lockStack[id] = locks;
    public static void RemoveControlLock(string id) => lockStack.Remove(id);
}

public class GameEvent<D> where D : Delegate
{
    private readonly List<D> handlers = new List<D>();
    public void Add(D handler) => handlers.Add(handler);
    public void Remove(D handler) => handlers.Remove(handler);
    protected void Raise(params object[] args)
    {
        foreach (var h in handlers.ToArray()) h.DynamicInvoke(args);
    }
}

public class EventVoid : GameEvent<Action> { public void Fire() => Raise(); }
public class EventData<T> : GameEvent<Action<T>> { public void Fire(T a) => Raise(a); }
public class EventData<T, U> : GameEvent<Action<T, U>> { public void Fire(T a, U b) => Raise(a, b); }

public static class GameEvents
{
    public static readonly EventData<ShipConstruct, CraftBrowserDialog.LoadType> onEditorLoad =
        new EventData<ShipConstruct, CraftBrowserDialog.LoadType>();
    public static readonly EventVoid onEditorRestart = new EventVoid(), onGUIApplicationLauncherReady = new EventVoid();
    public static readonly EventData<GameScenes> onGameSceneLoadRequested = new EventData<GameScenes>();
}

public static class HighLogic
{
    private static readonly List<MonoBehaviour> addons = new List<MonoBehaviour>();
    public static GameScenes LoadedScene { get; private set; }
    public static bool LoadedSceneIsFlight => LoadedScene == GameScenes.FLIGHT;

    /// <summary>
    /// The whole scene load, addons included, finishes before this returns. KSP loads a scene over
    /// later frames.
    /// </summary>
    public static void LoadScene(GameScenes scene)
    {
        GameEvents.onGameSceneLoadRequested.Fire(scene);
        ApplicationLauncher.Ready = false;
        foreach (var a in addons) UnityEngine.Object.Destroy(a);
        addons.Clear();
        EditorLogic.fetch?.ship.Clear();
        FlightDriver.ship.Clear();
        EditorLogic.fetch = scene == GameScenes.EDITOR ? new EditorLogic() : null;
        LoadedScene = scene;
        foreach (var t in AssemblyLoader.Types)
            if (t.GetCustomAttribute<KSPAddon>()?.startup == KSPAddon.Startup.EditorAny && scene == GameScenes.EDITOR)
                addons.Add(Player.Add(t));
        ApplicationLauncher.Ready = true;
        GameEvents.onGUIApplicationLauncherReady.Fire();
    }
}

public class EditorLogic
{
    public static EditorLogic fetch;
    public ShipConstruct ship = new ShipConstruct();

    public Part AddPart(AvailablePart info, int stage)
    {
        var p = Part.Make(info, stage);
        ship.Parts.Add(p);
        p.StartModules(PartModule.StartState.Editor);
        return p;
    }

    public void LoadCraft(string craft, CraftBrowserDialog.LoadType type)
    {
        if (type == CraftBrowserDialog.LoadType.Normal) ship.Clear();
        ship.Load(craft, PartModule.StartState.Editor);
        GameEvents.onEditorLoad.Fire(ship, type);
    }

    public void NewCraft()
    {
        ship.Clear();
        GameEvents.onEditorRestart.Fire();
    }

    public void Launch()
    {
        FlightDriver.craft = ship.SaveShip();
        HighLogic.LoadScene(GameScenes.FLIGHT);
        FlightDriver.ship.Load(FlightDriver.craft, PartModule.StartState.PreLaunch);
    }
}

public static class FlightDriver
{
    public static string craft;
    public static readonly ShipConstruct ship = new ShipConstruct();

    // Back to the editor with the launched craft.
    public static void RevertToPrelaunch()
    {
        HighLogic.LoadScene(GameScenes.EDITOR);
        EditorLogic.fetch.LoadCraft(craft, CraftBrowserDialog.LoadType.Normal);
    }
}

namespace KSP.UI.Screens
{
    public class CraftBrowserDialog
    {
        public enum LoadType { Normal, Merge }
    }

    public class ApplicationLauncher
    {
        [Flags]
        public enum AppScenes { NEVER = 0, VAB = 1, SPH = 2 }

        public static ApplicationLauncher Instance { get; } = new ApplicationLauncher();
        public static bool Ready { get; internal set; }
        public readonly List<ApplicationLauncherButton> buttons = new List<ApplicationLauncherButton>();

        /// <summary>
        /// onHover, onHoverOut, onEnable and onDisable are dropped here, so only onTrue and onFalse
        /// ever run. In KSP the others run on hover and on enable or disable.
        /// </summary>
        public ApplicationLauncherButton AddModApplication(Action onTrue, Action onFalse, Action onHover,
            Action onHoverOut, Action onEnable, Action onDisable, AppScenes visibleInScenes, Texture2D texture)
        {
            var b = new ApplicationLauncherButton { onTrue = onTrue, onFalse = onFalse, scenes = visibleInScenes, icon = texture };
            buttons.Add(b);
            return b;
        }

        public void RemoveModApplication(ApplicationLauncherButton button) => buttons.Remove(button);
    }

    public class ApplicationLauncherButton
    {
        internal Action onTrue, onFalse;
        public ApplicationLauncher.AppScenes scenes;
        public Texture2D icon;
        public bool on;

        public void Click()
        {
            on = !on;
            (on ? onTrue : onFalse)?.Invoke();
        }
    }
}
