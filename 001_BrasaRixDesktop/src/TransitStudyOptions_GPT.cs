/*
 * Provides a WPF panel with two editable grids: one for passenger categories and their waiting,
 * riding and walking weights, and one for GTFS route or trip capacity overrides. Users_GPT checks
 * the categories and returns them as a JSON array. Capacities_GPT writes the capacities into a
 * config object the caller supplies. Both first commit any grid edit still in progress, so text
 * being typed is included. Weight and capacity text is turned into numbers by
 * TransitPreparation_GPT.Number_GPT.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace BrasaRix.Desktop;

internal sealed class TransitStudyOptions_GPT : StackPanel
{
    private readonly DataGrid userGrid;
    private readonly DataGrid capacityGrid;
    /// <summary>
    /// Starts with one row, Id "default", with every weight set to "1".
    /// </summary>
    private readonly ObservableCollection<User_GPT> users=new() { new(){Id="default"} };
    private readonly ObservableCollection<Capacity_GPT> capacities=new();
    internal TransitStudyOptions_GPT(){
        Children.Add(new TextBlock { Text="Categorie di passeggeri: 1 significa il valore base; un peso maggiore rende meno gradito quel tempo. Usa lo stesso identificativo nella domanda.", TextWrapping=TextWrapping.Wrap });
        userGrid=Table_GPT(users,("Categoria","Id"),("Attesa","Waiting"),("A bordo","Riding"),("A piedi","Walking"));
        Children.Add(userGrid);
        Children.Add(new TextBlock { Text="Capacità GTFS diverse dal valore base: indica Linea o Corsa, l’identificativo della fonte e i posti totali. La corsa prevale sulla linea. I piani salvati mantengono le proprie capacità.", TextWrapping=TextWrapping.Wrap });
        capacityGrid=Table_GPT(capacities,("Linea / Corsa","Kind"),("Identificativo GTFS","Id"),("Posti totali","Capacity"));
        Children.Add(capacityGrid);
    }
    internal JsonArray Users_GPT(){
        // Commits the cell first and then the row, so an edit still open reaches the bound object
        // before it is read.
        userGrid.CommitEdit(DataGridEditingUnit.Cell,true);userGrid.CommitEdit(DataGridEditingUnit.Row,true);
        // Throws on an empty list, a blank id or a repeated id; for ids "default","default",
        // Distinct gives 1 against a count of 2.
        if(users.Count==0||users.Any(u=>string.IsNullOrWhiteSpace(u.Id))||users.Select(u=>u.Id).Distinct().Count()!=users.Count) throw new InvalidDataException("Le categorie dei passeggeri devono avere identificativi univoci e non vuoti.");
        return new(users.Select(u=>new JsonObject { ["id"]=u.Id,["waitingWeight"]=TransitPreparation_GPT.Number_GPT(u.Waiting,"Peso attesa",false),["ridingWeight"]=TransitPreparation_GPT.Number_GPT(u.Riding,"Peso a bordo",false),["walkingWeight"]=TransitPreparation_GPT.Number_GPT(u.Walking,"Peso a piedi",false)}).ToArray());
    }
    /// <summary>
    /// Ids already present, and repeats within the input, are skipped, and existing rows keep their
    /// weights.
    /// </summary>
    internal void AddCategories_GPT(IEnumerable<string> ids){foreach(var id in ids.Distinct())if(users.All(u=>u.Id!=id))users.Add(new(){Id=id});}
    internal void Capacities_GPT(JsonObject config,bool native){
        capacityGrid.CommitEdit(DataGridEditingUnit.Cell,true);capacityGrid.CommitEdit(DataGridEditingUnit.Row,true);
        // For saved plans, any capacity row throws; with none, the config is left untouched.
        if(native){ if(capacities.Count>0) throw new InvalidDataException("Le capacità aggiuntive sono per il GTFS. Per un piano salvato modifica le capacità nel disegno del servizio."); return; }
        var route=new JsonObject();var trip=new JsonObject();
        // Linea rows go into the route object and Corsa rows into the trip object, so a repeated
        // id is rejected only within the same kind.
        foreach(var c in capacities){ if(c.Kind is not ("Linea" or "Corsa")||string.IsNullOrWhiteSpace(c.Id)) throw new InvalidDataException("Specifica Linea oppure Corsa e l’identificativo GTFS.");var branch=c.Kind=="Linea"?route:trip;if(branch.ContainsKey(c.Id)) throw new InvalidDataException("Capacità duplicata per lo stesso identificativo.");branch[c.Id]=TransitPreparation_GPT.Number_GPT(c.Capacity,"Capacità",false);} 
        // Both keys are replaced even when empty, which drops any earlier values.
        config["routeCapacities"]=route;config["tripCapacities"]=trip;
    }
    internal static DataGrid Table_GPT(object rows,params (string h,string p)[] fields){
        // New rows added from the grid take the row class's default property values.
        var grid=new DataGrid { ItemsSource=(System.Collections.IEnumerable)rows,AutoGenerateColumns=false,CanUserAddRows=true,CanUserDeleteRows=true,Height=135,Margin=new Thickness(0,8,0,12) };
        // PropertyChanged sends each keystroke to the row object, not only when the cell loses
        // focus.
        foreach(var f in fields) grid.Columns.Add(new DataGridTextColumn { Header=f.h,Binding=new Binding(f.p){UpdateSourceTrigger=UpdateSourceTrigger.PropertyChanged},Width=new DataGridLength(1,DataGridLengthUnitType.Star) });
        return grid;
    }
    internal sealed class User_GPT { public string Id { get; set; } = ""; public string Waiting { get; set; } = "1"; public string Riding { get; set; } = "1"; public string Walking { get; set; } = "1"; }
    internal sealed class Capacity_GPT { public string Kind { get; set; } = "Linea"; public string Id { get; set; } = ""; public string Capacity { get; set; } = "";}
}
