/*
 * Stand-in of the game's API, not the game: the game's types that src/ uses, with only the members
 * that it calls. The stand-in game program (Program.cs) fills them as the game does as it starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

[AttributeUsage(AttributeTargets.Class)]
public class KSPAddon : Attribute
{
    public enum Startup { Instantly, MainMenu }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once)
    {
        this.startup = startup;
        this.once = once;
    }
}

public static class KSPUtil
{
    /// <summary>The game folder, a full path ending in a separator.</summary>
    public static string ApplicationRootPath { get; internal set; }
}

public class GameDatabase
{
    public static GameDatabase Instance { get; internal set; }

    private readonly ConfigNode[] nodes;

    /// <summary>Holds the top-level nodes of every *.cfg file under GameData/.</summary>
    internal GameDatabase(IEnumerable<ConfigNode> nodes)
    {
        this.nodes = nodes.ToArray();
    }

    public ConfigNode[] GetConfigNodes(string type)
    {
        return nodes.Where(n => n.name == type).ToArray();
    }
}

public static class PartLoader
{
    public static List<AvailablePart> LoadedPartsList { get; internal set; } = new List<AvailablePart>();
}

public class AvailablePart
{
    public string name;
    public string title;
    public Part partPrefab;
}

public class Part
{
    public List<PartModule> Modules = new List<PartModule>();
}

public class PartModule
{
}

public class ModuleEngines : PartModule
{
    public string engineID;
    public List<Propellant> propellants = new List<Propellant>();
}

public class Propellant
{
    public string name;
    public float ratio;
}

public class PartResourceLibrary
{
    public static PartResourceLibrary Instance { get; internal set; }

    internal readonly Dictionary<string, PartResourceDefinition> definitions
        = new Dictionary<string, PartResourceDefinition>();

    /// <summary>Null for a name that has no RESOURCE_DEFINITION.</summary>
    public PartResourceDefinition GetDefinition(string name)
    {
        PartResourceDefinition definition;
        return definitions.TryGetValue(name, out definition) ? definition : null;
    }
}

public class PartResourceDefinition
{
    public float density;
}

public static class AssemblyLoader
{
    public class LoadedAssembly
    {
        public Assembly assembly;
        /// <summary>The DLL's full path.</summary>
        public string path;
        /// <summary>The DLL's folder relative to GameData/, with '/'.</summary>
        public string url;
    }

    public static readonly List<LoadedAssembly> loadedAssemblies = new List<LoadedAssembly>();
}

public class UISkinDef
{
}

public static class HighLogic
{
    public static UISkinDef UISkin { get; } = new UISkinDef();
}

public class PopupDialog
{
    /// <summary>Shows the dialog as text on standard output: title, message and button.</summary>
    public static void SpawnPopupDialog(UnityEngine.Vector2 anchorMin, UnityEngine.Vector2 anchorMax,
        string dialogName, string title, string message, string buttonText,
        bool persistAcrossScenes, UISkinDef skin, bool isModal, string titleExtra)
    {
        Console.WriteLine("[POPUP] " + title + "\n" + message + "\n[" + buttonText + "]");
    }
}
