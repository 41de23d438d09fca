/*
 * Data models for crafting rules, items, stats and list results. CraftRule and CraftItem notify
 * bound views of changes through Bindable, while CraftStat and CraftListResult are plain holders.
 * Derived display strings are computed on read by CraftAffixMetadata and Craft helpers rather than
 * stored.
 */
using System.Collections.Generic;
using System.Linq;

namespace Elvivia.Core
{
    public sealed class CraftRule:Bindable
    {
        string text="",min="",max="",tier="";
        bool enabled=true,required,bad;
        /// <summary>
        /// Set receives the first name, and the remaining names are raised only when Set reports a
        /// change, so derived properties such as Display refresh with their source. At least one
        /// name must be given.
        /// </summary>
        void SetAndRaise<T>(ref T field,T value,params string[] names){if(Set(ref field,value,names[0]))foreach(var name in names.Skip(1))Raise(name);}
        public string Text{get=>text;set=>SetAndRaise(ref text,value,"Text","Display","AffixLabel");}
        public string Min{get=>min;set=>SetAndRaise(ref min,value,"Min","MinText");}
        public string Max{get=>max;set=>SetAndRaise(ref max,value,"Max","MaxText");}
        public string Tier{get=>tier;set=>SetAndRaise(ref tier,value,"Tier","TierText");}
        public bool Enabled{get=>enabled;set=>SetAndRaise(ref enabled,value,"Enabled");}
        public bool Required{get=>required;set=>SetAndRaise(ref required,value,"Required","Display");}
        public bool Bad{get=>bad;set=>SetAndRaise(ref bad,value,"Bad","Display","TierText");}
        /// <summary>
        /// Bad wins over Required: with both true the result is "✖ " plus Text.
        /// </summary>
        public string Display=>(Bad?"✖ ":Required?"★ ":"")+Text;
        public string AffixLabel=>CraftAffixMetadata.GetLabel(Text);
        public string MinText=>Craft.Bound("≥",Min);
        public string MaxText=>Craft.Bound("≤",Max);
        /// <summary>
        /// When Bad is true, Tier is ignored, which is why setting Bad also raises TierText.
        /// </summary>
        public string TierText=>Bad?"不要":Craft.TierText(Tier);
    }

    public sealed class CraftItem:Bindable
    {
        bool chosen;
        /// <summary>
        /// Only Chosen raises notifications, so changes to these fields do not notify bound views.
        /// </summary>
        public int X,Y;
        public string Position="",Rarity="",Base="",Mods="";

        public bool Chosen{get=>chosen;set=>Set(ref chosen,value,"Chosen");}
        public string PositionText=>Position;
        public string RarityText=>Rarity;
        public string BaseText=>Base;
        public string ModsText=>Mods;
    }

    public sealed class CraftStat
    {

        public string Text="",Tag="";
        public string TextValue => Text;
        public string TagValue => Tag;

        public string AffixLabel => CraftAffixMetadata.GetLabel(Text);
    }

    public sealed class CraftListResult
    {
        public bool Ok;
        public string Message="";
        public string CurrencySource="stash";
        public List<CraftItem> Items=new List<CraftItem>();
        public Dictionary<string,string> Currency=new Dictionary<string,string>();
        public List<(string Key,string Name)> Essences=new List<(string,string)>();
    }
}
