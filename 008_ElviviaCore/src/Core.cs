/*
 * Turns copied game item text into a trade search. Parse validates and normalises the text, then
 * reads the optional item-class header, the rarity header and one or two name lines. From these it
 * builds a query map; Json serialises the map and OfficialUrl percent-encodes it into a search
 * link. For rare, magic, unique, normal and viscera items, the modifier lines after the item level
 * are also packed into separate affix metadata JSON. RequestPayload frames a generation number,
 * that link and the metadata as newline-separated lines within fixed size limits, and failures
 * throw TradeException with a user-facing message.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Forms;
namespace Elvivia.Core {
/// <summary>
/// Text is the only string field left null by default; HasPosition starts true while every other
/// flag starts false.
/// </summary>
public sealed class UltItem{public string Id="",Widget="",Metadata="",Quantity="",State="",Gx="",Gy="",Width="",Height="",Slot="",Section="";public double X,Y,W,H;public bool HasPosition=true,TrialKnown;public string Kind="Item",TrialArea="",TrialEncounter="",TrialSacrifice="",TrialSacrificeCount="",TrialReward="",TrialRewardId="",TrialLifeTier="",TrialModCount="",TrialMods="";public string Text;public bool Stale,NotUltimatum,Verified;}
/// <summary>
/// Eligible uses ordinal, case-sensitive equality, so any other Reason, including the empty
/// default, counts as not eligible.
/// </summary>
public sealed class UltResult{public bool Eligible=>Reason=="eligible";public string Reason="",Matched="",Text="";public int Tier;}
public sealed class UltPlan{public int Total,Eligible,Protected,SkippedCount,Grouped,Remaining;public List<(int Tier,List<UltItem> Items)> Groups=new List<(int,List<UltItem>)>();public List<(UltItem Item,UltResult Result)> Kept=new List<(UltItem,UltResult)>(),Skipped=new List<(UltItem,UltResult)>();public Dictionary<int,List<UltItem>> Remainders=new Dictionary<int,List<UltItem>>();}
/// <summary>
/// Label is Name alone when Tiers is empty, otherwise Name, a space and Tiers, e.g. Name "A" with
/// Tiers "2" gives "A 2".
/// </summary>
public sealed class UltModifier{public string Id="",Name="",Tiers="",Desc="";public bool Hidden;public int Sprite;public string Label=>Name+(Tiers!=""?" "+Tiers:"");}
public static class TradeQuery{
public sealed class TradeException:Exception{public TradeException(string m):base(m){}}
/// <summary>
/// Keys sort ordinally, so Json writes members in a fixed order whatever the insertion order (query
/// before sort), and the same item always yields the same URL.
/// </summary>
public sealed class JMap:SortedDictionary<string,object>{public JMap():base(StringComparer.Ordinal){}}
/// <summary>
/// Covers C0 controls including tab but not line feed or carriage return, DEL, C1 controls,
/// zero-width and bidirectional format characters and the BOM; Parse strips only a leading BOM
/// before testing.
/// </summary>
static readonly Regex Controls=new Regex(@"[\x00-\x09\x0B\x0C\x0E-\x1F\x7F-\x9F\u200B-\u200F\u202A-\u202E\u2060-\u206F\uFEFF]");
static readonly Regex ItemLevel=new Regex(@"^(Item Level|物品等級): [0-9]{1,3}(?: \([^\r\n]*\))?$");
static readonly Regex Note=new Regex(@"^(Note|備註|註記|附註)[:：]",RegexOptions.IgnoreCase);
static readonly Regex Annotation=new Regex(@"\s*[（(](implicit|crafted|fractured|enchant|隱性|隱含|工藝|製作|大師工藝|破裂|斷裂|附魔)[）)]$",RegexOptions.IgnoreCase);
/// <summary>
/// Keys are lowercase because SplitAnnotation lowercases the case-insensitive regex match before
/// the lookup, so "(Crafted)" still maps to "crafted".
/// </summary>
static readonly Dictionary<string,string> Kinds=new Dictionary<string,string>{["implicit"]="implicit",["隱性"]="implicit",["隱含"]="implicit",["crafted"]="crafted",["工藝"]="crafted",["製作"]="crafted",["大師工藝"]="crafted",["fractured"]="fractured",["破裂"]="fractured",["斷裂"]="fractured",["enchant"]="enchant",["附魔"]="enchant"};
static readonly Regex PropertyLine=new Regex(@"^(Requirements|Requirement|Requires|需求|需求條件|需求等級|Level|等級|Strength|力量|Dexterity|敏捷|Intelligence|智慧|智力|Sockets|插槽|Quality(?: \([^)]*\))?|品質(?: \([^)]*\))?|Armour|護甲|Evasion Rating|閃避值|Energy Shield|能量護盾|Ward|守護|Physical Damage|物理傷害|Elemental Damage|元素傷害|Chaos Damage|混沌傷害|Critical Strike Chance|暴擊率|Attacks per Second|每秒攻擊次數|Weapon Range|武器範圍|Chance to Block|格擋率|Map Tier|地圖階級|Item Quantity|物品數量|Item Rarity|物品稀有度|Monster Pack Size|怪物群大小|Stack Size|堆疊數量)[:：]",RegexOptions.IgnoreCase);
static readonly Regex ItemStateLine=new Regex(@"^(Corrupted|Unidentified|Mirrored|Split|Synthesised Item|Fractured Item|Shaper Item|Elder Item|Crusader Item|Redeemer Item|Hunter Item|Warlord Item|Searing Exarch Item|Eater of Worlds Item|已汙染|汙染|已腐化|腐化|未鑑定|已複製|複製品|已分裂|分裂|合成物品|追憶物品|破裂物品|塑者物品|尊師物品)$",RegexOptions.IgnoreCase);
static readonly Regex UsageHintLine=new Regex(@"^(Right click this item|Shift click to unstack|Travel to this Map by using it|Maps can only be used once|右鍵點擊此物品|按住 Shift 點擊以拆分|在個人地圖裝置中使用此地圖|地圖只能使用一次)",RegexOptions.IgnoreCase);
static readonly Dictionary<string,string> Rarities=new Dictionary<string,string>{["normal"]="normal",["普通"]="normal",["magic"]="magic",["魔法"]="magic",["rare"]="rare",["稀有"]="rare",["unique"]="unique",["傳奇"]="unique",["currency"]="currency",["通貨"]="currency",["gem"]="gem",["寶石"]="gem",["divination card"]="card",["命運卡"]="card",["quest"]="quest",["任務"]="quest"};
/// <summary>
/// T trims only spaces and tabs, leaving newlines, which Parse has already split on.
/// </summary>
static Exception E(string m){return new TradeException(m);}static bool Eq(string a,string b){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}static string T(string s){return s.Trim(' ','\t');}
/// <summary>
/// Takes alternating keys and values, e.g. M("min",5,"max",5) serialises as {"max":5,"min":5}.
/// </summary>
static JMap M(params object[] kv){var m=new JMap();for(int i=0;i<kv.Length;i+=2)m[(string)kv[i]]=kv[i+1];return m;}
public static TradeItem Parse(string raw){if(string.IsNullOrEmpty(raw))throw E("請複製 POE 的物品文字。");if(raw.Length>32768||Utf8Length(raw)>32768)throw E("物品文字超過 32 KiB 上限。");if(raw[0]=='\uFEFF')raw=raw.Substring(1);ValidateUnicode(raw);if(Controls.IsMatch(raw))throw E("物品文字包含不支援的控制字元。");raw=raw.Replace("\r\n","\n").Replace("\r","\n").Trim(' ','\n');string[] lines=raw.Split('\n');string itemClass="",language="";int start=0;string rarity="";string rarityName="";if(lines.Length<4)throw E("物品文字不完整：缺少稀有度、名稱或分隔線。");Match classLine=Regex.Match(lines[0],"^(Item Class|物品種類): ?(.+)$");if(classLine.Success){itemClass=HeaderValue(classLine.Groups[2].Value,"物品種類");start=1;language=Eq(classLine.Groups[1].Value,"Item Class")?"en":"zh-TW";}bool viscera=IsViscera(itemClass);bool viscusFallback=false;Match rarityLine=Regex.Match(lines[start],"^(Rarity|稀有度): ?(.+)$");if(rarityLine.Success){string rarityLanguage=Eq(rarityLine.Groups[1].Value,"Rarity")?"en":"zh-TW";if(language!=""&&language!=rarityLanguage)throw E("物品種類與稀有度標頭的語言不一致。");language=rarityLanguage;rarityName=T(rarityLine.Groups[2].Value);rarity=Rarity(rarityName);}else if(viscera&&start==1){viscusFallback=true;start=0;rarity="";rarityName="";}else throw E("不是支援的 POE 物品格式：缺少稀有度標頭。");if(rarity=="quest")throw E("任務物品不支援交易查詢。");int first=-1;for(int i=0;i<lines.Length;i++)if(T(lines[i])=="--------"){first=i;break;}int nameCount=first-start-1;if(first<0||nameCount<1||nameCount>2||first==lines.Length-1)throw E("物品名稱或第一段分隔線不完整。");var names=new List<string>();for(int i=1;i<=nameCount;i++)names.Add(HeaderValue(lines[start+i],"物品名稱"));var body=new List<string>();bool content=false,unidentified=false,credible=false,levelProperty=false;
// A second class or rarity header in the body means several items were pasted. The flags gathered
// here drive the format checks that follow.
for(int i=first+1;i<lines.Length;i++){string b=T(lines[i]);if(Regex.IsMatch(b,"^(Item Class|物品種類|Rarity|稀有度):"))throw E("一次只能查詢一件物品。");body.Add(b);if(b!=""&&b!="--------")content=true;if(Eq(b,"Unidentified")||b=="未鑑定")unidentified=true;if(CredibleProperty(b))credible=true;if(ItemLevel.IsMatch(b))levelProperty=true;}
// Text without a class header must show a recognisable property. Only rare and unique items may
// have a second name line, and a rare or unique with just one line is accepted only when
// unidentified.
if(!content||itemClass==""&&!credible)throw E("舊版物品格式須包含可辨識的物品屬性。");if(viscusFallback&&!levelProperty)throw E("臟器物品文字缺少可辨識的物品等級。");if(rarity!="rare"&&rarity!="unique"&&nameCount!=1)throw E("此稀有度的名稱行數不符合 POE 物品格式。");if((rarity=="rare"||rarity=="unique")&&nameCount==1&&!unidentified)throw E("稀有或傳奇物品缺少底材行；不推測底材。");
// Magic and viscera names carry affix words, so they are searched as free terms rather than exact
// types.
string name=names[0],type=nameCount==2?names[1]:names[0],mode="type",summary;var query=M("status",M("option","available"));if(rarity=="magic"||viscera){type="";mode="term";query["term"]=name;summary=viscera?"臟器物品：先查完整名稱，無法對應時查第一個空格後的名稱。":"魔法物品：先查完整名稱，無法對應時查第一個空格後的名稱。";}else if(rarity=="unique"&&nameCount==2){
mode="name-and-type";query["name"]=name;query["type"]=type;summary="傳奇物品：查詢同名與同底材，未比對全部詞綴。";}
else{query["type"]=type;summary=rarity=="rare"?"稀有物品：以同底材搭配可辨識詞綴查詢，不使用隨機稀有名稱。":rarity=="unique"?"未鑑定傳奇：只查詢同底材，無法確定傳奇名稱。":"查詢同名物品／底材；可在官方頁面調整條件。";}
// Magic items have no base line and type was just cleared, so the tier is read from the name.
int mapTier=MapTier(rarity=="magic"?name:type);
 // Maps are searched by the generic category plus an exact tier. A unique map keeps its name only
 // when that name is not itself a tiered map name.
 if(mapTier>0){string categoryText=language=="en"?"Map":"地圖";mode="map";query.Remove("term");query["type"]=categoryText;type=categoryText;if(rarity=="unique"&&nameCount==2&&MapTier(name)==0)query["name"]=name;else query.Remove("name");
// Example: a rare tier-16 map gives map_tier min=max=16 plus a nonunique rarity filter; uniques
// skip the rarity filter.
JMap mapFilters=M("map_filters",M("filters",M("map_tier",M("min",mapTier,"max",mapTier))));if(rarity!="unique")mapFilters["type_filters"]=M("filters",M("rarity",M("option","nonunique")));query["filters"]=mapFilters;summary="地圖：查詢"+(rarity=="unique"?"同名傳奇":"非傳奇")+"地圖，階級 "+mapTier.ToString()+"；未比對地圖詞綴。";}
// Always an empty "and" group; affixes travel separately as metadata, not as stat filters.
query["stats"]=new List<object>{M("type","and","filters",new List<object>())};
if(rarity=="gem"){query["filters"]=M("type_filters",M("filters",M("category",M("option","gem"))));summary="寶石：使用完整名稱查詢，保留變異版本；不帶入詞綴、等級、品質或汙染篩選。";}
// Serialised after all query edits so the URL reflects the final map, gem or base form.
string json=Json(M("query",query,"sort",M("price","asc")));
string metadata=rarity=="rare"?RareAffixMetadata(body,language,itemClass,unidentified):"";
// Currency, cards and gems keep the empty string set above; rare viscera take the rare path.
if((rarity!="rare")&&(viscera||rarity=="magic"||rarity=="unique"||rarity=="normal"))metadata=FallbackAffixMetadata(body,language,itemClass,rarity,unidentified);
if(mapTier>0)metadata="";
if(rarity!="gem")summary+=" 這是基本查詢，並非完整詞綴、寶石等級、品質或汙染條件的精確估價。";
return new TradeItem{Raw=raw,Name=name,Type=type,BaseType=type,Rarity=rarity,RarityText=rarityName,ItemClass=itemClass,Language=language,QueryMode=mode,Unidentified=unidentified,Summary=summary,QueryJson=json,Url=OfficialUrl(json),AffixMetadataJson=metadata};}
/// <summary>
/// Accepts ASCII or full-width parentheses, e.g. "Map (Tier 16)" gives 16, while tiers outside 1 to
/// 17 or no match give 0.
/// </summary>
public static int MapTier(string text){Match mapTier=Regex.Match(text,@"(?:^|\s)(?:地圖|Map)\s*[（(]\s*(?:階級|Tier)\s*([0-9]{1,2})\s*[）)](?:\s|$)");if(!mapTier.Success)return 0;int tier=int.Parse(mapTier.Groups[1].Value,CultureInfo.InvariantCulture);return tier>=1&&tier<=17?tier:0;}
public static bool IsViscera(string itemClass){return itemClass=="臟器"||itemClass.ToLower(CultureInfo.InvariantCulture)=="viscera";}
/// <summary>
/// "+10 to Strength (crafted)" becomes ("+10 to Strength","crafted"); without an annotation the
/// caller's default kind is kept.
/// </summary>
static (string Text,string Kind) SplitAnnotation(string text,string kind){Match m=Annotation.Match(text);if(m.Success){kind=Kinds[m.Groups[1].Value.ToLower(CultureInfo.InvariantCulture)];text=T(text.Substring(0,m.Index));}return (text,kind);}
public static string FallbackAffixMetadata(List<string> body,string language,string itemClass,string rarity,bool unidentified=false){
bool viscera=IsViscera(itemClass),level=false;var mods=new List<object>();string category=viscera?"viscera":"";
// Only lines after the item level count. A limb line seen before it sets the leg category, and
// limb labels never become mods. A note line ends the scan. Unidentified items collect no mods,
// and a 129th mod or text over 2048 chars throws.
foreach(string line in body){if(!level&&viscera&&(line=="下肢"||line.ToLower(CultureInfo.InvariantCulture)=="lower limb"))category="viscera.leg";if(ItemLevel.IsMatch(line)){level=true;continue;}if(unidentified)continue;if(!level)continue;if(line==""||line=="--------")continue;if(Note.IsMatch(line))break;if(NonModifier(line)||Regex.IsMatch(line,"^(將此物帶給|將此物品帶給|Bring this item to|Take this item to)",RegexOptions.IgnoreCase))continue;if(viscera&&Regex.IsMatch(line,"^(下肢|上肢|頭部|軀幹|Lower Limb|Upper Limb|Head|Torso)$",RegexOptions.IgnoreCase))continue;var item=SplitAnnotation(line,viscera?"any":"explicit");string t=StripRollRanges(item.Text);if(t=="")continue;if(t.Length>2048||mods.Count>=128)throw E("物品的詞綴文字超出支援範圍。");mods.Add(M("text",t,"kind",item.Kind));}
// Viscera still return metadata with an empty mod list so the category survives.
if(!viscera&&mods.Count==0)return "";
string json=Json(M("version",2,"mode","fallback","rarity",rarity,"language",language,"itemClass",itemClass,"category",category,"mods",mods));if(Utf8Length(json)>49152)throw E("物品的詞綴資料超過 48 KiB 上限。");return json;}
public static string RareAffixMetadata(List<string> body,string language,string itemClass,bool unidentified=false){var mods=new List<object>();bool level=false;
// Follows the same rules as the fallback scan without viscera handling; unlike it, the result is
// returned even with no mods.
if(!unidentified)foreach(string line in body){if(ItemLevel.IsMatch(line)){level=true;continue;}if(!level)continue;if(line==""||line=="--------")continue;if(Note.IsMatch(line))break;if(NonModifier(line))continue;var item=SplitAnnotation(line,"explicit");string t=StripRollRanges(item.Text);if(t=="")continue;if(t.Length>2048||mods.Count>=128)throw E("稀有物品的詞綴文字超出支援範圍。");mods.Add(M("text",t,"kind",item.Kind));}
string json=Json(M("version",1,"rarity","rare","language",language,"itemClass",itemClass,"mods",mods));if(Utf8Length(json)>49152)throw E("稀有物品的詞綴資料超過 48 KiB 上限。");return json;}
/// <summary>
/// Only a parenthesis directly after a digit is removed: "+25(20-30) to maximum Life" becomes "+25
/// to maximum Life".
/// </summary>
public static string StripRollRanges(string text){return Regex.Replace(text,@"([0-9])\(\s*[+-]?[0-9]+(?:\.[0-9]+)?(?:\s*-\s*[+-]?[0-9]+(?:\.[0-9]+)?)?\s*\)","$1");}
/// <summary>
/// A line wholly in braces, such as an advanced-copy modifier header, is treated as a non-modifier.
/// </summary>
public static bool NonModifier(string line){return PropertyLine.IsMatch(line)||ItemStateLine.IsMatch(line)||Regex.IsMatch(line,@"^\{[^{}]*\}$")||UsageHintLine.IsMatch(line);}
public static string OfficialUrl(string json){return "https://pathofexile.tw/trade/search?q="+UrlEncode(json);}
/// <summary>
/// Trimmed and lowercased before lookup, e.g. "Divination Card" gives "card"; unknown names throw.
/// </summary>
public static string Rarity(string value){string r; if(!Rarities.TryGetValue(T(value).ToLower(CultureInfo.InvariantCulture),out r))throw E("尚未支援的稀有度："+value);return r;}
/// <summary>
/// Colons of either width are rejected so a header line cannot pass as a name.
/// </summary>
public static string HeaderValue(string value,string label){value=T(value);if(value==""||value.Length>256||value.Contains("\n")||value.Contains("\r")||value.Contains(":")||value.Contains("：")||value=="--------")throw E(label+"格式無效。");return value;}
public static bool CredibleProperty(string line){return Regex.IsMatch(line,"^(Item Level|物品等級|Level|等級): [0-9]{1,3}(?: \\([^\\r\\n]*\\))?$")||Regex.IsMatch(line,"^(Stack Size|堆疊數量): [0-9,]{1,10}/[0-9,]{1,10}$")||Regex.IsMatch(line,@"^(Quality|品質): \+?[0-9]{1,3}%(?: \([^\r\n]*\))?$")||Regex.IsMatch(line,"^(Armour|Evasion Rating|Energy Shield|護甲|閃避值|能量護盾): [0-9,]{1,10}(?: \\([^\\r\\n]*\\))?$");}
/// <summary>
/// A high surrogate must be followed by a low one and the pair is skipped together; a lone low
/// surrogate or NUL throws.
/// </summary>
public static void ValidateUnicode(string value){for(int i=0;i<value.Length;i++){char ch=value[i];if(ch>=0xD800&&ch<=0xDBFF){if(i+1>=value.Length||value[i+1]<0xDC00||value[i+1]>0xDFFF)throw E("物品文字包含不完整的 Unicode 字元。");i++;}else if((ch>=0xDC00&&ch<=0xDFFF)||ch==0)throw E("物品文字包含無效 Unicode 或 NUL 字元。");}}
public static int Utf8Length(string s){return new UTF8Encoding(false).GetByteCount(s);}
public static string JsonString(string value){ValidateUnicode(value);var sb=new StringBuilder("\"");foreach(char ch in value){if(ch=='\\')sb.Append("\\\\");else if(ch=='"')sb.Append("\\\"");else if(ch>=1&&ch<=31)sb.Append("\\u").Append(((int)ch).ToString("X4"));else sb.Append(ch);}return sb.Append('"').ToString();}
/// <summary>
/// Boxed ints unbox through the int? cast; any other type such as double or bool throws, keeping
/// output limited to these four shapes.
/// </summary>
public static string Json(object value){var s=value as string;if(s!=null)return JsonString(s);var i=value as int?;if(i!=null)return i.Value.ToString(CultureInfo.InvariantCulture);var map=value as JMap;if(map!=null)return "{"+string.Join(",",map.Select(kv=>JsonString(kv.Key)+":"+Json(kv.Value)))+"}";var list=value as IList;if(list!=null)return "["+string.Join(",",list.Cast<object>().Select(Json))+"]";throw E("交易查詢 JSON 只接受固定結構的文字、32 位元整數、Map 與 Array。");}
/// <summary>
/// Only RFC 3986 unreserved bytes stay literal, and each other UTF-8 byte becomes uppercase %XX,
/// e.g. "é" gives "%C3%A9".
/// </summary>
public static string UrlEncode(string value){ValidateUnicode(value);var sb=new StringBuilder();foreach(byte b in new UTF8Encoding(false).GetBytes(value)){if((b>='A'&&b<='Z')||(b>='a'&&b<='z')||(b>='0'&&b<='9')||b=='-'||b=='.'||b=='_'||b=='~')sb.Append((char)b);else sb.Append('%').Append(b.ToString("X2"));}return sb.ToString();}
/// <summary>
/// The URL pattern allows exactly the characters UrlEncode emits. Metadata may hold no control
/// characters, so it stays one line. The payload is generation, URL and metadata, each ending in
/// "\n", with the metadata line omitted when empty. The final check leaves three bytes of headroom
/// under 64 KiB.
/// </summary>
public static string RequestPayload(string url,int generation,string metadata=""){if(!Regex.IsMatch(url,@"^https://pathofexile\.tw/trade/search\?q=[A-Za-z0-9%_.~-]+\z")||url.Length>48000)throw E("查價網址不符合台服官方格式");if(generation<1)throw E("查價請求序號無效");if(Regex.IsMatch(metadata,@"[\x00-\x1F\x7F]")||Utf8Length(metadata)>49152)throw E("查價詞綴資料格式或大小無效");ValidateUnicode(metadata);string payload=generation.ToString()+"\n"+url+"\n"+(metadata!=""?metadata+"\n":"");if(Utf8Length(payload)+3>65536)throw E("本機查價請求超過 64 KiB 上限");return payload;}
}
}
