/*
 * Looks up cities in a pipe-delimited table that a static constructor parses once into rows; Find
 * scores every row against a normalized query and returns ranked copies, so the stored rows are
 * never handed out. The file also draws line icons from path data, caching each parsed and frozen
 * geometry by its path string, and builds icon buttons and labels from them. Alongside these are
 * small holders for task alarms and hourly weather, and a regex that pulls a destination out of
 * task text.
 */
namespace Norvetra {
 using System;using System.Linq;
 internal static partial class CityCatalog{
  /// <summary>规范城市写法：大小写、空格、分隔号与间隔号均不影响匹配。</summary>
  internal static string Key(string value)=>System.Text.RegularExpressions.Regex.Replace((value??"").Trim().ToLowerInvariant(),@"[\s·,，'’\-]","");
  /// <summary>
  /// Drops one trailing 市, 县 or 区 only when the key is longer than two characters, so "苏州市" becomes
  /// "苏州" while a two-character name stays whole; 旗 is never stripped here.
  /// </summary>
  internal static string Short(string value){string k=Key(value);return k.Length<=2||!(k.EndsWith("市")||k.EndsWith("县")||k.EndsWith("区"))?k:k.Substring(0,k.Length-1);}
  /// <summary>
  /// A query ending in a suffix asks for that exact form, so callers use this to turn off
  /// short-form matching.
  /// </summary>
  internal static bool ExplicitSuffix(string query)=>Key(query).EndsWith("市")||Key(query).EndsWith("县")||Key(query).EndsWith("区")||Key(query).EndsWith("旗");
  /// <summary>
  /// For example, name "苏州市" matches query "苏州" through its short form, but query "苏州县" has an
  /// explicit suffix and needs an exact key.
  /// </summary>
  internal static bool NameMatches(string name,string query){string n=Key(name),q=Key(query);return n==q||(!ExplicitSuffix(query)&&Short(name)==q);}
  private sealed class Row{internal WeatherCity City;internal string[] Aliases;internal string Parent;}
  /// <summary>
  /// Field 1 is the city name, 2 the region, 3 and 4 the coordinates, 5 the feature code, 6 the
  /// population, 7 comma-separated aliases and 8 an optional parent; the display name leaves the
  /// parent out when it is empty. Invariant culture keeps decimal parsing independent of the
  /// machine locale.
  /// </summary>
  static CityCatalog(){rows=Data.Split('\n').Select(line=>line.TrimEnd('\r')).Select(line=>{var f=line.Split('|');return new Row{City=new WeatherCity{CityName=f[1],Region=f[2],Name=f[1]+(f[8].Length==0?"":" · "+f[8])+" · "+f[2],Latitude=double.Parse(f[3],System.Globalization.CultureInfo.InvariantCulture),Longitude=double.Parse(f[4],System.Globalization.CultureInfo.InvariantCulture),FeatureCode=f[5],Population=long.Parse(f[6],System.Globalization.CultureInfo.InvariantCulture),Country="CN"},Parent=f[8],Aliases=f[7].Split(',')};}).ToArray();}
  /// <summary>
  /// Used only as a tie-break after the match score: 0 for PPLC or PPLA, 1 for PPLA2, 2 for PPL, 3
  /// for anything else.
  /// </summary>
  internal static int Rank(WeatherCity city)=>city.FeatureCode=="PPLC"||city.FeatureCode=="PPLA"?0:city.FeatureCode=="PPLA2"?1:city.FeatureCode=="PPL"?2:3;
  /// <summary>
  /// Lower is better: 0 exact or parent-qualified, 1 short form, 2 name prefix, 3 alias, 99 no
  /// match.
  /// </summary>
  static int Score(Row r,string query){string q=Key(query),n=Key(r.City.CityName);
   if(n==q)return 0; if(!ExplicitSuffix(query)&&Short(n)==q)return 1;
   // Lets a query lead with the parent, the region or both, in full or short form; for example, a
   // row with parent "苏州" and name "昆山市" scores 0 for "苏州昆山". The length check keeps the remainder
   // non-empty.
   foreach(string parent in new[]{r.Parent,r.City.Region,r.City.Region+r.Parent}) if(parent.Length>0)foreach(string p in new[]{Key(parent),Short(parent)}) if(q.StartsWith(p,StringComparison.Ordinal)&&q.Length>p.Length&&NameMatches(n,q.Substring(p.Length)))return 0;
   if(!ExplicitSuffix(query)&&n.StartsWith(q,StringComparison.Ordinal))return 2;
   // Aliases are consulted only when the query has no character in U+4E00–U+9FFF, so they serve
   // Latin-script queries.
   if(!query.Any(c=>c>=0x4e00&&c<=0x9fff)&&r.Aliases.Any(a=>Key(a)==q))return 3;
   return 99;}
  internal static bool Strong(string query)=>rows.Any(r=>Score(r,query)<=1);
  internal static System.Collections.Generic.List<WeatherCity> Find(string query){
   // Normalized queries shorter than 2 or longer than 80 characters yield an empty list.
   if(Key(query).Length<2||Key(query).Length>80)return new System.Collections.Generic.List<WeatherCity>();
   var found=rows.Select(r=>new{Row=r,Score=Score(r,query)}).Where(x=>x.Score<99).ToList();
   // Once any exact or short-form match exists, prefix and alias matches are discarded.
   if(found.Any(x=>x.Score<=1))found=found.Where(x=>x.Score<=1).ToList();
   // At most 20 results, ordered by score, rank, larger population, then display name.
   return found.OrderBy(x=>x.Score).ThenBy(x=>Rank(x.Row.City)).ThenByDescending(x=>x.Row.City.Population).ThenBy(x=>x.Row.City.Name).Take(20).Select(x=>Clone(x.Row.City)).ToList();}
  static WeatherCity Clone(WeatherCity c)=>new WeatherCity{Name=c.Name,CityName=c.CityName,Region=c.Region,Country=c.Country,FeatureCode=c.FeatureCode,Population=c.Population,Latitude=c.Latitude,Longitude=c.Longitude};
 }
 public sealed class TaskAlarm{public Todo Task;public DateTime At;public int Kind;public bool Fired;public string Label=>Kind==3?"计划／截止":Kind==2?"截止":"计划";}
 internal static class WidgetIcons{
  static readonly System.Collections.Generic.Dictionary<string,System.Windows.Media.Geometry> shapes=new System.Collections.Generic.Dictionary<string,System.Windows.Media.Geometry>();
  /// <summary>
  /// Frozen geometries are immutable, so one cached instance can back every path drawn from the
  /// same data.
  /// </summary>
  static System.Windows.Media.Geometry Shape(string data){System.Windows.Media.Geometry g;if(!shapes.TryGetValue(data,out g)){g=System.Windows.Media.Geometry.Parse(data);g.Freeze();shapes[data]=g;}return g;}
  /// <summary>
  /// Unrecognized names are passed on to OverviewVisual.Icon.
  /// </summary>
  internal static System.Windows.FrameworkElement Make(string kind,double size=16){string d;switch(kind){
   case "city":d="M12,22 C10,18 4,13 4,9 A8,8 0 1 1 20,9 C20,13 14,18 12,22 Z M12,6 A3,3 0 1 1 11.99,6";break;case "file":d="M5,2 L14,2 L20,8 L20,22 L5,22 Z M14,2 L14,8 L20,8 M8,12 L17,12 M8,16 L17,16";break;
   case "settings":d="M9,2 L15,2 L16,6 L20,8 L23,12 L20,16 L16,18 L15,22 L9,22 L8,18 L4,16 L1,12 L4,8 L8,6 Z M12,8 A4,4 0 1 1 11.99,8";break;case "backspace":d="M8,4 L22,4 L22,20 L8,20 L2,12 Z M12,8 L18,16 M18,8 L12,16";break;
   case "close":d="M6,6 L18,18 M18,6 L6,18";break;case "up":d="M6,15 L12,9 L18,15";break;case "down":d="M6,9 L12,15 L18,9";break;case "pause":d="M8,5 L8,19 M16,5 L16,19";break;
   case "play":d="M7,4 L19,12 L7,20 Z";break;case "check":d="M4,12 L9,17 L20,6";break;case "plus":d="M12,4 L12,20 M4,12 L20,12";break;case "sun":d="M12,7 A5,5 0 1 1 11.99,7 M12,1 L12,3 M12,21 L12,23 M1,12 L3,12 M21,12 L23,12 M4,4 L6,6 M18,18 L20,20 M4,20 L6,18 M18,6 L20,4";break;
   case "rain":d="M5,15 C0,15 1,7 7,8 C8,1 19,3 19,9 C25,9 24,15 19,15 Z M8,18 L6,22 M14,18 L12,22 M20,18 L18,22";break;case "snow":d="M12,3 L12,21 M4,7 L20,17 M4,17 L20,7 M9,5 L12,8 L15,5 M9,19 L12,16 L15,19";break;
   case "fog":d="M3,7 L21,7 M3,12 L21,12 M3,17 L21,17";break;case "cloud":d="M5,18 C-1,18 0,9 6,9 C7,1 20,3 20,10 C26,10 25,18 20,18 Z";break;default:return OverviewVisual.Icon(kind,size,null);}
   // The path is drawn on a 24×24 canvas that the Viewbox scales to the requested size.
   return new System.Windows.Controls.Viewbox{Width=size,Height=size,Child=new System.Windows.Controls.Canvas{Width=24,Height=24,Children={new System.Windows.Shapes.Path{Data=Shape(d),Stroke=OverviewMaterial.B("Ink"),StrokeThickness=1.6,StrokeStartLineCap=System.Windows.Media.PenLineCap.Round,StrokeEndLineCap=System.Windows.Media.PenLineCap.Round,StrokeLineJoin=System.Windows.Media.PenLineJoin.Round}}}};}
  /// <summary>
  /// Codes of 3 or less, including negatives, show a cloud, except 0, which shows the sun. Snow
  /// showers (85, 86) show snow; "bolt" is not in Make's switch and falls through to
  /// OverviewVisual.Icon.
  /// </summary>
  internal static System.Windows.FrameworkElement Weather(int code,double size)=>Make(code==0?"sun":code<=3?"cloud":code<=48?"fog":code<=67?"rain":code<=77?"snow":code<=82?"rain":code<=86?"snow":"bolt",size);
  /// <summary>
  /// The label becomes both tooltip and automation name, because the visible content is only an
  /// icon.
  /// </summary>
  internal static System.Windows.Controls.Button Control(string icon,string label,Action action){var b=UI.Button("",action);b.Content=Make(icon,16);b.Width=24;b.Height=24;b.MinWidth=0;b.MinHeight=0;b.Padding=new System.Windows.Thickness(4);b.Margin=new System.Windows.Thickness(0);b.Background=System.Windows.Media.Brushes.Transparent;b.ToolTip=label;System.Windows.Automation.AutomationProperties.SetName(b,label);return b;}
  internal static System.Windows.FrameworkElement Label(string icon,string text){var p=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,VerticalAlignment=System.Windows.VerticalAlignment.Center};var v=Make(icon,16);v.Margin=new System.Windows.Thickness(0,0,6,0);p.Children.Add(v);var t=UI.Text(text,12);t.Margin=new System.Windows.Thickness(0);t.VerticalAlignment=System.Windows.VerticalAlignment.Center;p.Children.Add(t);return p;}
 }
 public class WeatherHour{public DateTime Time;public double? Temperature,RainProbability,Precipitation;}
 internal static class TaskDestination{internal static string Extract(string text) {
   // Needs a travel verb, then lazily takes 2 to 40 characters up to a place suffix followed by
   // punctuation, a space, a listed verb or the end; "明天去市第一医院复查" yields "市第一医院". No match returns
   // an empty string.
   var m=System.Text.RegularExpressions.Regex.Match(text??"","(?:去|到|前往|赴|拜访)\\s*([\\p{IsCJKUnifiedIdeographs}A-Za-z0-9·（）()\\-]{2,40}?(?:医院|机场|火车站|车站|大厦|大楼|园区|公司|办公室|酒店|会场|中心|路\\d+号|街\\d+号))(?:[，,。\\s]|开会|拜访|办事|复查|$)");return m.Success?m.Groups[1].Value:"";
 }}
}
