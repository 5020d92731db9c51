using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>
/// Writes a small game folder with the built plug-in installed in GameData/SolraVanLibrary/Plugins/
/// and runs the stand-in game on it. The plug-in scans once per process, so each run is a process
/// of its own.
/// </summary>
internal static class Game
{
    internal const string Resources = """
        RESOURCE_DEFINITION
        {
            name = LiquidFuel
            density = 0.005
            volume = 5
        }
        RESOURCE_DEFINITION
        {
            name = Oxidizer
            density = 0.005
            volume = 5
        }

        """;

    /// <summary>"name=ratio,…" as PROPELLANT nodes.</summary>
    internal static string Propellants(string list)
    {
        return string.Concat(list.Split(',').Select(p => p.Split('=')).Select(p =>
            "PROPELLANT\n{\nname = " + p[0] + "\nratio = " + p[1] + "\n}\n"));
    }

    /// <summary>A PART with one ModuleEngines burning the propellants, then the other modules.</summary>
    internal static string Part(string name, string propellants, string modules = "")
    {
        return "PART\n{\nname = " + name + "\ntitle = T\nMODULE\n{\nname = ModuleEngines\nengineID = Main\n"
            + Propellants(propellants) + "}\n" + modules + "}\n";
    }

    /// <summary>
    /// The folder, with the config text in GameData/Test.cfg, the cache text, if any, in
    /// GameData/ModuleManager.ConfigCache, and a copy of the plug-in in GameData/copy/, if given.
    /// </summary>
    internal static string Write(string cfg, string cache = null, string copy = null)
    {
        string gameData = Path.Combine(Directory.CreateTempSubdirectory("engine-ratio-scanner-").FullName, "GameData");
        foreach (string folder in new[] { "SolraVanLibrary/Plugins", copy }.Where(f => f != null)) {
            Directory.CreateDirectory(Path.Combine(gameData, folder));
            File.Copy(typeof(EngineRatioScanner.EngineRatioScanner).Assembly.Location,
                Path.Combine(gameData, folder, "EngineRatioScanner.dll"));
        }
        File.WriteAllText(Path.Combine(gameData, "Test.cfg"), cfg);
        if (cache != null)
            File.WriteAllText(Path.Combine(gameData, "ModuleManager.ConfigCache"), cache);
        return Path.GetDirectoryName(gameData);
    }

    /// <summary>Runs the stand-in game on a folder from Write and returns what it logged and showed.</summary>
    internal static string Run(string cfg, string cache = null, string copy = null)
    {
        string root = Write(cfg, cache, copy);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(Program).Assembly.Location);
        start.ArgumentList.Add(root);
        using Process game = Process.Start(start);
        string log = game.StandardOutput.ReadToEnd();
        game.WaitForExit();
        Directory.Delete(root, true);
        Assert.Equal(0, game.ExitCode);
        return log;
    }
}
