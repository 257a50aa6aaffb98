/*
 * Applies the choice-studio look to a WPF window and defines the mutable settings objects that
 * describe one choice study. A study is a form holding lists of alternatives, attributes and
 * alternative-by-attribute column mappings, plus optional JSON nodes for inspection, survey and
 * supply data. The classes carry only defaults and no validation.
 */
using System;
using System.Collections.Generic;
using System.IO; using System.Linq;
using System.Text.Json.Nodes;
using System.Windows; using System.Windows.Controls; using System.Windows.Media;
namespace BrasaRix.Desktop;
internal static class ChoiceStudioTheme {
 /// <summary>
 /// The base studio theme is applied first and the extra dictionary is merged next, so the
 /// FindResource calls for StudioInk and StudioPanel can find keys from either; a missing key makes
 /// FindResource throw.
 /// </summary>
 internal static void Apply(Window window) { StudioTheme.Apply(window); window.Resources.MergedDictionaries.Add(new ResourceDictionary { Source=new Uri("/BrasaRix;component/ChoiceStudioControls.xaml",UriKind.Relative)}); window.FontFamily=new FontFamily("Segoe UI"); window.FontSize=13; window.Foreground=(Brush)window.FindResource("StudioInk"); window.Background=(Brush)window.FindResource("StudioPanel"); }
}
internal sealed class ChoiceAlternative { public string Code { get; set; }=""; public string Label { get; set; }=""; public string SourceValue { get; set; }=""; public string Availability { get; set; }=""; public string Nest { get; set; }="";}
/// <summary>
/// An attribute added without edits keeps a scale of 1 and the direction "negative".
/// </summary>
internal sealed class ChoiceAttribute { public string Name { get; set; }=""; public string Unit { get; set; }=""; public double Scale { get; set; }=1; public string Direction { get; set; }="negative"; public string Column { get; set; }="";}
internal sealed class ChoiceColumn { public string Alternative { get; set; }=""; public string Attribute { get; set; }=""; public string Column { get; set; }="";}
/// <summary>
/// Year is taken as text from the clock when the form is constructed. The logit, forest and
/// boosting flags start on, the other flags start off, and the three JSON properties start null.
/// </summary>
internal sealed class ChoiceForm { public string Name {get;set;}="Nuovo studio di scelta"; public string Site {get;set;}=""; public string Year {get;set;}=DateTime.Now.Year.ToString(); public string Period {get;set;}=""; public string Layout {get;set;}="wide"; public string Sheet {get;set;}=""; public string Chosen {get;set;}=""; public string Occasion {get;set;}=""; public string Alternative {get;set;}=""; public string Available {get;set;}=""; public string Weight {get;set;}=""; public string Respondent {get;set;}=""; public string Reference {get;set;}=""; public bool AssumeAvailable {get;set;} public bool Logit {get;set;}=true; public bool Forest {get;set;}=true; public bool Boosting {get;set;}=true; public bool UnitWeights {get;set;} public bool IndependentRows {get;set;} public bool Nested {get;set;} public bool Mixed {get;set;} public string RandomAttribute {get;set;}="travel_time"; public List<ChoiceAlternative> Alternatives {get;set;}=new(); public List<ChoiceAttribute> Attributes {get;set;}=new(); public List<ChoiceColumn> Columns {get;set;}=new(); public JsonArray Inspection {get;set;} public JsonObject Survey {get;set;} public JsonObject Supply {get;set;}}
