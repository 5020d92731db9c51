/*
 * At the main menu, finds loaded copies of this assembly whose loader url differs from the
 * expected Plugins folder. If there are any, it shows a popup and writes a log entry listing their
 * paths relative to the game root. CleanupOldVersions runs in either case.
 */
using System;
using System.Linq;
using System.Reflection;
using System.IO;
using UnityEngine;

namespace EngineRatioScanner
{
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    class InstallChecker : MonoBehaviour
    {
        /// This is the actual correct name for the folder
        internal const string FOLDER = "SolraVanLibrary";
        private const string MODNAME = "EngineRatioScanner";
        private const string FOLDERNAME = "SolraVanLibrary";
        /// <summary>
        /// Compared exactly and case-sensitively with each loaded assembly's url, using a forward
        /// slash.
        /// </summary>
        private const string EXPECTEDPATH = FOLDERNAME + "/Plugins";

        /// <summary>Called when the Addon wakes up.</summary>
        protected void Start()
        {
            // Matches copies by simple assembly name only, so a same-named assembly in any other
            // folder is reported.
            var loadedAssemblies = AssemblyLoader.loadedAssemblies.Where(a => a.assembly.GetName().Name == Assembly.GetExecutingAssembly().GetName().Name).Where(a => a.url != EXPECTEDPATH);
            if (loadedAssemblies.Any())
            {
                var loadedPaths = loadedAssemblies.Select(a => a.path).Select(p =>
                {
                    // Each path is made relative to the game root, converted to the OS separator
                    // and unescaped, so spaces show as written rather than as %20.
                    var uri = new Uri(Path.GetFullPath(KSPUtil.ApplicationRootPath));
                    return Uri.UnescapeDataString(uri.MakeRelativeUri(new Uri(p)).ToString().Replace('/', Path.DirectorySeparatorChar));
                });

                // Anchor and position 0.5 centre the dialog, which has a single OK button.
                PopupDialog.SpawnPopupDialog(new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), "test",
                    "Incorrect EngineRatioScanner Installation",
                    "EngineRatioScanner has been installed incorrectly and will not function properly."
                    + " All files should be located in KSP/GameData/SolraVanLibrary. "
                    + "Do not move any files from inside that folder.\n\nIncorrect path(s):\n" + string.Join("\n", loadedPaths.ToArray()),
                    "OK",
                    false, HighLogic.UISkin, true, "");

                Debug.Log("Incorrect EngineRatioScanner Installation: EngineRatioScanner has been installed incorrectly and will not function properly."
                    + " All files should be located in KSP/GameData/SolraVanLibrary/Plugins. "
                    + "Do not move any files from inside that folder.\n\nIncorrect path(s):\n" + string.Join("\n", loadedPaths.ToArray()));
            }
            CleanupOldVersions();
        }

        private void CleanupOldVersions()
        {
        }
    }
}
