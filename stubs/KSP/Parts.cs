// Stand-in for the game's parts: prefabs, their modules and engines, the
// loading of parts with ModuleManager's patches, and crafts saved as text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public class KSPField : Attribute
{
    public bool isPersistant;
}

public class PartModule : MonoBehaviour
{
    public enum StartState { None, Editor, PreLaunch }
    public Part part;
    public virtual void OnStart(StartState state) { }
}

public class FloatCurve
{
    public AnimationCurve Curve;
    public FloatCurve(params Keyframe[] keys) { Curve = new AnimationCurve(keys); }
    public float Evaluate(float time) => Curve.Evaluate(time);
}

public class ModuleEngines : PartModule
{
    public float maxThrust, minThrust, maxFuelFlow, minFuelFlow;
    public FloatCurve atmosphereCurve = new FloatCurve();
}

public class Part : MonoBehaviour
{
    public AvailablePart partInfo;
    public List<PartModule> Modules = new List<PartModule>();
    public int inverseStage;

    public T FindModuleImplementing<T>() where T : class => Modules.OfType<T>().FirstOrDefault();

    internal void AddModule(PartModule m)
    {
        m.part = this;
        Modules.Add(m);
    }

    // A part made from its prefab gets its own copy of each module, curves included.
    internal static Part Make(AvailablePart info, int stage)
    {
        var p = new Part { partInfo = info, inverseStage = stage };
        foreach (var m in info.partPrefab.Modules)
        {
            var copy = (PartModule)Activator.CreateInstance(m.GetType());
            foreach (var f in m.GetType().GetFields())
            {
                object v = f.GetValue(m);
                f.SetValue(copy, v is FloatCurve c ? new FloatCurve(c.Curve.keys) : v);
            }
            p.AddModule(copy);
        }
        return p;
    }

    internal void StartModules(PartModule.StartState state)
    {
        foreach (var m in Modules) m.OnStart(state);
    }
}

public class AvailablePart
{
    public string name;
    public Part partPrefab;

    public AvailablePart(string name, params PartModule[] modules)
    {
        this.name = name;
        partPrefab = new Part { partInfo = this };
        foreach (var m in modules) partPrefab.AddModule(m);
    }
}

public static class AssemblyLoader
{
    public static readonly List<Assembly> loadedAssemblies = new List<Assembly> { typeof(Part).Assembly };

    // Loads a plug-in by its assembly name, as the game loads the DLLs in GameData.
    public static void Load(string name) => loadedAssemblies.Add(Assembly.Load(name));

    internal static IEnumerable<Type> Types => loadedAssemblies.SelectMany(a => a.GetTypes());
}

public static class PartLoader
{
    public static readonly List<AvailablePart> LoadedPartsList = new List<AvailablePart>();

    public static AvailablePart getPartInfoByName(string name) => LoadedPartsList.Find(a => a.name == name);

    private static bool Fits(string glob, string name) =>
        Regex.IsMatch(name, "^" + Regex.Escape(glob).Replace(@"\*", ".*").Replace(@"\?", ".") + "$");

    // Loads the parts, applying the patches of the given .cfg files in the one
    // form @PART[glob]:HAS[@MODULE[glob]] { MODULE { name = Class } }.
    public static void Load(IEnumerable<string> cfgFiles, params AvailablePart[] parts)
    {
        foreach (string file in cfgFiles)
        {
            string cfg = Regex.Replace(System.IO.File.ReadAllText(file), "//.*", "");
            foreach (Match patch in Regex.Matches(cfg, @"@PART\[([^\]]+)\]:HAS\[@MODULE\[([^\]]+)\]\]\s*\{((?:[^{}]|\{[^{}]*\})*)\}"))
                foreach (Match add in Regex.Matches(patch.Groups[3].Value, @"MODULE\s*\{\s*name\s*=\s*(\w+)\s*\}"))
                {
                    Type type = AssemblyLoader.Types.First(t => t.Name == add.Groups[1].Value && typeof(PartModule).IsAssignableFrom(t));
                    foreach (var ap in parts)
                        if (Fits(patch.Groups[1].Value, ap.name) && ap.partPrefab.Modules.Any(m => Fits(patch.Groups[2].Value, m.GetType().Name)))
                            ap.partPrefab.AddModule((PartModule)Activator.CreateInstance(type));
                }
        }
        LoadedPartsList.AddRange(parts);
    }
}

public class ShipConstruct
{
    public List<Part> Parts = new List<Part>();

    // One line a part (PART name stage), then one a persistent module field
    // (index name = value).
    public string SaveShip()
    {
        // The craft is written here as plain lines of text, whereas KSP's SaveShip returns a
        // ConfigNode.
        var sb = new StringBuilder();
        foreach (var p in Parts)
        {
            sb.Append("PART ").Append(p.partInfo.name).Append(' ').Append(p.inverseStage).Append('\n');
            for (int i = 0; i < p.Modules.Count; i++)
                foreach (var f in p.Modules[i].GetType().GetFields())
                    if (f.GetCustomAttribute<KSPField>()?.isPersistant == true)
                        sb.Append(i).Append(' ').Append(f.Name).Append(" = ")
                          .Append(Convert.ToString(f.GetValue(p.Modules[i]), CultureInfo.InvariantCulture)).Append('\n');
        }
        return sb.ToString();
    }

    // Makes the craft's parts, sets their persistent fields, then starts them.
    internal void Load(string craft, PartModule.StartState state)
    {
        var made = new List<Part>();
        foreach (string line in craft.Split('\n'))
        {
            string[] w = line.Split(new[] { ' ' }, 3);
            if (w[0] == "PART") made.Add(Part.Make(PartLoader.getPartInfoByName(w[1]), int.Parse(w[2])));
            else if (w.Length == 3)
            {
                var m = made[made.Count - 1].Modules[int.Parse(w[0])];
                var f = m.GetType().GetField(w[1]);
                f.SetValue(m, Convert.ChangeType(w[2].Substring(2), f.FieldType, CultureInfo.InvariantCulture));
            }
        }
        Parts.AddRange(made);
        foreach (var p in made) p.StartModules(state);
    }

    internal void Clear()
    {
        foreach (var p in Parts)
        {
            foreach (var m in p.Modules) UnityEngine.Object.Destroy(m);
            UnityEngine.Object.Destroy(p);
        }
        Parts.Clear();
    }
}
