/*
 * Registers a Salvaging skill through Jotunn's SkillManager and offers helpers that read its
 * factor, raise it by a configured amount, and overwrite its level directly. Register must run
 * first because it fills Type and sets Registered. Every other member returns a neutral result (0,
 * nothing or false) while Registered is false, so a failed registration leaves salvaging working
 * without the skill. A Harmony postfix on Terminal.InitTerminal adds a console command that shows
 * or sets the local player's level through these helpers.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace MiviVan
{
    // A Salvaging skill: better at it means more comes back and the faster you work.
    internal static class SalvagingSkill
    {
        /// <summary>
        /// Built from the plugin GUID and passed to SkillManager as the skill's identifier.
        /// </summary>
        public const string Identifier = Plugin.PluginGuid + ".Salvaging";
        /// <summary>
        /// Skill type handed back by AddSkill; it only has meaning once Registered is true.
        /// </summary>
        public static Skills.SkillType Type;
        /// <summary>
        /// Set only after AddSkill returns without throwing; Factor, Gain, SetLevel and the console
        /// command all check it before using Type.
        /// </summary>
        public static bool Registered;

        public static void Register()
        {
            try
            {
                var config = new SkillConfig
                {
                    Identifier = Identifier,
                    Name = "Salvaging",
                    Description = "Taking things apart. The better you are, the more comes back " +
                                  "and the faster you work.",
                    IncreaseStep = 1f,
                    Icon = LoadIcon(),
                };
                Type = SkillManager.Instance.AddSkill(config);
                Registered = true;
                Plugin.Log.LogInfo("Salvaging skill registered.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not register the Salvaging skill. Salvaging will work, " +
                                    "but without the skill: " + e);
            }
        }

        /// <summary>
        /// Finds an embedded resource whose name ends in salvaging_icon.png, ignoring case, decodes
        /// it and wraps it in a sprite over the whole texture with a centred pivot. Returns null if
        /// the resource or the decoder is missing, decoding fails, or anything throws, and Register
        /// passes that null on as the icon.
        /// </summary>
        private static Sprite LoadIcon()
        {
            try
            {
                Assembly asm = typeof(SalvagingSkill).Assembly;
                string res = asm.GetManifestResourceNames()
                    .FirstOrDefault(n => n.EndsWith("salvaging_icon.png", StringComparison.OrdinalIgnoreCase));
                if (res == null) return null;
                using (Stream s = asm.GetManifestResourceStream(res))
                using (var ms = new MemoryStream())
                {
                    s.CopyTo(ms);
                    // The 2x2 size is only a starting point; LoadImage resizes the texture to the
                    // decoded image.
                    var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    // ImageConversion's home moved between Unity versions; find it by name.
                    System.Type conv = System.Type.GetType(
                        "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                    MethodInfo load = conv?.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
                    // LoadImage returns false when the bytes are not a decodable image, and that
                    // is treated like a missing icon.
                    if (load == null || !(bool)load.Invoke(null, new object[] { tex, ms.ToArray() })) return null;
                    return Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not load the Salvaging skill icon, using the default: " + e.Message);
                return null;
            }
        }

        // 0 at no skill, 1 at maxed. Everything else derives from this.
        public static float Factor(Player p)
        {
            if (!Registered || p == null) return 0f;
            return p.GetSkillFactor(Type);
        }

        public static void Gain(Player p)
        {
            if (!Registered || p == null) return;
            // A zero or negative setting turns gaining off instead of lowering the skill.
            float xp = SalvageConfig.SalvagingXp.Value;
            if (xp > 0f) p.RaiseSkill(Type, xp);
        }

        // Sets the raw skill level (0-100), for testing a tier without grinding it by hand.
        // Writes the skill's fields directly through reflection.
        public static bool SetLevel(Player p, float level)
        {
            if (!Registered || p == null) return false;
            try
            {
                // Looks up the player's skill object for Type through reflection; null means the
                // player has no entry for it.
                object skill = Traverse.Create(p.GetSkills())
                    .Method("GetSkill", new[] { typeof(Skills.SkillType) }, new object[] { Type }).GetValue();
                if (skill == null) return false;
                Traverse.Create(skill).Field("m_level").SetValue(level);
                // Zeroing the accumulator drops any partial progress, so the new level starts with
                // none.
                Traverse.Create(skill).Field("m_accumulator").SetValue(0f);
                return true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not set the Salvaging skill level: " + e.Message);
                return false;
            }
        }
    }

    // "salvageskill 75" sets your Salvaging level; bare "salvageskill" shows it.
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class SalvageSkillCommandPatch
    {
        private static void Postfix()
        {
            new Terminal.ConsoleCommand(
                "salvageskill",
                "[0-100]: show or set your Salvaging skill level (for testing)",
                delegate(Terminal.ConsoleEventArgs args) { Run(args); },
                optionsFetcher: null);
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            Terminal term = args.Context;
            Player player = Player.m_localPlayer;
            if (term == null) return;
            if (player == null) { term.AddString("salvageskill: load into a world first."); return; }
            if (!SalvagingSkill.Registered) { term.AddString("salvageskill: the Salvaging skill is not registered (see the log)."); return; }

            // args.Length counts the command word itself, so a value below 2 means no level was
            // given and the current level is printed.
            if (args.Length < 2)
            {
                term.AddString("Salvaging skill level: " + player.GetSkillLevel(SalvagingSkill.Type).ToString("0.0"));
                return;
            }
            // A missing or non-numeric argument becomes 0, and values are clamped, so
            // 'salvageskill 150' sets 100 and 'salvageskill -5' sets 0.
            float level = Mathf.Clamp(args.TryParameterInt(1, 0), 0, 100);
            if (SalvagingSkill.SetLevel(player, level))
                term.AddString("Salvaging skill set to " + level.ToString("0") +
                               ". Open the skills page once to see it.");
            else
                term.AddString("salvageskill: could not set it. Try the game's own 'raiseskill' command instead.");
        }
    }
}
