/*
 * Plain data holders for an imported build: a build holds class details and skill sets, each set
 * holds labelled groups, and each group's gems carry the ids and name that PobGemGuide.Resolve
 * matches against its catalog.
 */
using System.Collections.Generic;

namespace Elvivia.Leveling
{
    internal sealed class PobBuild
    {
        public string ClassName { get; set; } = "";
        public string AscendancyName { get; set; } = "";
        public int ActiveSkillSetId { get; set; }
        public string ExportCode { get; set; } = "";
        public List<PobSkillSet> SkillSets { get; set; } = new List<PobSkillSet>();
    }

    internal sealed class PobSkillSet
    {
        public int Id { get; set; }
        public string Title { get; set; } = "";
        public List<PobSkillGroup> Groups { get; set; } = new List<PobSkillGroup>();
    }

    internal sealed class PobSkillGroup
    {
        public string Label { get; set; } = "";
        public List<PobGem> Gems { get; set; } = new List<PobGem>();
    }

    internal sealed class PobGem
    {
        /// <summary>
        /// Resolve consults GemId only when Name is blank, and a non-empty VariantId overrides
        /// every other field.
        /// </summary>
        public string GemId { get; set; } = "";
        public string SkillId { get; set; } = "";
        public string VariantId { get; set; } = "";
        public string Name { get; set; } = "";
    }
}
