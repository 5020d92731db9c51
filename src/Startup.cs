/*
 * As soon as the game starts loading, logs this assembly's title and full name once, tagged with
 * the title.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace EngineRatioScanner
{
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    class Startup : MonoBehaviour
    {
        void Start()
        {
            AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyTitleAttribute), false);
            // Falls back to a fixed text when the assembly has no title attribute.
            string title = titleAttribute?.Title ?? "TitleNotAvailable";
            string ver = Assembly.GetExecutingAssembly().FullName ?? "VersionNotAvailable";
            Debug.Log($"[{title}] Version {ver}");
        }
    }
}
