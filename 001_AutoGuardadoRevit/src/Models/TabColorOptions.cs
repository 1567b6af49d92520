/*
 * Describes how document tabs are colored and turns a palette choice into a list of hex colors.
 * TabColorOptions keeps the style, palette and custom-color choices for projects and families.
 * CustomTabPalette holds the three user-editable palettes. TabPalettes owns the preset names and
 * colors and does the parsing and resolution. Colors passes the chosen palette name, its custom
 * text and the custom slots to Resolve, which prefers the custom text, then a matching slot, then
 * a preset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
namespace AutoGuardadoRevit.Models { [Serializable] public sealed class TabColorOptions {
  public bool Projects{get;set;}=true; public bool Families{get;set;}=true;
  public bool KeepGrouped{get;set;}
  public TabColorStyle ProjectStyle{get;set;}
  public TabColorStyle FamilyStyle{get;set;}=TabColorStyle.BorderThin;
  public string ProjectPalette{get;set;}="FENDELOR";
  public string FamilyPalette{get;set;}="FENDELOR";
  public string ProjectCustomColors{get;set;}="";
  public string FamilyCustomColors{get;set;}="";
  public List<CustomTabPalette> CustomPalettes{get;set;}=new List<CustomTabPalette>();
  /// <summary>
  /// MemberwiseClone copies the scalar options; the palette list is rebuilt with cloned entries so
  /// edits to the copy do not reach the original.
  /// </summary>
  public TabColorOptions Clone(){var c=(TabColorOptions)MemberwiseClone();c.CustomPalettes=(CustomPalettes??new List<CustomTabPalette>()).Select(p=>p.Clone()).ToList();return c;}
  /// <summary>
  /// Rebuilds CustomPalettes as exactly Custom1 to Custom3 in that order, reusing the first
  /// matching entry for each id and creating any missing one. Undefined styles, unknown palette
  /// names and unparsable custom color text fall back to defaults.
  /// </summary>
  public void Normalize(){CustomPalettes=Enumerable.Range(1,3).Select(i=>{var id="Custom"+i;var p=(CustomPalettes??new List<CustomTabPalette>()).FirstOrDefault(x=>x!=null&&x.Id==id); if(p==null){p=new CustomTabPalette{Id=id};} p.Normalize();return p;}).ToList();if(!Enum.IsDefined(typeof(TabColorStyle),ProjectStyle))ProjectStyle=TabColorStyle.TopThin;if(!Enum.IsDefined(typeof(TabColorStyle),FamilyStyle))FamilyStyle=TabColorStyle.BorderThin;if(!TabPalettes.Names.Contains(ProjectPalette))ProjectPalette="FENDELOR";if(!TabPalettes.Names.Contains(FamilyPalette))FamilyPalette="FENDELOR";if(!TabPalettes.TryParse(ProjectCustomColors,out _))ProjectCustomColors="";if(!TabPalettes.TryParse(FamilyCustomColors,out _))FamilyCustomColors="";}
  public string[] Colors(bool family){return TabPalettes.Resolve(family?FamilyPalette:ProjectPalette,family?FamilyCustomColors:ProjectCustomColors,CustomPalettes);}
} [Serializable] public sealed class CustomTabPalette{public string Id{get;set;}="Custom1";public string Name{get;set;}="";public List<string> Colors{get;set;}=new List<string>();public CustomTabPalette Clone(){return new CustomTabPalette{Id=Id,Name=Name,Colors=new List<string>(Colors??new List<string>())};}public void Normalize(){Name=(Name??"").Trim();if(Name.Length>40)Name=Name.Substring(0,40);if(Colors==null||Colors.Count!=9||!TabPalettes.TryParse(string.Join(",",Colors),out _))Colors=TabPalettes.Resolve("FENDELOR","",null).ToList();Colors=Colors.Select(x=>x.ToUpperInvariant()).ToList();}}
internal static class TabPalettes {
  public static readonly string[] Names=new string[]{"FENDELOR","Rose","Red","Orange","Gold","Yellow","Lime","Green","Mint","Teal","Cyan","Indigo","Violet","Purple","Magenta","Custom1","Custom2","Custom3"};
  /// <summary>
  /// Indexes 0 to 14 map to localized preset names, and 15 to 17 become "Custom 1" to "Custom 3"
  /// (index minus 14). A name not in Names is returned unchanged.
  /// </summary>
  public static string DisplayName(string name,bool english){var i=Array.IndexOf(Names,name);var en=new[]{"FENDELOR · Blue","Rose","Red","Orange","Gold","Yellow","Lime","Green","Mint","Teal","Cyan","Indigo","Violet","Purple","Magenta"};var es=new[]{"FENDELOR · Azul","Rosa","Rojo","Naranja","Dorado","Amarillo","Lima","Verde","Menta","Turquesa","Cian","Índigo","Violeta","Morado","Magenta"};return i>=0&&i<15?(english?en[i]:es[i]):i>=15?(english?"Custom ":"Personalizada ")+(i-14):name;}
  /// <summary>
  /// The order matches Names, so a name's index picks its colors. The first entry is written out in
  /// full; the rest are nine-step gradients. There are no entries for the Custom ids.
  /// </summary>
  private static readonly string[][] Presets=new[]{
    new[]{"#04284F","#06417C","#075DB1","#0879E6","#1196FF","#38B4FF","#70CEFF","#ABE6FF","#E8FBFF"},
    Gradient("#630820","#FFE3EB"),Gradient("#65090C","#FFE4DE"),Gradient("#602606","#FFE8CF"),
    Gradient("#604100","#FFF0BA"),Gradient("#535000","#FFFFC4"),Gradient("#294500","#ECFFD0"),
    Gradient("#003C21","#D5FFE5"),Gradient("#003E35","#D4FFF1"),Gradient("#003C47","#D3F9FF"),
    Gradient("#00345B","#DAF7FF"),Gradient("#211747","#EAE1FF"),Gradient("#32164E","#F0E0FF"),
    Gradient("#460D48","#FBE1FF"),Gradient("#59053E","#FFE0F3")};
  /// <summary>
  /// Interpolates each RGB channel linearly in eight steps from first to last, giving nine colors.
  /// For a channel going from 0x00 to 0xFF, step 4 is round(255*4/8) = round(127.5) = 128, written
  /// as "80".
  /// </summary>
  private static string[] Gradient(string first,string last){var a=Enumerable.Range(0,3).Select(i=>Convert.ToInt32(first.Substring(1+2*i,2),16)).ToArray();var b=Enumerable.Range(0,3).Select(i=>Convert.ToInt32(last.Substring(1+2*i,2),16)).ToArray();return Enumerable.Range(0,9).Select(step=>"#"+string.Concat(Enumerable.Range(0,3).Select(channel=>((int)Math.Round(a[channel]+(b[channel]-a[channel])*step/8.0)).ToString("X2")))).ToArray();}
  /// <summary>
  /// Splits on commas, semicolons, spaces and line breaks, then upper-cases each entry. Null or
  /// empty text parses as zero colors and succeeds. It fails on more than 20 entries or on any
  /// entry not of the form #RRGGBB. For example " #abc123; #00ff00" gives two colors.
  /// </summary>
  public static bool TryParse(string text,out string[] colors){colors=(text??"").Split(new[]{',',';',' ','\r','\n'},StringSplitOptions.RemoveEmptyEntries).Select(s=>s.Trim().ToUpperInvariant()).ToArray();return colors.Length<=20&&colors.All(s=>Regex.IsMatch(s,"^#[0-9A-F]{6}$"));}
  /// <summary>
  /// Custom text with at least one color wins. Otherwise it uses a slot whose id equals the preset
  /// name and has nine valid colors. Failing both, it uses the preset at that name's index, or
  /// index 0 for unknown names and for Custom ids without a usable slot. The preset array is cloned
  /// so callers cannot change it.
  /// </summary>
  public static string[] Resolve(string preset,string custom,IEnumerable<CustomTabPalette> slots=null){string[] c;if(TryParse(custom,out c)&&c.Length>0)return c;var slot=slots!=null?slots.FirstOrDefault(p=>p.Id==preset):null;string[] slotColors;if(slot!=null&&slot.Colors!=null&&slot.Colors.Count==9&&TryParse(string.Join(",",slot.Colors),out slotColors))return slotColors;int i=Array.IndexOf(Names,preset);return (string[])Presets[i<0||i>=Presets.Length?0:i].Clone();}
}}
