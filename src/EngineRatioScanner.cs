/*
 * At the main menu, collects propellant mixes from every loaded engine module, and from variant
 * and FuelConfiguration nodes in each engine part's config. It groups mixes with the same
 * normalised shares and turns each unique mix into per-resource shares of a 1000 L tank. Scan
 * reads resource volumes and part configs, taking them from the config cache file when it exists
 * and from the game database otherwise, then passes every mix it finds through Report, which
 * filters, merges and deduplicates into uniqueMixtures. Afterwards ReportMixture resolves liters
 * and densities for each unique mix, appends a TankMixture to results and logs it. Start publishes
 * results as Ratios and sets IsReady only if the whole scan completes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace EngineRatioScanner
{
    // Scans ModuleEngines fuel ratios at the main menu, normalises fuel units
    // to ratios and standard tank reference volume, and logs the result.
    [KSPAddon(KSPAddon.Startup.MainMenu, true)]
    public class EngineRatioScanner : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// One resource's share of a mixture, with every fraction computed once in the constructor
        /// from the mixture totals.
        /// </summary>
        public sealed class TankResource
        {
            public string Name { get; private set; }
            public double FuelRatio { get; private set; }
            public double LitersPerUnit { get; private set; }
            public double Density { get; private set; }
            public bool DensityKnown { get; private set; }
            public double UnitFraction { get; private set; }
            public double VolumeFraction { get; private set; }
            public double MassFraction { get; private set; }
            public double UnitsPer1000Liters { get; private set; }

            internal TankResource(
                string name, double ratio, double liters, double density,
                bool known, double totalUnits, double totalVolume, double totalMass)
            {
                Name = name; FuelRatio = ratio; LitersPerUnit = liters;
                Density = density; DensityKnown = known;
                // Example: LiquidFuel 0.9 and Oxidizer 1.1, both at 5 L/unit, give totalUnits 2.0
                // and totalVolume 10. LiquidFuel then gets UnitFraction 0.45, VolumeFraction
                // 4.5/10 = 0.45 and UnitsPer1000Liters 1000*0.9/10 = 90.
                UnitFraction = ratio / totalUnits;
                VolumeFraction = ratio * liters / totalVolume;
                // ReportMixture passes NaN as totalMass when any density is unknown, and NaN > 0
                // is false, so MassFraction becomes NaN.
                MassFraction = totalMass > 0.0
                    ? ratio * density / totalMass : double.NaN;
                UnitsPer1000Liters = 1000.0 * ratio / totalVolume;
            }
        }

        /// <summary>
        /// Read-only public view of one unique mixture; Occurrences counts the engine and variant
        /// declarations merged into it.
        /// </summary>
        public sealed class TankMixture
        {
            public IReadOnlyList<TankResource> Resources { get; private set; }
            public int Occurrences { get; private set; }
            public string Label { get; private set; }

            internal TankMixture(TankResource[] resources, int occurrences)
            {
                Resources = Array.AsReadOnly(resources);
                Occurrences = occurrences;
                // Resources arrive sorted by name, so the label is stable, e.g. "LiquidFuel 0.90 :
                // Oxidizer 1.10".
                Label = string.Join(" : ", resources.Select(
                    r => r.Name + " " + RatioText(r.FuelRatio)).ToArray());
            }
        }

        /// <summary>
        /// Mutable accumulator stored in uniqueMixtures; Count rises once for each duplicate that
        /// Report finds.
        /// </summary>
        private sealed class Mixture
        {
            internal FuelRatio[] Fuels;
            internal int Count;
        }

        /// <summary>
        /// Working record: Report fills Name and Ratio, and ReportMixture later fills Liters,
        /// Density and Known.
        /// </summary>
        private sealed class FuelRatio
        {
            internal string Name;
            internal double Ratio;
            internal double Liters;
            internal double Density;
            internal bool Known;
        }

        /// <summary>
        /// Static, so the scan runs once per game process even if another instance starts.
        /// </summary>
        private static bool scanned;
        /// <summary>
        /// Counts every accepted mix, duplicates included; the END line subtracts the unique count
        /// from it to report duplicates.
        /// </summary>
        private int mixtures;
        private int warnings;
        private readonly List<TankMixture> results = new List<TankMixture>();
        /// <summary>
        /// Liters per unit from RESOURCE_DEFINITION, keyed by exact name; a later definition with
        /// the same name overwrites an earlier one.
        /// </summary>
        private readonly Dictionary<string, double> volumes
            = new Dictionary<string, double>(StringComparer.Ordinal);
        /// <summary>
        /// Ordinal sorting by key gives a stable order for the summary and for results.
        /// </summary>
        private readonly SortedDictionary<string, Mixture> uniqueMixtures
            = new SortedDictionary<string, Mixture>(StringComparer.Ordinal);

        // True once the main-menu scan has completed.
        public static bool IsReady { get; private set; }
        /// <summary>
        /// Starts as an empty read-only list, so consumers never see null before the scan.
        /// </summary>
        public static IReadOnlyList<TankMixture> Ratios { get; private set; }
            = Array.AsReadOnly(new TankMixture[0]);

        private void Start()
        {
            if (scanned)
                return;
            scanned = true;
            // If Scan throws, Ratios stays empty and IsReady stays false; partial results are
            // never published.
            try {
                Scan();
                Ratios = Array.AsReadOnly(results.ToArray());
                IsReady = true;
            }
            catch (Exception e) { Warn("Scan failed: " + e); }
        }

        private static void Log(string message)
        {
            UnityEngine.Debug.Log(
                "[FuelSwitchConfigurator:EngineRatios] " + message);
        }

        private void Warn(string message)
        {
            ++warnings;
            UnityEngine.Debug.LogWarning(
                "[FuelSwitchConfigurator:EngineRatios] " + message);
        }

        /// <summary>
        /// G12 invariant formatting, used for liters and density in the log.
        /// </summary>
        private static string ValueText(double value)
        {
            return value.ToString("G12", CultureInfo.InvariantCulture);
        }

        private static string RatioText(double value)
        {
            return value.ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts only finite values above zero; null or unparsable text gives false, and NaN
        /// fails the &gt; 0 test.
        /// </summary>
        private static bool Positive(string text, out double value)
        {
            return double.TryParse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out value)
                && value > 0.0 && !double.IsInfinity(value);
        }

        /// <summary>
        /// Config names and loaded part names both pass through this before matching, so names that
        /// differ only by '_' versus '.' match; null becomes empty.
        /// </summary>
        private static string Normalize(string name)
        {
            return (name ?? "").Replace('_', '.');
        }

        private void Scan()
        {
            string cachePath = Path.Combine(
                KSPUtil.ApplicationRootPath,
                "GameData/ModuleManager.ConfigCache");
            ConfigNode cache = null;
            if (File.Exists(cachePath)) {
                try { cache = ConfigNode.Load(cachePath); }
                catch (Exception e) {
                    Warn("Cannot read ModuleManager cache: " + e.Message);
                }
            }
            // Parts and definitions always come from the same source: either every UrlConfig in
            // the cache or the game database.
            ConfigNode[] parts = cache == null
                ? GameDatabase.Instance.GetConfigNodes("PART")
                : cache.GetNodes("UrlConfig")
                    .SelectMany(n => n.GetNodes("PART")).ToArray();
            ConfigNode[] definitions = cache == null
                ? GameDatabase.Instance.GetConfigNodes("RESOURCE_DEFINITION")
                : cache.GetNodes("UrlConfig")
                    .SelectMany(n => n.GetNodes("RESOURCE_DEFINITION")).ToArray();
            // Definitions without a name or a positive volume are skipped, so those resources fall
            // back to the defaults in LitersPerUnit.
            foreach (ConfigNode d in definitions) {
                string name = d.GetValue("name");
                double volume;
                if (!string.IsNullOrEmpty(name) && Positive(d.GetValue("volume"), out volume))
                    volumes[name] = volume;
            }
            // The lookup keeps every config sharing a normalised name, which lets the check below
            // detect ambiguous matches.
            ILookup<string, ConfigNode> configs = parts
                .ToLookup(n => Normalize(n.GetValue("name")),
                    StringComparer.Ordinal);
            int engineParts = 0;
            Log("BEGIN scan; ratios are resource units; density is tonnes/unit; capacity is liters/unit.");
            Log("Source: " + (cache == null ? "GameDatabase" : "ModuleManager.ConfigCache")
                + "; tank reference volume = 1000 L. IntakeAir and ElectricCharge excluded before normalization.");
            foreach (AvailablePart part in PartLoader.LoadedPartsList) {
                if (part == null || part.partPrefab == null)
                    continue;
                // Each part has its own try, so one failing part only adds a warning and the loop
                // continues.
                try {
                    Part p = part.partPrefab;
                    string id = part.name + " (" + part.title + ")";
                    bool hasEngine = false;
                    int engineNumber = 0;
                    foreach (ModuleEngines engine in p.Modules.OfType<ModuleEngines>()) {
                        hasEngine = true;
                        ++engineNumber;
                        string context = id + " / engine " + engineNumber
                            + " / " + engine.engineID + " / loaded default";
                        // Null propellants warn; an empty list still reaches Report and is dropped
                        // there silently.
                        if (engine.propellants == null) {
                            Warn(context + ": no propellants"); continue;
                        }
                        Report(context, engine.propellants.Select(pr =>
                            new FuelRatio() { Name = pr.name, Ratio = pr.ratio }));
                    }
                    // Variant scanning and the engine-part count apply only to parts with at least
                    // one ModuleEngines.
                    if (!hasEngine) continue;
                    ++engineParts;
                    ConfigNode[] matches = configs[Normalize(part.name)].ToArray();
                    // With zero or several matching configs, variants are skipped; the loaded
                    // defaults were already reported above.
                    if (matches.Length != 1) {
                        Warn(id + ": cannot uniquely locate part config; variants not scanned.");
                        continue;
                    }
                    foreach (ConfigNode module in matches[0].GetNodes("MODULE")) {
                        string moduleName = module.GetValue("name") ?? "unknown";
                        // Child nodes of every MODULE are searched recursively, not only those of
                        // engine modules.
                        foreach (ConfigNode variant in module.nodes)
                            ScanVariant(variant, id + " / " + moduleName);
                        // FuelConfiguration keeps its fuels in comma-separated values rather than
                        // PROPELLANT nodes, so it needs its own parser.
                        if (moduleName == "FuelConfiguration")
                            ScanFuelConfiguration(module, id + " / " + moduleName);
                    }
                }
                catch (Exception e) { Warn(part.name + ": " + e.Message); }
            }
            Log("Unique fuel mixture summary:");
            int mixtureNumber = 0;
            // Runs after all parts, so occurrence counts are final.
            foreach (Mixture mixture in uniqueMixtures.Values) {
                Log("Mixture " + (++mixtureNumber) + " (" + mixture.Count + " occurrences)");
                ReportMixture(mixture.Fuels, mixture.Count);
            }
            Log("END scan: " + engineParts + " engine parts; "
                + mixtures + " mixture occurrences; "
                + uniqueMixtures.Count + " unique mixtures; "
                + (mixtures - uniqueMixtures.Count) + " duplicates omitted; "
                + warnings + " warnings.");
        }

        private void ScanVariant(ConfigNode node, string context)
        {
            // The label is the first present value among name, engineID and title.
            string tag = node.GetValue("name")
                ?? node.GetValue("engineID")
                ?? node.GetValue("title") ?? "";
            context = context + " / " + node.name + (tag.Length == 0 ? "" : " " + tag);
            ConfigNode[] propellants = node.GetNodes("PROPELLANT");
            // A node with PROPELLANT children is reported as one mix, and its other children are
            // still searched afterwards.
            if (propellants.Length > 0) {
                var values = new List<FuelRatio>();
                foreach (ConfigNode p in propellants) {
                    double ratio;
                    if (!Positive(p.GetValue("ratio"), out ratio)
                        || string.IsNullOrEmpty(p.GetValue("name"))) {
                        Warn(context + ": incomplete or invalid propellant declaration; cannot calculate variant.");
                        // Returning here also skips the recursion below, so one bad propellant
                        // abandons the node and all its children.
                        return;
                    }
                    values.Add(new FuelRatio() { Name = p.GetValue("name"), Ratio = ratio });
                }
                Report(context + " [declared variant list; inheritance not resolved]", values);
            }
            // PROPELLANT children are skipped so that they are not themselves treated as variants.
            foreach (ConfigNode child in node.nodes)
                if (child.name != "PROPELLANT")
                    ScanVariant(child, context);
        }

        private void ScanFuelConfiguration(ConfigNode node, string context)
        {
            context = context + " / " + (node.GetValue("fuelConfigurationName") ?? "unnamed");
            // A missing value splits to a single empty entry; if both are missing, the lengths
            // match and the blank name then warns.
            string[] fuels = (node.GetValue("fuels") ?? "").Split(',');
            string[] ratios = (node.GetValue("ratios") ?? "").Split(',');
            // Example: fuels "LiquidFuel,Oxidizer" with ratios "0.9" gives lengths 2 and 1, so the
            // whole configuration is rejected.
            if (fuels.Length != ratios.Length) {
                Warn(context + ": mismatched fuels and ratios"); return;
            }
            var values = new List<FuelRatio>();
            for (int i = 0; i < fuels.Length; ++i) {
                double ratio;
                // Names are trimmed, and NumberStyles.Float lets Positive accept ratios with
                // surrounding whitespace.
                if (fuels[i].Trim().Length == 0 || !Positive(ratios[i], out ratio)) {
                    Warn(context + ": invalid fuel ratio"); return;
                }
                values.Add(new FuelRatio() { Name = fuels[i].Trim(), Ratio = ratio });
            }
            Report(context + " [declared FuelConfiguration]", values);
        }

        // Stock default for resources omitted from RESOURCE_DEFINITION; modded
        // resources may declare a distinct volume and are used when present.
        private double LitersPerUnit(string name, out bool estimated)
        {
            double volume;
            // estimated is true when no positive volume was read for this name.
            estimated = !volumes.TryGetValue(name, out volume);
            if (!estimated)
                return volume;
            // The listed resources fall back to 5 L per unit; any other unlisted resource falls
            // back to 1 L.
            return (name == "LiquidFuel" || name == "Oxidizer"
                || name == "MonoPropellant" || name == "SolidFuel"
                || name == "Ore") ? 5.0 : 1.0;
        }

        private void Report(string context, IEnumerable<FuelRatio> input)
        {
            // The exclusion ignores case; a mix made only of these resources is dropped without a
            // warning or a count.
            var source = input.Where(f =>
                !string.Equals(f.Name, "IntakeAir", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(f.Name, "ElectricCharge", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (source.Length == 0)
                return;
            // !(Ratio > 0) also rejects NaN; one bad entry rejects the whole mix.
            if (source.Any(f => string.IsNullOrEmpty(f.Name)
                || !(f.Ratio > 0.0) || double.IsInfinity(f.Ratio))) {
                Warn(context + ": missing or invalid propellant ratios"); return;
            }
            // Entries naming the same resource are combined into one.
            var fuels = source.GroupBy(f => f.Name, StringComparer.Ordinal)
                .Select(g => new FuelRatio {
                    Name = g.Key, Ratio = g.Sum(f => f.Ratio) })
                .OrderBy(f => f.Name, StringComparer.Ordinal)
                .ToArray();
            // Finite positive ratios can still sum to infinity, hence the second check.
            double sum = fuels.Sum(f => f.Ratio);
            if (!(sum > 0.0) || double.IsInfinity(sum))
                { Warn(context + ": invalid total ratio"); return; }
            // Example: LiquidFuel 0.9 and Oxidizer 1.1 give
            // "10:LiquidFuel=0.450000|8:Oxidizer=0.550000", and so do 9 and 11, so they merge. The
            // length prefix keeps names containing ':', '=' or '|' from colliding.
            string key = string.Join("|", fuels.Select(
                f => f.Name.Length + ":" + f.Name + "="
                    + (f.Ratio / sum).ToString("F6", CultureInfo.InvariantCulture)).ToArray());
            ++mixtures;
            Mixture existing;
            // The first occurrence's absolute ratios are kept; later ones only raise Count.
            if (uniqueMixtures.TryGetValue(key, out existing)) {
                ++existing.Count;
                return;
            }
            uniqueMixtures.Add(key, new Mixture { Fuels = fuels, Count = 1 });
        }

        /// <summary>
        /// Resolves each fuel's liters and density first, because the totals below depend on them.
        /// </summary>
        private void ReportMixture(FuelRatio[] fuels, int count)
        {
            Log("  Stored fuel unit ratio: " + string.Join(" : ",
                fuels.Select(f => f.Name + "=" + RatioText(f.Ratio)).ToArray()));
            foreach (FuelRatio f in fuels) {
                bool estimated;
                f.Liters = LitersPerUnit(f.Name, out estimated);
                // Density comes from the resource library; a missing, negative or infinite value
                // marks it unknown and leaves Density at 0.
                PartResourceDefinition r = PartResourceLibrary.Instance
                    .GetDefinition(f.Name);
                f.Known = r != null && r.density >= 0.0f
                    && !double.IsInfinity(r.density);
                if (f.Known) f.Density = r.density;
                if (!f.Known) Warn("Unknown density for " + f.Name);
                Log("  " + f.Name + ": " + ValueText(f.Liters) + " L/unit"
                    + (estimated ? " (fallback)" : "")
                    + "; density=" + (f.Known ? ValueText(f.Density) + " t/unit" : "unknown"));
            }
            var totalUnits = fuels.Sum(f => f.Ratio);
            double totalVolume = fuels.Sum(f => f.Ratio * f.Liters);
            // Unknown densities contribute 0 here, which is why massKnown also requires every fuel
            // to be Known.
            double totalMass = fuels.Sum(f => f.Ratio * f.Density);

            // On this failure the mixture gets no TankMixture, although its header line was
            // already logged.
            if (!(totalVolume > 0.0) || double.IsInfinity(totalVolume)
                || double.IsInfinity(totalUnits)) {
                Warn("Invalid mixture volume"); return;
            }
            bool massKnown = fuels.All(f => f.Known) && totalMass > 0.0
                && !double.IsInfinity(totalMass);
            // Results follow summary order, so Ratios uses the same order as the log.
            results.Add(new TankMixture(
                fuels.Select(f => new TankResource(
                    f.Name, f.Ratio, f.Liters, f.Density, f.Known,
                    totalUnits, totalVolume,
                    massKnown ? totalMass : double.NaN)).ToArray(),
                count));
            // The logged percentages use the same formulas as TankResource, scaled by 100.
            foreach (FuelRatio f in fuels)
                Log("  Tank " + f.Name
                    + ": unit%=" + RatioText(100.0 * f.Ratio / totalUnits)
                    + "; volume%=" + RatioText(100.0 * f.Ratio * f.Liters / totalVolume)
                    + "; mass%=" + (massKnown
                        ? RatioText(100.0 * f.Ratio * f.Density / totalMass) : "n/a")
                    + "; units/1000L=" + RatioText(1000.0 * f.Ratio / totalVolume));
        }
    }
}
