extern alias worker;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elvivia.Core;
using Xunit;
using Worker = worker::Elvivia.Craft;

public class CraftPageTests
{
    [Fact]
    public void PlansAndRulesAreBuiltForTheWorker()
    {
        // Rule 0 is required with tier 2, rule 1 carries the B (bad) marker, and rule 2 has its
        // enabled field set to 0.
        var rules = Craft.ParseRules("+# 最大生命|50||2|1|R||怪物反射 #% 元素傷害||||1|B||+#% 火焰抗性|20|||0|");
        Assert.Equal(new[] { "+# 最大生命", "怪物反射 #% 元素傷害", "+#% 火焰抗性" }, rules.Select(r => r.Text));
        Assert.True(rules[0].Required && rules[1].Bad && !rules[2].Enabled);
        Assert.Equal("2", rules[0].Tier);
        // Saving is a fixed point: text saved from a reparsed save matches the first save, so
        // repeated load/save cycles never drift.
        Assert.Equal(Craft.SaveRules(rules), Craft.SaveRules(Craft.ParseRules(Craft.SaveRules(rules))));

        var input = new Craft.PlanInput { Targets = "0,0;1,0", Mode = "essence:CurrencyEssenceGreed4", Rules = rules, Shift = true };
        var (plan, signature) = Craft.BuildPlan(input);
        // The plan is Key=Value lines in a fixed order, with booleans as 0/1; untouched fields
        // fall back to stash, Need=1 and MaxOrbs=50.
        Assert.StartsWith("Targets=0,0;1,0\nCurrencySource=stash\nNeed=1\nMaxOrbs=50\nStep=0\nUseAug=0\nUseTransmute=0\nMode=essence\nEssence=CurrencyEssenceGreed4\nShift=1\n", plan);
        Assert.Contains("Bad", plan);
        // The unticked rule is neither sent to the worker nor part of the history key.
        Assert.DoesNotContain("火焰抗性", plan + signature);
        // The mode is part of the signature, so changing only the mode gives a separate history.
        Assert.NotEqual(signature, Craft.BuildPlan(new Craft.PlanInput { Targets = "0,0;1,0", Mode = "rare", Rules = rules }).Signature);
        // An unknown currency source is refused rather than replaced by a default.
        Assert.Throws<ArgumentException>(() => Craft.BuildPlan(new Craft.PlanInput { CurrencySource = "guild" }));

        Assert.Equal("任一條命中，且必要詞綴全中", Craft.StopHeadline(new Craft.PlanInput { Need = "1", Rules = rules.Take(1).Concat(new[] { new CraftRule { Text = "x" } }).ToList() }));
        // A Need of "0" falls back to the given count; text that is not a number gives null.
        Assert.Equal((int?)2, Craft.EffectiveNeed("0", 2));
        Assert.Null(Craft.EffectiveNeed("x", 2));
        Assert.Equal("最小值不能大於最大值，請先修正。", Craft.BoundsError("5", "1"));
        Assert.Equal("精髓 Greed 第4階", Craft.EssenceName("CurrencyEssenceGreed4"));
    }

    [Fact]
    public void PlanThatThePageWritesIsTheOneTheWorkerRuns()
    {
        // As the page builds it: the fourth mode entry is the first essence of the backpack read.
        var essences = new List<(string Id, string Score)> { ("CurrencyEssenceGreed4", "3") };
        var input = new Craft.PlanInput { Targets = "0,0;1,0", CurrencySource = "backpack", Mode = Craft.ModeKey(3, essences), Need = "2", MaxOrbs = "80", MinQuant = "40",
            NeedPrefix = "1", NeedSuffix = "2", Step = true, UseAug = false, UseTransmute = false, Shift = false,
            Rules = Craft.ParseRules("+# 最大生命|50||2|1|R||怪物反射 #% 元素傷害||||1|B") };
        // The worker reads plans from disk, so the round trip goes through a real file; a fresh
        // GUID keeps parallel runs apart.
        string path = Path.Combine(Path.GetTempPath(), "elvivia-plan-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(path, Craft.BuildPlan(input).Plan);
        var plan = Worker.Plan.Load(path);
        File.Delete(path);
        Assert.Equal(new[] { (0, 0), (1, 0) }, plan.Targets.Select(t => (t.Item1, t.Item2)));
        Assert.Equal((Worker.CurrencySource.Backpack, "essence", "CurrencyEssenceGreed4"), (plan.CurrencySource, plan.Mode, plan.Essence));
        Assert.Equal((2, 80, 40, 1, 2), (plan.Need, plan.MaxOrbs, plan.MinQuant, plan.NeedPrefix, plan.NeedSuffix));
        Assert.Equal((true, false, false, false), (plan.Step, plan.UseAug, plan.UseTransmute, plan.Shift));
        // Only the rule without the bad marker lands in Rules; the bad one is counted in Bad.
        Assert.Equal((50.0, 2, true), (plan.Rules.Single().Min, plan.Rules.Single().MaxTier, plan.Rules.Single().Required));
        Assert.Single(plan.Bad);
    }
}
