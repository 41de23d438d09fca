using System;
using System.Linq;
using Elvivia.Core;
using Xunit;

public class CraftPageTests
{
    [Fact]
    public void PlansAndRulesAreBuiltForTheWorker()
    {
        var rules = Craft.ParseRules("+# 最大生命|50||2|1|R||怪物反射 #% 元素傷害||||1|B||+#% 火焰抗性|20|||0|");
        Assert.Equal(new[] { "+# 最大生命", "怪物反射 #% 元素傷害", "+#% 火焰抗性" }, rules.Select(r => r.Text));
        Assert.True(rules[0].Required && rules[1].Bad && !rules[2].Enabled);
        Assert.Equal("2", rules[0].Tier);
        Assert.Equal(Craft.SaveRules(rules), Craft.SaveRules(Craft.ParseRules(Craft.SaveRules(rules))));

        var input = new Craft.PlanInput { Targets = "0,0;1,0", Mode = "essence:CurrencyEssenceGreed4", Rules = rules, Shift = true };
        var (plan, signature) = Craft.BuildPlan(input);
        Assert.StartsWith("Targets=0,0;1,0\nCurrencySource=stash\nNeed=1\nMaxOrbs=50\nStep=0\nUseAug=0\nUseTransmute=0\nMode=essence\nEssence=CurrencyEssenceGreed4\nShift=1\n", plan);
        Assert.Contains("Bad", plan);
        Assert.NotEqual(signature, Craft.BuildPlan(new Craft.PlanInput { Targets = "0,0;1,0", Mode = "rare", Rules = rules }).Signature);
        Assert.Throws<ArgumentException>(() => Craft.BuildPlan(new Craft.PlanInput { CurrencySource = "guild" }));

        Assert.Equal("任一條命中，且必要詞綴全中", Craft.StopHeadline(new Craft.PlanInput { Need = "1", Rules = rules.Take(1).Concat(new[] { new CraftRule { Text = "x" } }).ToList() }));
        Assert.Equal((int?)2, Craft.EffectiveNeed("0", 2));
        Assert.Null(Craft.EffectiveNeed("x", 2));
        Assert.Equal("最小值不能大於最大值，請先修正。", Craft.BoundsError("5", "1"));
        Assert.Equal("精髓 Greed 第4階", Craft.EssenceName("CurrencyEssenceGreed4"));
    }
}
