using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;

namespace Elvivia.Leveling
{
    /// <summary>
    /// Reads a Path of Building build from a pobb.in link (fetched), an export code or the XML itself.
    /// </summary>
    internal static class PobImporter
    {
        /// <summary>
        /// A decoded export code is held to the size of a PoB XML file that PobDialog.ReadFile accepts.
        /// </summary>
        private const int XmlLimit = 6 * 1024 * 1024;
        private static readonly Regex PobbLink = new Regex(@"^https://pobb\.in/([A-Za-z0-9_-]{1,64})/?$", RegexOptions.CultureInvariant);

        /// <summary>
        /// The pobb.in site, unless the ELVIVIA_POBB_URL setting points elsewhere.
        /// </summary>
        internal static Uri Site => new Uri(Environment.GetEnvironmentVariable("ELVIVIA_POBB_URL") ?? "https://pobb.in/");

        internal static async Task<PobBuild> ImportAsync(string text, CancellationToken token)
        {
            string value = (text ?? "").Trim();
            if (value.Length == 0) throw new InvalidDataException("請貼上 pobb.in 連結或 PoB 匯出碼。");
            Match link = PobbLink.Match(value);
            if (link.Success)
            {
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
                using (var response = await http.GetAsync(new Uri(Site, link.Groups[1].Value + "/raw"), token))
                {
                    if (!response.IsSuccessStatusCode) throw new InvalidDataException("pobb.in 無法取得這個連結（HTTP " + (int)response.StatusCode + "）。");
                    value = (await response.Content.ReadAsStringAsync()).Trim();
                }
            }
            token.ThrowIfCancellationRequested();
            return Parse(Decode(value));
        }

        /// <summary>
        /// An export code is URL-safe base64 of zlib-compressed XML.
        /// </summary>
        internal static string Decode(string code)
        {
            byte[] packed;
            try { packed = Convert.FromBase64String(code.Replace('-', '+').Replace('_', '/').PadRight((code.Length + 3) / 4 * 4, '=')); }
            catch (FormatException) { throw new InvalidDataException("PoB 匯出碼格式無效。"); }
            if (packed.Length < 3) throw new InvalidDataException("PoB 匯出碼格式無效。");
            var output = new MemoryStream();
            try
            {
                // The two zlib header bytes come before the deflate stream.
                using (var input = new DeflateStream(new MemoryStream(packed, 2, packed.Length - 2), CompressionMode.Decompress))
                {
                    var buffer = new byte[81920]; int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0 && output.Length <= XmlLimit) output.Write(buffer, 0, read);
                }
                if (output.Length > XmlLimit) throw new InvalidDataException("PoB 資料過大。");
                return new UTF8Encoding(false, true).GetString(output.ToArray());
            }
            catch (Exception ex) when (ex is IOException || ex is DecoderFallbackException || ex is InvalidDataException && output.Length <= XmlLimit)
            { throw new InvalidDataException("PoB 匯出碼無法解壓縮。"); }
        }

        /// <summary>
        /// The class, ascendancy, active skill set and every skill set's enabled gem groups.
        /// </summary>
        internal static PobBuild Parse(string xml)
        {
            XDocument document;
            try { document = XDocument.Load(XmlReader.Create(new StringReader(xml), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null })); }
            catch (XmlException) { throw new InvalidDataException("PoB XML 格式無效。"); }
            var root = document.Root;
            var buildElement = root?.Element("Build");
            var skills = root?.Element("Skills");
            if (root == null || root.Name.LocalName != "PathOfBuilding" || buildElement == null || skills == null) throw new InvalidDataException("不是 PoB 流派資料。");
            string Attribute(XElement element, string name) => (string)element.Attribute(name) ?? "";
            var build = new PobBuild { ClassName = Attribute(buildElement, "className"), AscendancyName = Attribute(buildElement, "ascendClassName") };
            // Older exports keep their skills directly under Skills, as one set.
            var sets = skills.Elements("SkillSet").ToList();
            if (sets.Count == 0) sets.Add(skills);
            for (int i = 0; i < sets.Count; i++)
            {
                int id = int.TryParse(Attribute(sets[i], "id"), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ? parsed : i + 1;
                var set = new PobSkillSet { Id = id, Title = Attribute(sets[i], "title") };
                foreach (var skill in sets[i].Elements("Skill").Where(s => Attribute(s, "enabled") != "false"))
                {
                    var group = new PobSkillGroup { Label = Attribute(skill, "label") };
                    foreach (var gem in skill.Elements("Gem").Where(g => Attribute(g, "enabled") != "false"))
                        group.Gems.Add(new PobGem { GemId = Attribute(gem, "gemId"), SkillId = Attribute(gem, "skillId"), VariantId = Attribute(gem, "variantId"), Name = Attribute(gem, "nameSpec") });
                    if (group.Gems.Count > 0) set.Groups.Add(group);
                }
                build.SkillSets.Add(set);
            }
            build.ActiveSkillSetId = int.TryParse(Attribute(skills, "activeSkillSet"), NumberStyles.None, CultureInfo.InvariantCulture, out var active) && build.SkillSets.Any(s => s.Id == active)
                ? active : build.SkillSets.FirstOrDefault()?.Id ?? 0;
            if (build.SkillSets.Count == 0) throw new InvalidDataException("PoB 流派沒有技能組。");
            return build;
        }
    }

    /// <summary>
    /// Traditional Chinese names of the classes and ascendancies that PoB names in English.
    /// </summary>
    internal static class PobTreeGuide
    {
        private static readonly Dictionary<string, string> Classes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Marauder"] = "野蠻人", ["Duelist"] = "決鬥者", ["Ranger"] = "遊俠", ["Shadow"] = "暗影刺客",
            ["Witch"] = "女巫", ["Templar"] = "聖堂武僧", ["Scion"] = "貴族",
        };
        private static readonly Dictionary<string, string> Ascendancies = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["Juggernaut"] = "勇士", ["Berserker"] = "暴徒", ["Chieftain"] = "酋長", ["Slayer"] = "處刑者", ["Gladiator"] = "衛士", ["Champion"] = "冠軍",
            ["Deadeye"] = "銳眼", ["Raider"] = "俠客", ["Pathfinder"] = "追獵者", ["Assassin"] = "刺客", ["Saboteur"] = "破壞者", ["Trickster"] = "欺詐師",
            ["Necromancer"] = "死靈師", ["Occultist"] = "秘術家", ["Elementalist"] = "元素使", ["Inquisitor"] = "判官", ["Hierophant"] = "聖宗",
            ["Guardian"] = "守護者", ["Ascendant"] = "昇華使徒",
        };

        internal static string ClassLabel(string name) => Label(Classes, name, "未知職業");
        internal static string AscendancyLabel(string name) => Label(Ascendancies, name, "尚未昇華");
        private static string Label(Dictionary<string, string> table, string name, string empty) =>
            string.IsNullOrWhiteSpace(name) || name == "None" ? empty : table.TryGetValue(name, out var label) ? label : name;
    }
}
