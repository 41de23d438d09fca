/*
 * Maps gems from an imported build onto a gem catalog read from an embedded JSON resource, then
 * works out where in the campaign each gem can be taken, claimed free or bought. The catalog loads
 * once, on first use, through Source. Every public entry point resolves imported gems with Resolve
 * and matches them to offers through SameGem. BuildHints yields per-step hint text. VendorGems and
 * VendorPatterns feed PobVendorSearch, which keeps one window per controller listing the selected
 * set's gems by seller with copyable search patterns, and rebuilds it when the build changes or
 * when it is reactivated on a different step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace Elvivia.Leveling
{
    internal static class PobGemGuide
    {
        /// <summary>
        /// Lazy with a factory delegate uses thread-safe execution-and-publication mode, so Load
        /// runs at most once; if it throws (for example, the resource is missing), that exception
        /// is cached and rethrown on every later access.
        /// </summary>
        private static readonly Lazy<Catalog> Source = new Lazy<Catalog>(Catalog.Load);

        /// <summary>
        /// Lookups run in a fixed order. A non-empty VariantId decides alone, matching or returning
        /// null with no fallback. Next come the trimmed name, then a skill id that maps to exactly
        /// one gem, and only when no name was given, the GemId against the catalog keys and then
        /// against game ids.
        /// </summary>
        private static CatalogGem Resolve(PobGem imported)
        {
            var data = Source.Value;
            if (!string.IsNullOrEmpty(imported.VariantId))
            {
                CatalogGem exact;
                return data.Variants.TryGetValue(imported.VariantId, out exact) ? exact : null;
            }
            bool hasName = !string.IsNullOrWhiteSpace(imported.Name);
            CatalogGem byName;
            if (hasName && data.Names.TryGetValue(imported.Name.Trim(), out byName)) return byName;
            CatalogGem bySkill;
            if (!string.IsNullOrEmpty(imported.SkillId) && data.Skills.TryGetValue(imported.SkillId, out bySkill))
                return bySkill;
            // A name that was given but did not match blocks the GemId fallback, so a gem with an
            // unknown Name and a valid GemId still resolves to null.
            if (hasName || string.IsNullOrEmpty(imported.GemId)) return null;
            CatalogGem byGem;
            if (data.Gems.TryGetValue(imported.GemId, out byGem)) return byGem;
            CatalogGem byGameId;
            return data.GameIds.TryGetValue(imported.GemId, out byGameId) ? byGameId : null;
        }

        /// <summary>
        /// Falls back to the first non-blank raw field in the order name, variant, skill, gem id,
        /// and to a fixed placeholder label when all four are blank.
        /// </summary>
        internal static string DisplayName(PobGem gem)
        {
            var catalog = Resolve(gem);
            return catalog != null ? catalog.Display
                : new[] { gem.Name, gem.VariantId, gem.SkillId, gem.GemId }
                    .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s)) ?? "未命名寶石";
        }

        /// <summary>
        /// Returns step id to a newline-joined hint for the steps where a gem of the set should be
        /// obtained. It walks the steps in act order, and the planned set ensures each game id is
        /// hinted only at the first step offering it. The result is empty when the class has no
        /// starter entry or nothing in the set resolves to a non-alternate gem.
        /// </summary>
        internal static Dictionary<string, string> BuildHints(
            PobBuild build, PobSkillSet selectedSet, CampaignDocument campaign)
        {
            var result = new Dictionary<string, string>(StringComparer.Ordinal);
            var data = Source.Value;
            // A null key would make Dictionary.TryGetValue throw, so a missing class name is
            // turned into an empty string first.
            string className = build.ClassName ?? "";
            string[] startingGems;
            if (!data.Starters.TryGetValue(className, out startingGems)) return result;
            // CatalogGem has no Equals override, so Distinct collapses imported entries that
            // resolve to the same catalog object, keeping purchase order by first appearance.
            var purchases = selectedSet.Groups.SelectMany(g => g.Gems).Select(Resolve)
                .Where(g => g != null && !g.IsAlternate).Distinct().ToList();
            if (purchases.Count == 0) return result;
            var planned = new HashSet<string>(StringComparer.Ordinal);
            var steps = campaign.Acts.SelectMany(a => a.Steps);
            foreach (var step in steps)
            {
                var lines = new List<string>();
                // Only this one fixed step receives starting-gem lines. The first id in the
                // class's starter list gets one phrasing and every other starter id gets the
                // other.
                if (step.Id == "ex-d695-a01-l002")
                {
                    foreach (var gem in purchases.Where(g => startingGems.Contains(g.GameId)))
                    {
                        lines.Add((gem.GameId == startingGems[0] ?
                            "起始海灘可取得「" : "海灘寶箱可取得「") + gem.Display + "」");
                        planned.Add(gem.GameId);
                    }
                }
                string[] keys;
                if (data.Steps.TryGetValue(step.Id, out keys))
                {
                    // Each key of the step names one offer list (a tier) in Offers, filtered to
                    // the build's class; the indexer throws KeyNotFoundException if a key is
                    // absent from Offers.
                    var byTier = keys.Select(key => data.Offers[key].Where(o => o.AvailableTo(className)).ToList()).ToList();
                    // Each tier grants at most one free gem because of the break. For example, if
                    // a tier offers two free gems from the set, only the one earlier in purchase
                    // order is claimed here, and the other stays open for later tiers, paid offers
                    // or later steps.
                    foreach (var offers in byTier)
                    {
                        foreach (var gem in purchases.Where(g => !planned.Contains(g.GameId)))
                        {
                            var gift = offers.Find(o => o.Free && SameGem(o.Id, gem));
                            if (gift == null) continue;
                            lines.Add("向" + gift.Npc + "領取「" + gem.Display + "」");
                            planned.Add(gem.GameId);
                            break;
                        }
                    }
                    var buyFrom = new List<KeyValuePair<string, string>>();
                    // Paid offers from all tiers of the step are pooled, so unlike free gifts, any
                    // number of remaining gems can be bought at one step.
                    var paid = byTier.SelectMany(o => o).Where(o => !o.Free).ToList();
                    foreach (var gem in purchases.Where(g => !planned.Contains(g.GameId)))
                    {
                        var offer = paid.Find(o => SameGem(o.Id, gem));
                        if (offer == null) continue;
                        buyFrom.Add(new KeyValuePair<string, string>(offer.Npc, gem.Display));
                        planned.Add(gem.GameId);
                    }
                    // GroupBy keeps first-seen order, so each NPC gets one line listing its gems
                    // in purchase order.
                    foreach (var npc in buyFrom.GroupBy(entry => entry.Key))
                        lines.Add("向" + npc.Key + "購買「" + string.Join("」、「", npc.Select(entry => entry.Value)) + "」");
                }
                // Steps that produced no lines are left out of the result rather than mapped to
                // empty text.
                if (lines.Count > 0) result[step.Id] = string.Join("\n", lines);
            }
            return result;
        }

        /// <summary>
        /// Offer ids may be either game ids (compared ordinally) or catalog keys; a catalog key
        /// matches only when it points to this very CatalogGem instance.
        /// </summary>
        private static bool SameGem(string offerId, CatalogGem gem)
        {
            CatalogGem offerGem;
            return offerId == gem.GameId ||
                   (Source.Value.Gems.TryGetValue(offerId, out offerGem) && offerGem == gem);
        }

        /// <summary>
        /// One display row per gem: its name and the distinct NPCs selling it to the build's class,
        /// where an empty Sellers array means no seller is known.
        /// </summary>
        internal sealed class VendorGem
        {
            internal VendorGem(string name, string[] sellers)
            {
                Name = name;
                Sellers = sellers;
            }
            internal string Name { get; private set; }
            internal string[] Sellers { get; private set; }
        }

        /// <summary>
        /// Pools every paid offer for the class across all steps. It emits one row per display
        /// name, compared case-insensitively, with the first occurrence kept. Unresolved or
        /// alternate gems get an empty seller list, which the window reports as missing.
        /// </summary>
        internal static List<VendorGem> VendorGems(PobBuild build, PobSkillSet set)
        {
            var offers = Source.Value.Offers.Values.SelectMany(step => step)
                .Where(o => !o.Free && o.AvailableTo(build.ClassName)).ToList();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rows = new List<VendorGem>();
            foreach (var imported in set.Groups.SelectMany(g => g.Gems))
            {
                var gem = Resolve(imported);
                string name = gem != null ? gem.Display : DisplayName(imported);
                if (!seen.Add(name)) continue;
                string[] sellers = gem == null || gem.IsAlternate ? new string[0] :
                    offers.Where(o => SameGem(o.Id, gem)).Select(o => o.Npc).Distinct().ToArray();
                rows.Add(new VendorGem(name, sellers));
            }
            return rows;
        }

        /// <summary>
        /// Packs escaped gem names into quoted, anchored alternations of the form "^(a|b)$", each
        /// at most 250 characters long. An empty seller means every row that has any seller, and
        /// otherwise only rows sold by that seller.
        /// </summary>
        internal static List<string> VendorPatterns(IEnumerable<VendorGem> rows, string seller)
        {
            var collected = new List<string>();
            var current = new List<string>();
            const int limit = 250;
            // The quote, caret and parenthesis on each side take 3 characters, so every chunk
            // starts at a length of 6 before any name is added.
            int length = "\"^(".Length + ")$\"".Length;
            foreach (var row in rows.Where(r => seller.Length == 0
                ? r.Sellers.Length != 0 : r.Sellers.Contains(seller)))
            {
                string name = Regex.Escape(row.Name);
                // A name too long to fit even alone is dropped from every chunk. This also ensures
                // the flush below never emits an empty group.
                if ("\"^(".Length + name.Length + ")$\"".Length > limit) continue;
                // The separator counts only after the first name. With names of 100 characters,
                // the length goes 6 to 106 to 207, and a third name would reach 308, so the first
                // two are flushed and the third starts a new chunk at 106.
                if (length + name.Length + (current.Count == 0 ? 0 : 1) > limit)
                {
                    collected.Add("\"^(" + string.Join("|", current) + ")$\"");
                    current.Clear();
                    length = "\"^(".Length + ")$\"".Length;
                }
                length += name.Length + (current.Count == 0 ? 0 : 1);
                current.Add(name);
            }
            if (current.Count != 0)
                collected.Add("\"^(" + string.Join("|", current) + ")$\"");
            return collected;
        }

        /// <summary>
        /// Properties are filled from the JSON resource. IsAlternate marks variants ending in one
        /// of three fixed suffixes, and such gems are kept out of purchase hints, the game-id index
        /// and seller lists. Display prefers Label over Name.
        /// </summary>
        private sealed class CatalogGem
        {
            public string Name { get; set; } = "";
            public string Label { get; set; } = "";
            public string Variant { get; set; } = "";
            public string Skill { get; set; } = "";
            public string GameId { get; set; } = "";
            internal bool IsAlternate
            {
                get
                {
                    return Variant.EndsWith("AltX", StringComparison.Ordinal) ||
                           Variant.EndsWith("AltY", StringComparison.Ordinal) ||
                           Variant.EndsWith("AltZ", StringComparison.Ordinal);
                }
            }
            internal string Display { get { return Label.Length > 0 ? Label : Name; } }
        }

        /// <summary>
        /// One offer in a tier. An empty Classes array makes it available to every class, and
        /// otherwise the class must match case-insensitively.
        /// </summary>
        private sealed class Offer
        {
            public string Id { get; set; } = "";
            public bool Free { get; set; }
            public string[] Classes { get; set; } = new string[0];
            public string Npc { get; set; } = "";
            internal bool AvailableTo(string job)
            {
                return Classes.Length == 0 || Classes.Contains(job, StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// The public settable dictionaries are what JavaScriptSerializer fills from the JSON; the
        /// get-only internal dictionaries are case-insensitive indexes built in Load.
        /// </summary>
        private sealed class Catalog
        {
            public Dictionary<string, CatalogGem> Gems { get; set; } = new Dictionary<string, CatalogGem>();
            public Dictionary<string, string[]> Steps { get; set; } = new Dictionary<string, string[]>();
            public Dictionary<string, Offer[]> Offers { get; set; } = new Dictionary<string, Offer[]>();
            public Dictionary<string, string[]> Starters { get; set; } = new Dictionary<string, string[]>();
            internal Dictionary<string, CatalogGem> Variants { get; } = new Dictionary<string, CatalogGem>(StringComparer.OrdinalIgnoreCase);
            internal Dictionary<string, CatalogGem> Names { get; } = new Dictionary<string, CatalogGem>(StringComparer.OrdinalIgnoreCase);
            internal Dictionary<string, CatalogGem> GameIds { get; } = new Dictionary<string, CatalogGem>(StringComparer.OrdinalIgnoreCase);
            internal Dictionary<string, CatalogGem> Skills { get; } = new Dictionary<string, CatalogGem>(StringComparer.OrdinalIgnoreCase);
            internal static Catalog Load()
            {
                using (var stream = typeof(PobGemGuide).Assembly.GetManifestResourceStream(
                    "Elvivia.Leveling.pob-gems.json") ?? throw new InvalidDataException("找不到 PoB 寶石資料。"))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    var catalog = new JavaScriptSerializer().Deserialize<Catalog>(reader.ReadToEnd());
                    foreach (var gem in catalog.Gems.Values)
                    {
                        // Variants uses Add, so a variant id repeated in the resource (ignoring
                        // case) throws and fails the whole load. The other indexes use the
                        // indexer, so a later gem silently overwrites an earlier one under the
                        // same key.
                        catalog.Variants.Add(gem.Variant, gem);
                        if (!gem.IsAlternate) catalog.GameIds[gem.GameId] = gem;
                        catalog.Names[gem.Name] = gem;
                        catalog.Names[gem.Label] = gem;
                        // Support gems are also indexed under their name plus a " Support" suffix,
                        // so imports that spell the name that way still resolve by name.
                        if (gem.GameId.Contains("/SupportGem")) catalog.Names[gem.Name + " Support"] = gem;
                    }
                    // Skill ids shared by more than one gem are left out of Skills, so the skill
                    // fallback in Resolve never picks among several candidates.
                    foreach (var bySkill in catalog.Gems.Values.Where(g => g.Skill.Length > 0)
                        .GroupBy(g => g.Skill, StringComparer.OrdinalIgnoreCase))
                        if (bySkill.Count() == 1) catalog.Skills.Add(bySkill.Key, bySkill.First());
                    return catalog;
                }
            }
        }
    }

    /// <summary>
    /// Keeps at most one vendor window per controller in a static map, and removes the entry when
    /// that window closes.
    /// </summary>
    internal static class PobVendorSearch
    {
        private static readonly Dictionary<LevelingController, Window> OpenWindows =
            new Dictionary<LevelingController, Window>();

        internal static void Open(Window owner, LevelingController controller)
        {
            Window existing;
            // Reopening for the same controller shows, restores and focuses the existing window
            // instead of creating a second one.
            if (OpenWindows.TryGetValue(controller, out existing))
            {
                if (!existing.IsVisible) existing.Show();
                existing.WindowState = WindowState.Normal;
                existing.Activate();
                return;
            }
            var window = LevelingDialogs.Dialog(owner, "NPC 商店 · 我的 PoB 寶石",
                550, 470);
            window.Tag = "exile/pob-vendor";
            window.Topmost = true;
            var body = new StackPanel { Margin = new Thickness(16) };
            window.Content = new ScrollViewer
            {
                Content = body,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            // Remembers the step the body was last built for, so the Activated handler can tell
            // whether the controller has moved on.
            CampaignStep step = null;
            // Clears and rebuilds the whole body from the controller's current step, build and
            // selected set. Without a build or set, it shows only an import button.
            Action refresh = delegate
            {
                body.Children.Clear();
                step = controller.CurrentStep;
                var build = controller.ImportedPob;
                var set = controller.SelectedPobSet;
                if (build == null || set == null)
                {
                    Section("", true);
                    Section("");
                    body.Children.Add(LevelingWindow.Button("匯入我的 PoB", delegate
                    {
                        PobDialog.Show(window, controller);
                    }));
                    return;
                }
                var rows = PobGemGuide.VendorGems(build, set);
                Section(PobDialog.SetName(set), true);
                string guide = controller.PobHint(step);
                if (!string.IsNullOrEmpty(guide))
                    Section("目前路線步驟 · " + step.Title + "\n" + guide);
                if (rows.Count == 0)
                {
                    Section("");
                    return;
                }
                var sellers = rows.SelectMany(g => g.Sellers).Distinct().ToArray();
                if (sellers.Length == 0) Section("");
                else
                {
                    Section("");
                    // Index 0 is the all-sellers entry, which the update handler turns into an
                    // empty seller string; higher indexes are seller names in first-seen row
                    // order.
                    var picker = new ComboBox { ItemsSource = new[] { "全部商人" }.Concat(sellers).ToArray(), SelectedIndex = 0 };
                    body.Children.Add(picker);
                    var names = LevelingWindow.Text("", 14, LevelingWindow.Ink);
                    names.Margin = new Thickness(0, 8, 0, 8);
                    body.Children.Add(names);
                    Section("");
                    var buttons = new WrapPanel();
                    body.Children.Add(buttons);
                    var info = LevelingWindow.Text("", 13, LevelingWindow.Gold);
                    body.Children.Add(info);
                    // Applies the same seller filter as VendorPatterns, then replaces the name
                    // list and creates one copy button per pattern chunk, numbering the buttons
                    // only when there are several.
                    SelectionChangedEventHandler update = delegate
                    {
                        string npc = picker.SelectedIndex > 0 ? (string)picker.SelectedItem : "";
                        var queries = PobGemGuide.VendorPatterns(rows, npc);
                        var visible = rows.Where(r => npc.Length == 0
                            ? r.Sellers.Length != 0 : r.Sellers.Contains(npc));
                        names.Text = string.Join("、", visible.Select(g => g.Name));
                        buttons.Children.Clear();
                        info.Text = "";
                        for (int index = 0; index < queries.Count; index++)
                        {
                            // The for-loop index is a single shared variable, so the chunk is
                            // copied into a per-iteration local to make each button copy its own
                            // query.
                            string query = queries[index];
                            var copy = LevelingWindow.Button(queries.Count == 1 ? "複製搜尋詞" :
                                "複製搜尋詞 " + (index + 1) + "/" + queries.Count, delegate
                            {
                                // Clipboard.SetText throws ExternalException when another process
                                // holds the clipboard, and the handler then asks the user to press
                                // copy again.
                                try
                                {
                                    Clipboard.SetText(query);
                                    info.Text = "已複製。請回商店搜尋欄貼上。";
                                }
                                catch (System.Runtime.InteropServices.ExternalException)
                                {
                                    info.Text = "剪貼簿正由其他程式使用，請再按一次複製。";
                                }
                            });
                            copy.Margin = new Thickness(0, 2, 5, 4);
                            buttons.Children.Add(copy);
                        }
                    };
                    picker.SelectionChanged += update;
                    // Called once directly to fill the initial state; the handler does not read
                    // its arguments, so passing nulls is harmless.
                    update(null, null);
                }
                string[] missing = rows.Where(g => g.Sellers.Length == 0)
                    .Select(g => g.Name).ToArray();
                if (missing.Length != 0)
                    Section("此職業的商店資料未列出：" + string.Join("、", missing));
            };
            // Reactivation rebuilds only when the controller's current step is a different object
            // from the one last rendered.
            EventHandler activated = delegate
            {
                if (!object.ReferenceEquals(step, controller.CurrentStep)) refresh();
            };
            refresh();
            window.Activated += activated;
            // The PobChanged subscription and the map entry are both undone in Closed, so a closed
            // window no longer refreshes and the next Open builds a new one.
            controller.PobChanged += refresh;
            OpenWindows.Add(controller, window);
            window.Closed += delegate
            {
                controller.PobChanged -= refresh;
                OpenWindows.Remove(controller);
            };
            window.Show();
            return;
            // Appends one text block to the body, in a larger gold style for headings and a
            // smaller ink style otherwise.
            void Section(string text, bool heading = false)
            {
                var block = LevelingWindow.Text(text, heading ? 17 : 14,
                    heading ? LevelingWindow.Gold : LevelingWindow.Ink);
                block.Margin = new Thickness(0, 0, 0, 8);
                body.Children.Add(block);
            }
        }
    }
}
