/*
 * Picks one flavour line for a salvaged item, keyed on its prefab name. For checks, in order, the
 * user's override file, the built-in per-item table, a pool chosen by name prefix and finally a
 * pool chosen by item type. A hash of the name then decides whether a non-staff item gets an
 * ingredient-themed line instead of its pool line, and which line is shown. The same name
 * therefore always maps to the same saying for the same tables and file. The override file is read
 * lazily on the first call and cached in _custom, so edits made afterwards are not seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace MiviVan
{
    // Flavour text shown on the salvage toast.
    //
    // The general pools below mean there is always something to read.
    //
    // Pick your own sayings per item by naming the item in a file at
    //     BepInEx/config/DallaNo.MiviVan.sayings.txt
    // one per line, with a = in it. Lines starting with # are notes. e.g.
    //     SwordFlint = You have done worse with a stick.
    //     HelmetDrake = The crest was never yours to keep.
    // The name is the item's prefab name.
    internal static class Sayings
    {
        // Yours to edit: generic lines by what the item is, and lines that only fit one thing.
        private static readonly string[] Weapon =
        {
            "What the forge joined, the hammer now parts.",
            "Every blow it struck is forgiven. Back to the bars it goes.",
            "Its edge dulls to ore and timber once more.",
            "A warrior's last service: to be many things again.",
            "Unmade, it asks nothing more of the smith.",
            "Sharp no longer, but never wasted.",
        };

        /// <summary>
        /// Used for names starting with either "THSword" or "Sword".
        /// </summary>
        private static readonly string[] Sword =
        {
            "The blade has sung its last. Let it be quiet.",
            "Hilt from blade, blade from legend. All of it comes apart.",
            "A sword is only a promise made of steel. The promise is kept.",
            "It will not be drawn again. It will be melted down, and drawn out new.",
        };

        /// <summary>
        /// Used for names starting with "Battleaxe" as well as "Axe".
        /// </summary>
        private static readonly string[] Axe =
        {
            "Head from haft, as the first axe was parted from its tree.",
            "It took down forests. Now it is taken down.",
            "The edge lifts away from the handle with no complaint.",
            "Timber's old enemy, finally at rest.",
        };

        /// <summary>
        /// Chosen by the "Sledge" name prefix, not by item type.
        /// </summary>
        private static readonly string[] Hammer =
        {
            "The head that broke so much is itself broken down.",
            "Heavy to swing, lighter to dismantle.",
            "All that weight returns to the bench.",
        };

        /// <summary>
        /// Shared by the "Spear" and "Atgeir" name prefixes.
        /// </summary>
        private static readonly string[] Spear =
        {
            "Point from shaft. The throw is over.",
            "It flew far and true. Now it rests in pieces.",
            "A long reach, shortened at last.",
        };

        private static readonly string[] Mace =
        {
            "Many heads have rung against it. None will again.",
            "The flanges come off and the haft goes quiet.",
            "A blunt end for a blunt tool.",
        };

        private static readonly string[] Knife =
        {
            "A small blade, a small farewell.",
            "It cut what needed cutting. Now it is cut apart.",
            "The edge folds back into the metal.",
        };

        private static readonly string[] Fist =
        {
            "The claws that struck come loose, one by one.",
            "Bare hands again. The rest comes apart in your lap.",
            "Its fury goes out of the grip and back into the material.",
        };

        private static readonly string[] Pick =
        {
            "It broke the earth. Now the earth keeps nothing of it.",
            "The head slips off. The mountain breathes easy.",
            "Ore gave it its edge. Ore gets some of it back.",
        };

        private static readonly string[] Staff =
        {
            "The magic drains out and leaves only wood and stone.",
            "A spell unspoken, a staff unbound.",
            "Whatever it held in its crown slips quietly away.",
        };

        /// <summary>
        /// Reached both by the "Crossbow" prefix and by the Bow item type.
        /// </summary>
        private static readonly string[] Bow =
        {
            "The string goes slack and the wood remembers the tree.",
            "No arrow will leave it now. Take it apart.",
            "Bent for the hunt, straightened for the bench.",
        };

        /// <summary>
        /// Reached only through the Shield item type, as no name prefix maps here.
        /// </summary>
        private static readonly string[] Shield =
        {
            "No blow lands on it now. Loosen the planks.",
            "It held the line. Let it rest in pieces.",
            "The boss goes cold and the rim comes off.",
        };

        /// <summary>
        /// Reached only through the Chest and Legs item types.
        /// </summary>
        private static readonly string[] Armor =
        {
            "Shed the weight of war and take back what it was made of.",
            "It guarded you well. Let it rest in pieces.",
            "Stitch by stitch and rivet by rivet, undone.",
            "Armor laid down is only metal and cloth again.",
        };

        private static readonly string[] Helmet =
        {
            "A head leaves it empty and it is only a shell.",
            "It kept thoughts safe. Now the thoughts are free of it.",
            "The brim, the plate, the strap: all of it lets go.",
        };

        /// <summary>
        /// Reached by the "Cape" prefix and by the Shoulder item type.
        /// </summary>
        private static readonly string[] Cape =
        {
            "A cloak laid down is only thread again.",
            "It kept the cold off, and the cold does not mind.",
            "Fold it, unpick it, and let the fibres go back to work.",
        };

        /// <summary>
        /// Tool-type items get these unless a prefix such as "Pickaxe" matched first.
        /// </summary>
        private static readonly string[] Tool =
        {
            "A tool laid down is only wood and metal.",
            "Its work is done. The parts have more to give.",
            "Once it built, now it unbuilds.",
        };

        private static readonly string[] Torch =
        {
            "The flame is out. The wood remains.",
            "Cold ash, loose pitch, a stick.",
        };

        private static readonly string[] Utility =
        {
            "Taken apart, it is only what it was made of.",
            "Everything that was bound together comes loose.",
        };

        // Ingredient family lines, matched against the item's name.
        private static readonly string[][] ThemeLines =
        {
            new[] { "Wood", "Timber goes back to being timber.", "Plain wood, plainly parted.", "The grain remembers the forest." },
            new[] { "Flint", "Flint sparked once. It can spark again somewhere else.", "Knapped by hand, unknapped by hand." },
            new[] { "Bone", "Bone to bone. What was cut returns to the pile.", "The dead lend their bones a second time." },
            new[] { "Chitin", "Chitin lets go of the wood without a fight.", "Shell and shaft, cleanly parted." },
            new[] { "Bronze", "Bronze remembers the crucible and goes back to it gladly.", "Copper and tin, parted for now, joined again later." },
            new[] { "Iron", "Iron has been through the fire before. It will go again.", "Bog iron, hammer-hard. Soft in the end." },
            new[] { "Silver", "Silver gleams even in pieces.", "The moonlit metal comes away clean." },
            new[] { "BlackMetal", "Black metal is stubborn. It lets go anyway.", "Dark metal, darker work. All of it comes apart." },
            new[] { "Flametal", "Flametal cools and keeps what it kept.", "Embers settle and the glow goes out of it." },
            new[] { "Carapace", "Carapace plates part along the old seams.", "The hive's armor is only plates once more." },
            new[] { "Troll", "Troll hide is tough to wear and tougher to cut. It yields.", "Troll leather, stitched by someone who was not asked." },
            new[] { "Wolf", "Wolf pelt, wolf fang, wolf ghosts. Let them go.", "The pack scatters again." },
            new[] { "Fenring", "Fenring fur sheds the last of the moon.", "A werewolf's coat, hung up for good." },
            new[] { "Lox", "Lox hide carries the plains in its weave.", "Heavy as a lox, and just as hard to move." },
            new[] { "Leather", "Leather unlaces back to hide.", "Hide, thread, and a bit of sweat." },
            new[] { "Root", "Roots uncoil from the frame.", "Living wood, no longer living. Let go of it." },
            new[] { "Padded", "Quilting comes undone one stitch at a time.", "Padding, plate, and patience." },
            new[] { "Linen", "Linen unravels the way it was woven.", "Thread by thread, back to flax." },
            new[] { "Rags", "Rags to rags, and not a stitch lost.", "Barely held together, now not at all." },
            new[] { "Mage", "The enchantment fades from the cloth.", "Spell-threads loosen and let go." },
        };

        // Whole items that deserve their own line, or their own little theme.
        private static readonly Dictionary<string, string> Specific =
            new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "SwordMistwalker", "The mist lets go of a blade that never wanted to be held." },
            { "SwordDyrnwyn", "The flame sleeps, and the steel goes quiet." },
            { "THSwordKrom", "Krom's weight is lifted, one hard piece at a time." },
            { "SwordNiedhogg", "Even the root-gnawer's fang comes apart at the bench." },
            { "THSwordSlayer", "Slayer stays its hand. Only the pieces fall." },
            { "AxeJotunBane", "The giants' bane is unmade, and the giants do not thank you." },
            { "SledgeDemolisher", "It broke walls. Now it breaks into parts." },
            { "SledgeStagbreaker", "The stag is long gone. Antler and iron come back." },
            { "KnifeButcher", "It has cut enough. Time to be cut apart." },
            { "KnifeSkollAndHati", "The two wolves part ways at last." },
            { "FistBjornClaw", "The bear's claws come off, one by one." },
            { "FistFenrirClaw", "Fenrir's claws are only claws again." },
            { "BowSpineSnap", "The spine snaps for the last time." },
            { "BowHuntsman", "The hunt is over. The bow rests in parts." },
            { "BowDraugrFang", "Old fang, old string. Let it go." },
            { "BowFineWood", "Fine wood, finely taken apart." },
            { "SpearWolfFang", "The fang loosens from the shaft." },
            { "SpearElderbark", "Elderbark, unbound from its point." },
            { "SpearChitin", "Chitin splits from wood easily enough." },
            { "ShieldSerpentscale", "The serpent's scales fall away from the rim." },
            { "Lantern", "The light goes out. The glass and iron stay." },
            { "Hoe", "Soil forgets the hoe quickly. Take it apart." },
            { "Cultivator", "No more furrows. Only metal and wood." },
            { "Demister", "The wisplight fades and the frame comes apart." },
            { "Scythe", "Harvest is over. The blade comes off the handle." },
            { "GrapplingHook", "It held a climber's weight. Now it holds nothing." },
            { "Tankard", "Empty, as all good tankards end up." },
            { "TankardOdin", "Odin's cup, drained. The pieces are only metal." },
            { "TankardAnniversary", "A toast to the years. Now a toast to the pieces." },
            { "CapeOdin", "Even a god's mantle is only thread and stitch." },
            { "HelmetOdin", "A god's helm sets down its pride." },
            { "HelmetFishingHat", "The fish win after all." },
            { "HelmetPointyHat", "A pointed hat unpoints." },
            { "HelmetCelebration", "The party is over. The scraps return." },
            { "HelmetMidsummerCrown", "Midsummer ends. The petals and thread go home." },
            { "StaffFireball", "The fire gutters out of the staff." },
            { "StaffIceShards", "Frost cracks and falls away." },
            { "StaffLightning", "The last spark crawls out of it." },
            { "StaffSkeleton", "The dead are released from service." },
            { "StaffGreenRoots", "Roots let go of the wood." },
            { "StaffShield", "The ward fades and the wood goes plain." },
            { "StaffClusterbomb", "Nothing left to scatter. Only the staff." },
        };

        /// <summary>
        /// Name prefixes tested in this order with case-sensitive StartsWith; the first match whose
        /// case exists in PoolForName wins. For example "PickaxeIron" gets the Pick lines and
        /// "AxeBronze" the Axe lines, while "axebronze" matches nothing.
        /// </summary>
        private static readonly string[] KindOrder =
        {
            "Staff", "Cape", "Helmet", "Knife", "Fist", "Pickaxe", "Battleaxe",
            "Axe", "Sledge", "Spear", "Atgeir", "Mace", "THSword", "Sword", "Crossbow",
        };

        /// <summary>
        /// Null until the first For call; afterwards it holds the override pairs, and it stays
        /// empty if the file is absent or reading it throws.
        /// </summary>
        private static Dictionary<string, string> _custom;

        private static string FilePath
        {
            // Sits in BepInEx's config folder, named after the plugin GUID followed by
            // .sayings.txt.
            get { return Path.Combine(Paths.ConfigPath, Plugin.PluginGuid + ".sayings.txt"); }
        }

        private static void LoadCustom()
        {
            _custom = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                if (!File.Exists(FilePath)) return;
                foreach (string raw in File.ReadAllLines(FilePath))
                {
                    // Leading whitespace is ignored before the # test, so indented notes are
                    // skipped too.
                    if (raw.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                    int split = raw.IndexOf('=');
                    // A split of 0 or less skips lines with no = and lines starting with =, which
                    // would have an empty name.
                    if (split <= 0) continue;
                    string name = raw.Substring(0, split).Trim();
                    // Only the first = splits the line, so a saying may itself contain =; "Hoe =
                    // a=b" stores "a=b" for Hoe.
                    string text = raw.Substring(split + 1).Trim();
                    // A later line for the same name overwrites an earlier one, and names match
                    // case-sensitively.
                    if (name.Length > 0 && text.Length > 0) _custom[name] = text;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not read the sayings file: " + e.Message);
            }
        }

        /// <summary>
        /// Returns null when no prefix matches, which sends For on to the item-type fallback.
        /// </summary>
        private static string[] PoolForName(string prefab)
        {
            foreach (string kind in KindOrder)
            {
                if (!prefab.StartsWith(kind, StringComparison.Ordinal)) continue;
                switch (kind)
                {
                    case "Staff": return Staff;
                    case "Cape": return Cape;
                    case "Helmet": return Helmet;
                    case "Knife": return Knife;
                    case "Fist": return Fist;
                    case "Pickaxe": return Pick;
                    case "Battleaxe":
                    case "Axe": return Axe;
                    case "Sledge": return Hammer;
                    case "Spear":
                    case "Atgeir": return Spear;
                    case "Mace": return Mace;
                    case "THSword":
                    case "Sword": return Sword;
                    case "Crossbow": return Bow;
                }
            }
            return null;
        }

        /// <summary>
        /// Scans ThemeLines in order with a case-insensitive substring test on each row's first
        /// element and returns the rest of the first matching row, or null. Row order settles
        /// overlaps: "HelmetTrollLeather" contains both "Troll" and "Leather" and gets the Troll
        /// lines.
        /// </summary>
        private static string[] ThemeFor(string prefab)
        {
            foreach (string[] theme in ThemeLines)
            {
                if (prefab.IndexOf(theme[0], StringComparison.OrdinalIgnoreCase) < 0) continue;
                // The first element is the match key, not a saying, so it is left out of the copy.
                var lines = new string[theme.Length - 1];
                Array.Copy(theme, 1, lines, 0, lines.Length);
                return lines;
            }
            return null;
        }

        /// <summary>
        /// The item and its m_shared must be non-null; nothing here guards them.
        /// </summary>
        public static string For(ItemDrop.ItemData item)
        {
            if (_custom == null) LoadCustom();
            // Falls back to the shared display name when there is no drop prefab, so override keys
            // only match prefab names when a drop prefab exists.
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
            string line;
            // An override in the user's file wins over a built-in per-item line for the same name.
            if (_custom.TryGetValue(prefab, out line)) return line;
            if (Specific.TryGetValue(prefab, out line)) return line;

            string[] pool = PoolForName(prefab);
            // Item type is only used when the name had no known prefix.
            if (pool == null)
            {
                switch (item.m_shared.m_itemType)
                {
                    case ItemDrop.ItemData.ItemType.Bow: pool = Bow; break;
                    case ItemDrop.ItemData.ItemType.Shield: pool = Shield; break;
                    case ItemDrop.ItemData.ItemType.Helmet: pool = Helmet; break;
                    case ItemDrop.ItemData.ItemType.Chest:
                    case ItemDrop.ItemData.ItemType.Legs: pool = Armor; break;
                    case ItemDrop.ItemData.ItemType.Shoulder: pool = Cape; break;
                    case ItemDrop.ItemData.ItemType.Tool: pool = Tool; break;
                    case ItemDrop.ItemData.ItemType.Torch: pool = Torch; break;
                    case ItemDrop.ItemData.ItemType.Utility: pool = Utility; break;
                    // Everything else, including weapons whose names match no prefix, gets the
                    // general Weapon lines.
                    default: pool = Weapon; break;
                }
            }

            // A fixed rolling hash that starts at 17 and multiplies by 31 before adding each char,
            // wrapping on overflow. For example "Ab" gives (17*31+65)*31+98 = 18450.
            int hash = 17;
            foreach (char c in prefab) hash = unchecked(hash * 31 + c);
            // Clearing the sign bit keeps the later shifts and modulo results non-negative after
            // the hash has wrapped.
            hash &= int.MaxValue;
            // Staves always keep their own lines.
            if (!ReferenceEquals(pool, Staff) && (hash & 1) == 0)
            {
                string[] theme = ThemeFor(prefab);
                // Names with an even hash but no matching theme fall through to the pool line
                // below.
                if (theme != null) return theme[(hash >> 1) % theme.Length];
            }
            // The same shifted hash indexes the pool; every pool has at least one line, so the
            // modulo never divides by zero.
            return pool[(hash >> 1) % pool.Length];
        }
    }
}
