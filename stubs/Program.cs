/*
 * The stand-in game program, not the game: it does the host's part for the plug-in. Given a game
 * folder (one that holds GameData/), it loads the DLLs under GameData/, starts the add-ons marked
 * for Instantly, reads the game database, the parts and the resource library from the *.cfg files,
 * starts the add-ons marked for MainMenu, and ends.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1) {
            Console.Error.WriteLine("usage: StandInGame <game folder>");
            return 2;
        }
        string root = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar);
        string gameData = Path.Combine(root, "GameData");
        KSPUtil.ApplicationRootPath = root + Path.DirectorySeparatorChar;
        LoadAssemblies(gameData);
        StartAddons(KSPAddon.Startup.Instantly);
        GameDatabase.Instance = new GameDatabase(Files(gameData, "*.cfg")
            .SelectMany(f => ConfigNode.Load(f).nodes));
        PartLoader.LoadedPartsList = GameDatabase.Instance.GetConfigNodes("PART")
            .Select(CompilePart).ToList();
        PartResourceLibrary.Instance = new PartResourceLibrary();
        foreach (ConfigNode d in GameDatabase.Instance.GetConfigNodes("RESOURCE_DEFINITION"))
            PartResourceLibrary.Instance.definitions[d.GetValue("name") ?? ""]
                = new PartResourceDefinition { density = Float(d.GetValue("density")) };
        StartAddons(KSPAddon.Startup.MainMenu);
        return 0;
    }

    private static string[] Files(string folder, string pattern)
    {
        return Directory.GetFiles(folder, pattern, SearchOption.AllDirectories)
            .OrderBy(f => f, StringComparer.Ordinal).ToArray();
    }

    /// <summary>
    /// Loads every DLL under GameData/ but the stand-in's own. A second copy of an assembly that is
    /// already loaded gets an entry of its own that points at the assembly already loaded.
    /// </summary>
    private static void LoadAssemblies(string gameData)
    {
        string own = typeof(Program).Assembly.GetName().Name;
        foreach (string file in Files(gameData, "*.dll")) {
            string name = AssemblyName.GetAssemblyName(file).Name;
            if (name == own)
                continue;
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(file);
            AssemblyLoader.loadedAssemblies.Add(new AssemblyLoader.LoadedAssembly {
                assembly = assembly, path = file,
                url = Path.GetRelativePath(gameData, Path.GetDirectoryName(file)).Replace('\\', '/') });
        }
    }

    /// <summary>Creates each add-on marked for the scene and calls its Start, public or not.</summary>
    private static void StartAddons(KSPAddon.Startup scene)
    {
        foreach (Assembly assembly in AssemblyLoader.loadedAssemblies.Select(a => a.assembly).Distinct())
            foreach (Type type in assembly.GetTypes())
                if (type.GetCustomAttribute<KSPAddon>()?.startup == scene)
                    type.GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(Activator.CreateInstance(type, true), null);
    }

    /// <summary>
    /// As the game compiles a part: '_' in the name becomes '.', and each ModuleEngines or
    /// ModuleEnginesFX module becomes a ModuleEngines with its PROPELLANT nodes.
    /// </summary>
    private static AvailablePart CompilePart(ConfigNode node)
    {
        var part = new AvailablePart {
            name = (node.GetValue("name") ?? "").Replace('_', '.'),
            title = node.GetValue("title"),
            partPrefab = new Part() };
        foreach (ConfigNode module in node.GetNodes("MODULE"))
            if (module.GetValue("name") == "ModuleEngines" || module.GetValue("name") == "ModuleEnginesFX")
                part.partPrefab.Modules.Add(new ModuleEngines {
                    engineID = module.GetValue("engineID"),
                    propellants = module.GetNodes("PROPELLANT").Select(p => new Propellant {
                        name = p.GetValue("name"), ratio = Float(p.GetValue("ratio")) }).ToList() });
        return part;
    }

    /// <summary>Unparsable or missing text gives 0.</summary>
    private static float Float(string text)
    {
        float value;
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        return value;
    }
}
