// Stand-in for Jotunn: the network-compatibility attribute and the skill manager, which gives each new
// skill a SkillType of its own and hands its definition to the game's Skills.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced,
        VersionCheckOnly,
        EveryoneMustHaveMod,
        ClientMustHaveMod,
        ServerMustHaveMod
    }

    public enum VersionStrictness
    {
        None,
        Major,
        Minor,
        Patch
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }
    }
}

namespace Jotunn.Configs
{
    public class SkillConfig
    {
        public string Identifier;
        public string Name;
        public string Description;
        public float IncreaseStep = 1f;
        public Sprite Icon;

        // A stable number from the identifier (FNV-1a), so the skill keeps its type between sessions.
        public Skills.SkillType UID
        {
            get
            {
                // Jotunn itself derives this number from the game's stable string hash of the
                // identifier rather than from this hash, so a skill's SkillType here differs from
                // the one Jotunn gives it.
                uint hash = 2166136261;
                foreach (char c in Identifier) hash = (hash ^ c) * 16777619;
                return (Skills.SkillType)(int)(hash & 0x7fffffff);
            }
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Configs;

    public class SkillManager
    {
        public static SkillManager Instance { get; } = new SkillManager();

        internal readonly Dictionary<Skills.SkillType, Skills.SkillDef> Skills = new Dictionary<Skills.SkillType, Skills.SkillDef>();

        public Skills.SkillType AddSkill(SkillConfig skillConfig)
        {
            Skills.SkillType type = skillConfig.UID;
            Skills[type] = new Skills.SkillDef
            {
                m_skill = type,
                m_increseStep = skillConfig.IncreaseStep,
                m_description = skillConfig.Description,
                m_icon = skillConfig.Icon,
            };
            return type;
        }
    }
}
