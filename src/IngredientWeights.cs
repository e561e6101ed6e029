using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace MiviVan
{
    // How much of each ingredient can come back, 0 (never) to 1 (most recoverable).
    //
    //   1.00  Metal bars, and trophies (matched by the Trophy* prefix).
    //   0.85  Rare refined materials and gems (Gemstone* matched by prefix).
    //   0.80  Crafted gear used as an ingredient.
    //   0.70  Rare drops and trophy parts.
    //   0.50  Fasteners, hides and threads.
    //   0.30  Anything not listed.
    //   Molds and upgrade tokens are never returned and are skipped.
    //
    // Fine tuning: a text file next to the mod's config,
    // BepInEx/config/DallaNo.MiviVan.weights.txt, is written the first
    // time it is needed, one line per ingredient: PrefabName = weight, or "always" to
    // return it in full. Edit that instead of the code.
    internal static class IngredientWeights
    {
        /// <summary>
        /// Used for any prefab matched by no exact list and no prefix rule, and written into the
        /// template header.
        /// </summary>
        private const float DefaultWeight = 0.30f;
        private const string DefaultTier = "Common materials (default)";
        private const string AlwaysLabel = "Irreplaceable, cannot be crafted (always returned)";

        private struct Tier
        {
            public string Label;
            public float Weight;
            public string[] Names;

            public Tier(string label, float weight, params string[] names)
            {
                Label = label;
                Weight = weight;
                Names = names;
            }
        }

        // Highest weight first. A name in more than one list gets the later list's weight.
        private static readonly Tier[] Tiers =
        {
            new Tier("Metal bars", 1.0f, "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "FlametalNew", "Gold"),
            new Tier("Rare refined materials and gems", 0.85f, "Eitr", "Crystal", "SurtlingCore", "MoltenCore", "ProustitePowder", "Ruby", "AmberPearl", "CrownJewel"),
            new Tier("Crafted gear used as an ingredient", 0.80f, "AtgeirGold", "AxeBerzerkr", "AxeGold", "BattleaxeGold", "BowAshlands", "BowGold", "CrossbowGold", "CrossbowRipper", "FistGold", "KnifeGold", "MaceEldner", "MaceGold", "SledgeGold", "SpearGold", "SpearSplitner", "SwordGold", "SwordNiedhogg", "THSwordGold", "THSwordSlayer"),
            new Tier("Rare drops and trophies", 0.70f, "OrbThunderBlood", "OrbFrostFire", "WolfFang", "WolfClaw", "BonemawSerpentTooth", "SerpentScale", "Carapace", "Chitin", "Mandible", "MorgenHeart", "YmirRemains", "FreezeGland", "Bilebag", "GiantBloodSack", "Wisp", "FaderEmber", "CelestialFeather", "DyrnwynHiltFragment", "DyrnwynBladeFragment", "DyrnwynTipFragment", "BjornPaw", "UndeadBjornRibcage", "AskBladder", "MoleClaws", "HardAntler", "Voidplasm", "Ectoplasm", "BlobVial", "AncientSeed", "WrithanRoots", "Ooze", "OozeMork", "Guck", "BarkaBranch", "ScytheHandle", "Needle", "Hook"),
            new Tier("Fasteners, hides and threads", 0.50f, "Chain", "SulfurStone", "TrollHide", "LoxPelt", "BjornHide", "ScaleHide", "AskHide", "MooseHide", "SealHide", "WolfPelt", "WolfHairBundle", "ElakingHairBundle", "LinenThread", "NornThread", "MooseSinew", "MorgenSinew"),
        };

        // Ingredients always returned in full. Empty by default; the weights file can add
        // them with "always".
        private static readonly string[] AlwaysNames = new string[0];

        // Prefix rules, matched after the exact lists: StartsWith against the prefab
        // name. Each row holds the prefix, its weight and its tier label.
        private static readonly string[][] PrefixRules =
        {
            new string[] { "Trophy", "1.00", "Trophies (single item, chance to keep scales with skill)" },
            new string[] { "Gemstone", "0.85", "Rare refined materials and gems" },
        };

        /// <summary>
        /// Filled once by EnsureLoaded; _defaults and _labels come from the built-in tiers,
        /// _overrides and _always from the weights file.
        /// </summary>
        private static Dictionary<string, float> _defaults;
        private static Dictionary<string, string> _labels;
        private static Dictionary<string, float> _overrides;
        private static HashSet<string> _always;
        private static bool _loaded;

        // True for ingredients that are always returned in full.
        public static bool IsAlways(string prefab)
        {
            EnsureLoaded();
            return _always.Contains(prefab);
        }

        public static float Get(string prefab)
        {
            EnsureLoaded();
            float v;
            // A file override beats every built-in rule, including the prefix rules.
            if (_overrides.TryGetValue(prefab, out v)) return v;
            return DefaultFor(prefab);
        }

        public static string TierOf(string prefab)
        {
            EnsureLoaded();
            string label;
            if (_labels.TryGetValue(prefab, out label)) return label;
            // Prefix rules run only after the exact labels, so a listed name keeps its own tier
            // even if it starts with a prefix.
            foreach (string[] rule in PrefixRules)
                if (prefab.StartsWith(rule[0], StringComparison.Ordinal)) return rule[2];
            return DefaultTier;
        }

        private static float DefaultFor(string prefab)
        {
            // Always-returned items read back as fully recoverable.
            if (_always.Contains(prefab)) return 1.0f;
            float v;
            if (_defaults.TryGetValue(prefab, out v)) return v;
            foreach (string[] rule in PrefixRules)
                if (prefab.StartsWith(rule[0], StringComparison.Ordinal))
                    return float.Parse(rule[1], CultureInfo.InvariantCulture);
            return DefaultWeight;
        }

        private static string FilePath
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, Plugin.PluginGuid + ".weights.txt"); }
        }

        private static void EnsureLoaded()
        {
            if (_loaded) return;
            // Set before loading, so a failed file read is not retried; the built-in defaults stay
            // in use for the session.
            _loaded = true;

            _defaults = new Dictionary<string, float>(StringComparer.Ordinal);
            _labels = new Dictionary<string, string>(StringComparer.Ordinal);
            _overrides = new Dictionary<string, float>(StringComparer.Ordinal);
            _always = new HashSet<string>(AlwaysNames, StringComparer.Ordinal);

            foreach (string prefab in AlwaysNames) _labels[prefab] = AlwaysLabel;

            foreach (Tier tier in Tiers)
                foreach (string prefab in tier.Names)
                {
                    // A later tier overwrites an earlier one, which is why a name in two lists
                    // gets the later list's weight.
                    _defaults[prefab] = tier.Weight;
                    _labels[prefab] = tier.Label;
                }

            try
            {
                // The template is written only when no file exists, so player edits are never
                // overwritten.
                if (File.Exists(FilePath)) ReadOverrides();
                else WriteTemplate();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Ingredient weights file problem, using built-in defaults: " + e.Message);
            }
        }

        private static void ReadOverrides()
        {
            foreach (string raw in File.ReadAllLines(FilePath))
            {
                string line = raw;
                int hash = line.IndexOf('#');
                // Everything after a # is a comment, including inline comments after a value.
                if (hash >= 0) line = line.Substring(0, hash);
                int eq = line.IndexOf('=');
                // Also drops lines that start with '=', since they have no name.
                if (eq <= 0) continue;
                string name = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (name.Length == 0) continue;
                // "always" returns the ingredient in full.
                if (string.Equals(value, "always", StringComparison.OrdinalIgnoreCase))
                {
                    // An "always" line wins over a numeric line for the same name only if it comes
                    // later; a later number removes it again.
                    _always.Add(name);
                    continue;
                }
                float v;
                if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                {
                    _always.Remove(name);
                    // Out-of-range values are clamped: -0.5 becomes 0 and 1.4 becomes 1.
                    // Unparseable values are ignored without a message.
                    _overrides[name] = v < 0f ? 0f : (v > 1f ? 1f : v);
                }
            }
            Plugin.Log.LogInfo("Loaded " + _overrides.Count + " ingredient weight(s) from " + FilePath);
        }

        // Every ingredient that a salvageable recipe uses for real (not a mold, not an
        // upgrade token, not flagged non-recoverable), written out with its default
        // weight under its tier label.
        private static void WriteTemplate()
        {
            // Before the object database exists nothing is written, and because _loaded is already
            // set the template is not retried this session.
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null) return;

            var prefabs = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (Recipe r in ObjectDB.instance.m_recipes)
            {
                if (r == null) continue;
                string reason;
                if (!SalvageEngine.IsSalvageable(r, out reason)) continue;
                if (r.m_resources == null) continue;
                foreach (Piece.Requirement req in r.m_resources)
                {
                    if (req == null || req.m_resItem == null) continue;
                    if (!req.m_recover) continue;
                    string prefab = req.m_resItem.gameObject.name;
                    if (SalvageEngine.IsNeverReturned(prefab)) continue;
                    // Used as a sorted set: the value is unused and duplicates across recipes
                    // collapse to one line.
                    prefabs[prefab] = null;
                }
            }

            var sb = new StringBuilder();
            sb.AppendLine("# FenraNor: ingredient weights.");
            sb.AppendLine("# One line per ingredient: PrefabName = weight, where weight is 0 to 1.");
            sb.AppendLine("# Higher means it comes back more readily when you salvage. Delete this file to regenerate defaults.");
            sb.AppendLine("# Anything not listed uses the built-in default (" + DefaultWeight.ToString("0.00", CultureInfo.InvariantCulture) + ").");
            sb.AppendLine();

            var labeled = new List<KeyValuePair<string, string>>();
            foreach (var kv in prefabs) labeled.Add(new KeyValuePair<string, string>(kv.Key, TierOf(kv.Key)));
            // Highest weight first, then by name.
            labeled.Sort((a, b) =>
            {
                // b before a puts the higher weight first, e.g. 1.00 bars above 0.30 commons.
                int byWeight = DefaultFor(b.Key).CompareTo(DefaultFor(a.Key));
                return byWeight != 0 ? byWeight : string.CompareOrdinal(a.Key, b.Key);
            });

            string lastTier = null;
            foreach (var entry in labeled)
            {
                // Tiers are printed as headers in the sorted order; two tiers with equal weight
                // can interleave and repeat a header.
                if (entry.Value != lastTier)
                {
                    sb.AppendLine();
                    sb.AppendLine("# " + entry.Value);
                    lastTier = entry.Value;
                }
                string line = _always.Contains(entry.Key)
                    ? "always"
                    : DefaultFor(entry.Key).ToString("0.00", CultureInfo.InvariantCulture);
                sb.AppendLine(entry.Key + " = " + line);
            }

            // UTF-8 without a byte-order mark, so the first line starts with # and is read back as
            // a comment.
            File.WriteAllText(FilePath, sb.ToString(), new UTF8Encoding(false));
            Plugin.Log.LogInfo("Wrote ingredient weights template (" + labeled.Count + " ingredients) to " + FilePath);
        }
    }
}
