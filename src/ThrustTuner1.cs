/*
 * Lets the player scale engine thrust and specific impulse in the editor, with one global
 * multiplier pair and one pair per stage. TtState holds these multipliers and a Version counter
 * that every change increments. Several times a second, ThrustTunerEditor collects the ship's
 * engine parts, combines the global and stage multipliers, and pushes them with the serialized
 * state into each part's ThrustTunerModule. Each module rescales its engines from values captured
 * off the part prefab, and it persists the state string. When a craft is loaded, the state is
 * adopted back from the first module whose string parses. A static string carries the state across
 * a trip to flight, and EditorStyles builds the window's textures and styles.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace ThrustTuner
{
    // Global tuner state for the craft being built. Values are kept on the
    // stock slider's one-fifth steps.
    public static class TtState
    {
        /// <summary>
        /// Master switch: when false, modules receive it as SavedOn and apply 1x regardless of the
        /// stored multipliers.
        /// </summary>
        public static bool On;
        /// <summary>
        /// Global multipliers, multiplied with each stage's pair to give the final value sent to a
        /// module.
        /// </summary>
        public static float GlobalIsp = 1f, GlobalThrust = 1f;
        /// <summary>
        /// Keyed by the part's inverse stage; each array is [isp, thrust]. Being sorted makes
        /// Serialize emit stages in a stable ascending order.
        /// </summary>
        public static readonly SortedDictionary<int, float[]> Stages = new SortedDictionary<int, float[]>();
        /// <summary>
        /// Incremented on every change; modules compare their appliedVersion and the serialize
        /// cache compares cacheVer against it to know they are out of date.
        /// </summary>
        public static int Version;

        /// <summary>
        /// Returns the live array for a stage, creating a 1x/1x entry if absent. Writes through the
        /// returned array change the state directly. Creating an entry does not bump Version, so
        /// callers that need a refresh must do it.
        /// </summary>
        public static float[] Get(int st)
        {
            float[] a;
            if (!Stages.TryGetValue(st, out a)) { a = new[] { 1f, 1f }; Stages[st] = a; }
            return a;
        }

        public static void ResetAll()
        {
            // Full reset: turns the tuner off and forgets every stage, unlike ResetValues.
            On = false; GlobalIsp = 1f; GlobalThrust = 1f;
            Stages.Clear();
            Version++;
        }

        public static void ResetValues()
        {
            GlobalIsp = 1f; GlobalThrust = 1f;
            // Keeps On and the set of stage keys, only returning every multiplier to 1x.
            foreach (var kv in Stages) { kv.Value[0] = 1f; kv.Value[1] = 1f; }
            Version++;
        }

        // Cached: the serialized form is needed every poll for every engine,
        // but only changes when something changes.
        private static string cache = ""; private static int cacheVer = -1;

        /// <summary>
        /// Invariant culture keeps '.' as the decimal point so saved strings parse on any locale;
        /// "0.0##" gives 1f → "1.0" and 1.4f → "1.4".
        /// </summary>
        private static string Format(float v) { return v.ToString("0.0##", CultureInfo.InvariantCulture); }
        private static float ParseFloat(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }
        /// <summary>
        /// Snaps to the slider's fifth steps and its 0–40 range, e.g. 1.37 → 6.85 rounds to 7 →
        /// 1.4, and 55 clamps to 40.
        /// </summary>
        private static float Quantize(float v) { return Mathf.Clamp(Mathf.Round(v * 5f) / 5f, 0f, 40f); }

        // Every engine carries the whole state in a persistent string so it
        // can be restored from any of them.
        public static string Serialize()
        {
            // Valid only while nothing mutated the state without bumping Version; cacheVer starts
            // at -1 so the first call always builds.
            if (cacheVer == Version) return cache;
            var sb = new StringBuilder("TT1|");
            // The trailing '|' is always written so a craft with no stages still yields five
            // fields, e.g. "TT1|0|1.0|1.0|", which Parse requires.
            sb.Append(On ? "1" : "0").Append('|').Append(Format(GlobalIsp)).Append('|').Append(Format(GlobalThrust)).Append('|');
            bool first = true;
            foreach (var kv in Stages)
            {
                if (!first) sb.Append(',');
                first = false;
                // Each stage is "stage:isp:thrust", joined with commas, e.g.
                // "TT1|1|1.2|1.0|0:1.0:2.0".
                sb.Append(kv.Key.ToString(CultureInfo.InvariantCulture)).Append(':')
                  .Append(Format(kv.Value[0])).Append(':').Append(Format(kv.Value[1]));
            }
            cache = sb.ToString();
            cacheVer = Version;
            return cache;
        }

        public static bool Parse(string s)
        {
            // Returns false without touching the current state on null, empty or malformed input.
            if (string.IsNullOrEmpty(s)) return false;
            string[] p = s.Split('|');
            // Five fields are required; extra fields after the fifth are ignored.
            if (p.Length < 5 || p[0] != "TT1") return false;
            try
            {
                // Any value other than "1" reads as off.
                bool on = p[1] == "1";
                float gi = Quantize(ParseFloat(p[2])), gt = Quantize(ParseFloat(p[3]));
                // Parsing into a temporary map first means a number that fails to parse part-way
                // leaves the live state unchanged.
                var tmp = new SortedDictionary<int, float[]>();
                if (p[4].Length > 0)
                    foreach (string e in p[4].Split(','))
                    {
                        string[] kv = e.Split(':');
                        // Entries without exactly three parts are skipped rather than failing the
                        // whole string; a repeated stage key keeps its last value.
                        if (kv.Length != 3) continue;
                        tmp[int.Parse(kv[0], CultureInfo.InvariantCulture)] = new[] { Quantize(ParseFloat(kv[1])), Quantize(ParseFloat(kv[2])) };
                    }
                // The state is replaced only after every field parsed, and Version is bumped so
                // all modules and the cache refresh.
                On = on; GlobalIsp = gi; GlobalThrust = gt;
                Stages.Clear();
                foreach (var kv in tmp) Stages[kv.Key] = kv.Value;
                Version++;
                return true;
            }
            catch { return false; }
        }
    }

    // Attached to every engine part by the cfg. Persists the shared tuner state
    // and scales the part's original engine values by the saved multipliers.
    public class ThrustTunerModule : PartModule
    {
        /// <summary>
        /// Full serialized tuner state, identical on every engine part, read by the editor's Adopt
        /// on craft load.
        /// </summary>
        [KSPField(isPersistant = true)] public string ttData = "";
        /// <summary>
        /// The combined multipliers for this part alone; Apply reads these, not TtState, so flight
        /// works without the editor.
        /// </summary>
        [KSPField(isPersistant = true)] public bool SavedOn = false;
        [KSPField(isPersistant = true)] public float SavedIsp = 1f;
        [KSPField(isPersistant = true)] public float SavedThrust = 1f;

        /// <summary>
        /// Initial values never match a real Version or stage, so the editor's first poll always
        /// pushes state to a new module.
        /// </summary>
        public int appliedVersion = -1, lastStage = -999;
        /// <summary>
        /// captured makes Capture run once per instance; touched records that engine values were
        /// ever rewritten.
        /// </summary>
        private bool captured, touched;
        private readonly List<EngBase> bases = new List<EngBase>();

        private class EngBase
        {
            public ModuleEngines Engine;
            public float MaxT, MinT, MaxF, MinF;
            /// <summary>
            /// Copy of the unscaled isp curve keys, the base every Apply rescales from.
            /// </summary>
            public Keyframe[] Keys;
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            // Capture must precede Apply so scaling starts from stock values, not from values
            // already rescaled.
            Capture();
            Apply();
            // In flight the values are applied again a little later.
            if (HighLogic.LoadedSceneIsFlight) StartCoroutine(Reapply());
        }

        private IEnumerator Reapply()
        {
            // Applied again after one and then four seconds in total, overwriting whatever the
            // engines hold at those times.
            yield return new WaitForSeconds(1f);
            Apply();
            yield return new WaitForSeconds(3f);
            Apply();
        }

        private const float G0 = 9.80665f;

        // Uses the configured fuel flow when it is within 25% of
        // thrust / (g0 * vacuum isp), otherwise that theoretical flow.
        private static float PickFlow(float pf, float thrust, float isp)
        {
            // With no usable thrust or isp there is nothing to check against, so the configured
            // flow is returned as is.
            if (isp <= 0f || thrust <= 0f) return pf;
            float th = thrust / (G0 * isp);
            // Example: thrust 200 and isp 300 give th ≈ 0.0680; a configured 0.068 is kept, while
            // 0.1 (ratio ≈ 1.47) is replaced by 0.0680.
            return pf > 0f && Mathf.Abs(pf / th - 1f) < 0.25f ? pf : th;
        }

        private void Capture()
        {
            if (captured) return;
            captured = true;
            // Prefab values are used so that reloading a part whose live modules were already
            // scaled does not compound the multipliers.
            Part proto = part.partInfo != null ? part.partInfo.partPrefab : null;
            for (int i = 0; i < part.Modules.Count; i++)
            {
                var me = part.Modules[i] as ModuleEngines;
                if (me == null) continue;
                // The original settings are read from the prefab's module at
                // the same index when there is one.
                ModuleEngines src = me;
                if (proto != null && i < proto.Modules.Count && proto.Modules[i] is ModuleEngines pm) src = pm;
                var b = new EngBase { Engine = me, MaxT = src.maxThrust, MinT = src.minThrust };
                var keys = src.atmosphereCurve != null ? src.atmosphereCurve.Curve.keys : new Keyframe[0];
                b.Keys = keys;
                // Evaluating the curve at 0 gives the vacuum isp used by PickFlow; engines without
                // curve keys get 0 and keep their configured flow.
                float ispAt = keys.Length > 0 ? src.atmosphereCurve.Evaluate(0f) : 0f;
                b.MaxF = PickFlow(src.maxFuelFlow, b.MaxT, ispAt);
                b.MinF = PickFlow(src.minFuelFlow, b.MinT, ispAt);
                bases.Add(b);
            }
        }

        // Stores the state pushed by the editor and applies it.
        public void SetState(string data, bool on, float isp, float thr, int version, int stage)
        {
            // The fields are stored before Apply because Apply reads the persisted fields, never
            // TtState.
            ttData = data;
            SavedOn = on;
            SavedIsp = isp;
            SavedThrust = thr;
            // Recording the version and stage lets the editor's Poll skip this module until either
            // changes.
            appliedVersion = version;
            lastStage = stage;
            Apply();
        }

        public void Apply()
        {
            Capture();
            // When the tuner is off both multipliers become 1, so the stored values return the
            // engine to stock.
            float isp = SavedOn ? SavedIsp : 1f, thr = SavedOn ? SavedThrust : 1f;
            // A part never rescaled keeps its values untouched at 1x; once touched, a return to 1x
            // still runs so the originals are written back.
            if (Mathf.Approximately(isp, 1f) && Mathf.Approximately(thr, 1f) && !touched) return;
            touched = true;
            // A zero slider on either multiplier counts as neutral; this also keeps the flow
            // division below from dividing by zero isp.
            bool neutral = isp < .001f || thr < .001f;
            // A neutralised engine keeps its isp curve unscaled and gets a
            // tiny thrust and fuel flow instead of zero.
            float curveScale = neutral ? 1f : isp;
            foreach (var b in bases)
            {
                var me = b.Engine;
                if (me == null) continue;
                if (neutral) { me.maxThrust = 0.0001f; me.minThrust = 0f; me.maxFuelFlow = 0.0000001f; me.minFuelFlow = 0f; }
                else
                {
                    me.maxThrust = b.MaxT * thr;
                    me.minThrust = b.MinT * thr;
                    // Thrust equals flow × g0 × isp, so for thrust × thr at isp × isp the flow
                    // must scale by thr / isp; e.g. thr 2, isp 1.6 gives flow × 1.25.
                    me.maxFuelFlow = b.MaxF * thr / isp;
                    me.minFuelFlow = b.MinF * thr / isp;
                }
                if (me.atmosphereCurve == null || b.Keys.Length == 0) continue;
                // A new key array is built from the captured base each time, so repeated calls
                // never compound the scale.
                var keys = new Keyframe[b.Keys.Length];
                for (int i = 0; i < b.Keys.Length; i++)
                {
                    Keyframe k = b.Keys[i];
                    // Value and both tangents scale together.
                    k.value *= curveScale; k.inTangent *= curveScale; k.outTangent *= curveScale;
                    keys[i] = k;
                }
                // The whole array is assigned back because editing a copy of the curve's keys
                // would not change the curve.
                me.atmosphereCurve.Curve.keys = keys;
            }
        }
    }

    // Editor singleton: holds the state for the craft being built, watches the
    // ship's engines, assigns stages and drives the window.
    [KSPAddon(KSPAddon.Startup.EditorAny, false)]
    public class ThrustTunerEditor : MonoBehaviour
    {
        /// <summary>
        /// The height is only a placeholder; OnGUI zeroes it on layout so the window sizes to its
        /// contents.
        /// </summary>
        private Rect win = new Rect(0, 0, W, 10);
        private bool show;
        /// <summary>
        /// Actions queued from GUI callbacks, run at the start of the next Update.
        /// </summary>
        private readonly List<System.Action> deferred = new List<System.Action>();
        private float nextPoll, adoptDeadline;
        private readonly List<ThrustTunerModule> mods = new List<ThrustTunerModule>();
        private List<int> stageList = new List<int>();
        /// <summary>
        /// Number of engine parts lacking ThrustTunerModule, shown as a warning in the window.
        /// </summary>
        private int missing;
        private Vector2 scroll;
        /// <summary>
        /// True so the first poll that finds modules adopts their saved state.
        /// </summary>
        private bool adoptPending = true;
        private KSP.UI.Screens.ApplicationLauncherButton btn;
        private bool locked;
        private const float W = 360f;
        private const string LockId = "ThrustTunerLock";
        private static ControlTypes lockMask;
        private static bool lockInit;
        /// <summary>
        /// Static so it survives this addon instance being destroyed when the scene changes to
        /// flight.
        /// </summary>
        private static string remembered; // state carried across a flight
        private string fallback;

        void Awake()
        {
            // Each editor entry starts clean; the real state comes later from Adopt, reading the
            // parts or the fallback.
            TtState.ResetAll();
            // Adoption waits up to five seconds of real time for engine modules to appear before
            // giving up.
            adoptDeadline = Time.realtimeSinceStartup + 5f;
            fallback = remembered;
            // Consumed here so a later editor entry does not reuse a stale flight state.
            remembered = null;
            win.x = Screen.width - W - 30f;
            win.y = 90f;
            GameEvents.onEditorLoad.Add(OnEditorLoad);
            GameEvents.onEditorRestart.Add(OnEditorRestart);
            GameEvents.onGameSceneLoadRequested.Add(OnSceneRequested);
        }

        void Start()
        {
            GameEvents.onGUIApplicationLauncherReady.Add(OnLauncherReady);
            // Covers the case where the launcher was already ready before this addon subscribed.
            if (KSP.UI.Screens.ApplicationLauncher.Ready) OnLauncherReady();
        }

        void OnDestroy()
        {
            GameEvents.onEditorLoad.Remove(OnEditorLoad);
            GameEvents.onEditorRestart.Remove(OnEditorRestart);
            GameEvents.onGameSceneLoadRequested.Remove(OnSceneRequested);
            GameEvents.onGUIApplicationLauncherReady.Remove(OnLauncherReady);
            if (btn != null && KSP.UI.Screens.ApplicationLauncher.Instance != null)
                KSP.UI.Screens.ApplicationLauncher.Instance.RemoveModApplication(btn);
            btn = null;
            // Releases the input lock so the editor is not left unresponsive after this window is
            // destroyed.
            if (locked) { InputLockManager.RemoveControlLock(LockId); locked = false; }
        }

        void OnLauncherReady()
        {
            // Guards against adding a second button when the ready event fires again.
            if (btn != null) return;
            btn = KSP.UI.Screens.ApplicationLauncher.Instance.AddModApplication(
                () => show = true,
                () => show = false,
                null, null, null, null,
                KSP.UI.Screens.ApplicationLauncher.AppScenes.VAB | KSP.UI.Screens.ApplicationLauncher.AppScenes.SPH,
                EditorStyles.MakeIcon());
        }

        void OnEditorLoad(ShipConstruct ship, KSP.UI.Screens.CraftBrowserDialog.LoadType type)
        {
            // Only a normal load replaces the craft, so only then is the state adopted anew; other
            // load types keep the current state.
            if (type == KSP.UI.Screens.CraftBrowserDialog.LoadType.Normal)
            {
                adoptPending = true;
                adoptDeadline = Time.realtimeSinceStartup + 5f;
            }
        }

        void OnSceneRequested(GameScenes scene)
        {
            // Snapshots the state just before flight so the next editor instance can restore it if
            // no part carries a string.
            if (scene == GameScenes.FLIGHT) remembered = TtState.Serialize();
        }

        void OnEditorRestart()
        {
            TtState.ResetAll();
            adoptPending = true;
            adoptDeadline = Time.realtimeSinceStartup + 5f;
        }

        private void Defer(System.Action a) { deferred.Add(a); }

        void Update()
        {
            if (deferred.Count > 0)
            {
                // Copying and clearing first lets a running action queue further actions without
                // altering the list being iterated.
                var arr = deferred.ToArray();
                deferred.Clear();
                foreach (var a in arr) a();
            }
            if (Time.realtimeSinceStartup >= nextPoll)
            {
                // Polling every quarter second of real time bounds the cost of scanning every part
                // each frame.
                nextPoll = Time.realtimeSinceStartup + 0.25f;
                Poll();
            }
            UpdateLock();
        }

        private static ControlTypes GetMask()
        {
            if (!lockInit)
            {
                lockInit = true;
                // Looks the lock mask up by name at runtime and caches it in a static; if the name
                // is absent, a fixed numeric mask is used instead.
                try { lockMask = (ControlTypes)Enum.Parse(typeof(ControlTypes), "EDITOR_LOCK"); }
                catch { lockMask = (ControlTypes)319882983748136957L; }
            }
            return lockMask;
        }

        private void UpdateLock()
        {
            bool over = false;
            if (show)
            {
                // Mouse coordinates count up from the bottom while GUI rectangles count down from
                // the top, so y is flipped before the hit test.
                Vector2 m = new Vector2(Input.mousePosition.x, Screen.height - Input.mousePosition.y);
                over = win.Contains(m);
            }
            // The lock is held only while the cursor is over the window, so clicks on the sliders
            // do not also act on the editor behind it.
            if (over && !locked) { InputLockManager.SetControlLock(GetMask(), LockId); locked = true; }
            else if (!over && locked) { InputLockManager.RemoveControlLock(LockId); locked = false; }
        }

        void Poll()
        {
            EditorLogic el = EditorLogic.fetch;
            if (el == null || el.ship == null) return;
            var parts = el.ship.Parts;
            mods.Clear();
            int miss = 0;
            for (int i = 0; i < parts.Count; i++)
            {
                Part p = parts[i];
                bool hasEng = false;
                for (int j = 0; j < p.Modules.Count; j++)
                    if (p.Modules[j] is ModuleEngines) { hasEng = true; break; }
                // Parts without any engine module are ignored and never counted as missing.
                if (!hasEng) continue;
                var m = p.FindModuleImplementing<ThrustTunerModule>();
                if (m == null) { miss++; continue; }
                mods.Add(m);
            }
            missing = miss;

            if (adoptPending)
            {
                // Adoption happens once, on the first poll that finds a tuner module, or is
                // abandoned after the deadline.
                if (mods.Count > 0) { Adopt(); adoptPending = false; }
                else if (Time.realtimeSinceStartup > adoptDeadline) adoptPending = false;
            }

            // Stage list: descending over exactly the stages that have engines.
            var keys = new List<int>();
            foreach (var m in mods)
            {
                int s = m.part.inverseStage;
                if (!keys.Contains(s)) keys.Add(s);
            }
            // Sorted then reversed gives descending stage numbers, the order the window shows its
            // columns.
            keys.Sort(); keys.Reverse();
            bool changed = keys.Count != stageList.Count;
            if (!changed) for (int i = 0; i < keys.Count; i++) if (keys[i] != stageList[i]) { changed = true; break; }
            if (changed)
            {
                stageList = keys;
                // A changed stage set creates default entries for new stages and bumps Version so
                // every module is pushed again.
                foreach (int k in keys) TtState.Get(k);
                TtState.Version++;
            }

            // Any new or moved engine part catches up. The multipliers are
            // rounded to hundredths.
            foreach (var m in mods)
            {
                int s = m.part.inverseStage;
                // A module is refreshed after any state change or when its part moved to another
                // stage.
                if (m.appliedVersion != TtState.Version || m.lastStage != s)
                {
                    float[] st = TtState.Get(s);
                    // Example: global 1.2 × stage 1.4 = 1.68, kept to hundredths as 1.68; rounding
                    // also strips float noise such as 1.9599999 → 1.96.
                    float isp = Mathf.Round(TtState.GlobalIsp * st[0] * 100f) / 100f;
                    float thr = Mathf.Round(TtState.GlobalThrust * st[1] * 100f) / 100f;
                    m.SetState(TtState.Serialize(), TtState.On, isp, thr, TtState.Version, s);
                }
            }
        }

        private void Adopt()
        {
            bool found = false;
            foreach (var m in mods)
            {
                // The first module whose string parses supplies the whole state; failed parses
                // leave the state as it was.
                if (!string.IsNullOrEmpty(m.ttData) && TtState.Parse(m.ttData)) { found = true; break; }
            }
            // Otherwise use the state remembered when the editor was left for flight.
            if (!found && fallback != null && TtState.Parse(fallback)) found = true;
            fallback = null;
            // A craft saved with the tuner off, or with no state found, starts from a full reset
            // so old stage entries do not linger.
            if (!found || !TtState.On) TtState.ResetAll();
        }

        void OnGUI()
        {
            if (!show) return;
            EditorStyles.Init();
            // Zeroing the height on the layout pass lets GUILayout shrink the window to fit its
            // current content.
            if (Event.current.type == EventType.Layout) win.height = 0;
            win = GUILayout.Window(GetInstanceID(), win, Draw, "", EditorStyles.Window, GUILayout.Width(W));
            // Keeps at least 60 pixels of the window on screen horizontally and the top area
            // reachable for dragging.
            win.x = Mathf.Clamp(win.x, 60f - win.width, Screen.width - 60f);
            win.y = Mathf.Clamp(win.y, 0f, Screen.height - 50f);
        }

        private float Col(string name, float v, float h, float w)
        {
            GUILayout.BeginVertical(GUILayout.Width(w));
            GUILayout.Label(name, EditorStyles.Center);
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // Top value 40 and bottom 0, so dragging up increases the multiplier.
            v = GUILayout.VerticalSlider(v, 40f, 0f, EditorStyles.Slider, EditorStyles.Thumb, GUILayout.Height(h));
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
            // Steps of one fifth, exactly the stock slider's rounding.
            v = Mathf.Round(v * 5f) / 5f;
            GUILayout.Label(v.ToString("0.0", CultureInfo.InvariantCulture) + "x", EditorStyles.Center);
            GUILayout.BeginHorizontal();
            // The buttons step by one fifth, re-rounding to avoid float drift and clamping to
            // 0–40; e.g. 1.0 steps to 0.8 or 1.2.
            if (GUILayout.Button("-", EditorStyles.Mini)) v = Mathf.Max(0f, Mathf.Round((v - .2f) * 5f) / 5f);
            if (GUILayout.Button("+", EditorStyles.Mini)) v = Mathf.Min(40f, Mathf.Round((v + .2f) * 5f) / 5f);
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            return v;
        }

        private void Draw(int id)
        {
            GUILayout.Label("THRUST TUNER", EditorStyles.Title);

            GUILayout.BeginHorizontal();
            if (GUILayout.Button(TtState.On ? "MOD: ON" : "MOD: OFF", TtState.On ? EditorStyles.BtnOn : EditorStyles.Btn))
                Defer(() => { TtState.On = !TtState.On; TtState.Version++; });
            if (GUILayout.Button("RESET (1x 1x)", EditorStyles.Btn)) Defer(() => { TtState.ResetValues(); });
            GUILayout.EndHorizontal();

            scroll = GUILayout.BeginScrollView(scroll, GUILayout.Height(182));
            GUILayout.BeginHorizontal();

            GUILayout.BeginVertical(GUILayout.Width(104));
            GUILayout.Label("ALL", EditorStyles.Head);
            GUILayout.BeginHorizontal();
            float allIsp = Col("ISP", TtState.GlobalIsp, 80, 50);
            // Only an actual change bumps Version, since OnGUI runs several times per frame.
            if (allIsp != TtState.GlobalIsp) { TtState.GlobalIsp = allIsp; TtState.Version++; }
            float allThrust = Col("THR", TtState.GlobalThrust, 80, 50);
            if (allThrust != TtState.GlobalThrust) { TtState.GlobalThrust = allThrust; TtState.Version++; }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            for (int si = 0; si < stageList.Count; si++)
            {
                int st = stageList[si];
                // e is the live stage array, so writing e[0] or e[1] changes TtState directly.
                float[] e = TtState.Get(st);
                GUILayout.BeginVertical(GUILayout.Width(104));
                // Stages below zero are shown as unstaged.
                GUILayout.Label(st < 0 ? "NO STAGE" : "STAGE " + st, EditorStyles.Head);
                GUILayout.BeginHorizontal();
                float stageIsp = Col("ISP", e[0], 80, 50);
                if (stageIsp != e[0]) { e[0] = stageIsp; TtState.Version++; }
                float stageThrust = Col("THR", e[1], 80, 50);
                if (stageThrust != e[1]) { e[1] = stageThrust; TtState.Version++; }
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }

            GUILayout.EndHorizontal();
            GUILayout.EndScrollView();
            GUILayout.Label("final = ALL x STAGE", EditorStyles.Small);
            if (missing > 0)
                GUILayout.Label(missing + " engine(s) have no tuner module" +
                    " (is ThrustTuner.cfg installed?)", EditorStyles.Warn);
            // Only the top 26 pixels act as the drag handle, leaving the sliders free to receive
            // drags.
            GUI.DragWindow(new Rect(0, 0, 10000, 26));
        }
    }

    internal static class EditorStyles
    {
        public static GUIStyle Window, Title, Small, Head, Center, Btn, BtnOn, Mini, Warn, Slider, Thumb;
        private static readonly Color Orange = new Color(1f, .55f, 0f);
        private static readonly Color Dark = new Color(.16f, .16f, .16f);
        /// <summary>
        /// Styles need GUI.skin, which exists only during OnGUI, so Init builds them lazily once.
        /// </summary>
        private static bool ready;

        private static Texture2D Tex(Color c)
        {
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            var px = new Color[4];
            for (int i = 0; i < 4; i++) px[i] = c;
            // HideAndDontSave keeps the generated texture out of saved data and out of scene
            // unloads.
            t.SetPixels(px); t.Apply(); t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private static Texture2D WinTex()
        {
            const int s = 8;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    // Two-pixel orange border around a nearly opaque dark fill, used as the window
                    // background.
                    bool border = x < 2 || y < 2 || x >= s - 2 || y >= s - 2;
                    t.SetPixel(x, y, border ? Orange : new Color(0.04f, 0.04f, 0.04f, 0.97f));
                }
            t.Apply(); t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private static Texture2D TrackTex()
        {
            const int w = 20;
            var t = new Texture2D(w, 2, TextureFormat.RGBA32, false);
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < w; x++)
                    t.SetPixel(x, y, x >= 8 && x < 12 ? new Color(.35f, .35f, .35f, 1f) : new Color(0, 0, 0, 0));
            t.Apply(); t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private static void SetAll(GUIStyle s, Texture2D bg)
        {
            // Every state gets the same background so no state shows the default skin art; callers
            // then override the states that differ.
            s.normal.background = bg;
            s.hover.background = bg;
            s.active.background = bg;
            s.focused.background = bg;
            s.onNormal.background = bg;
            s.onHover.background = bg;
            s.onActive.background = bg;
            s.onFocused.background = bg;
        }

        public static void Init()
        {
            if (ready) return;
            ready = true;
            Window = new GUIStyle(GUI.skin.window);
            SetAll(Window, WinTex());
            Window.border = new RectOffset(3, 3, 3, 3);
            Window.padding = new RectOffset(8, 8, 6, 8);
            Title = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16, fontStyle = FontStyle.Bold,
                alignment = TextAnchor.MiddleCenter
            };
            Title.normal.textColor = Orange;
            Small = new GUIStyle(GUI.skin.label) { fontSize = 11, alignment = TextAnchor.MiddleCenter };
            Small.normal.textColor = new Color(.7f, .7f, .7f);
            Head = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter
            };
            Head.normal.textColor = Orange;
            Center = new GUIStyle(GUI.skin.label) { fontSize = 12, alignment = TextAnchor.MiddleCenter };
            Center.normal.textColor = Color.white;
            Warn = new GUIStyle(GUI.skin.label) { fontSize = 11, wordWrap = true };
            Warn.normal.textColor = new Color(1f, .3f, .3f);
            Texture2D backdrop = Tex(Dark), fill = Tex(Orange);
            Btn = new GUIStyle(GUI.skin.button);
            SetAll(Btn, backdrop);
            // Hover and press show the orange fill with black text.
            Btn.hover.background = fill;
            Btn.active.background = fill;
            Btn.fontSize = 13; Btn.fontStyle = FontStyle.Bold; Btn.fixedHeight = 24;
            Btn.normal.textColor = Orange;
            Btn.hover.textColor = Btn.active.textColor = Color.black;
            // Copies Btn, then fills every state orange, marking the switch as on.
            BtnOn = new GUIStyle(Btn);
            SetAll(BtnOn, fill);
            BtnOn.normal.textColor = BtnOn.hover.textColor = BtnOn.active.textColor = Color.black;
            Mini = new GUIStyle(Btn) { fontSize = 13, fixedHeight = 18, padding = new RectOffset() };
            // Narrow grey track with an orange thumb.
            Slider = new GUIStyle(GUI.skin.verticalSlider);
            SetAll(Slider, TrackTex());
            Slider.fixedWidth = 20; Slider.border = new RectOffset(); Slider.padding = new RectOffset();
            Thumb = new GUIStyle(GUI.skin.verticalSliderThumb);
            SetAll(Thumb, fill);
            Thumb.fixedWidth = 20; Thumb.fixedHeight = 10; Thumb.border = new RectOffset();
            Thumb.padding = new RectOffset();
        }

        public static Texture2D MakeIcon()
        {
            const int s = 38;
            var t = new Texture2D(s, s, TextureFormat.RGBA32, false);
            Color dark = new Color(.05f, .05f, .05f);
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    bool border = x < 2 || y < 2 || x >= s - 2 || y >= s - 2;
                    // Texture y counts up from the bottom; the nozzle is a triangle whose
                    // half-width is 0 at row 33 and 13 at row 20, with a 7-pixel plume below it
                    // from row 5.
                    bool nozzle = y >= 20 && y <= 33 && Mathf.Abs(x - 19) <= 33 - y;
                    bool plume = y >= 5 && y < 20 && Mathf.Abs(x - 19) <= 3;
                    t.SetPixel(x, y, (border || nozzle || plume) ? Orange : dark);
                }
            t.Apply();
            return t;
        }
    }
}
