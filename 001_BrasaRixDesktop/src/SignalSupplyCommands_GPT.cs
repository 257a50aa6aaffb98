/*
 * Handles three signal-supply commands from the desktop host. Each call first re-inspects the
 * project at projectPath. It rejects the call unless the project id and revision still match what
 * the caller expects. Read returns the stored settings, and save deserializes a plan and stores
 * it. The approaches command reads a node's usable incoming and outgoing links from the project
 * database.
 */
using BrasaRix.SignalSupply_GPT;
using Microsoft.Data.Sqlite;
using SignalAssignment_GPT;
using System.Text.Json;
using SqliteMode = Microsoft.Data.Sqlite.SqliteOpenMode;

namespace BrasaRix.Desktop;

internal static class SignalSupplyCommands_GPT
{
    /// <summary>
    /// Dispatch_GPT treats any command other than read and save as the approaches query.
    /// </summary>
    internal static bool Handles_GPT(string command) => command is "assignment_supply_read" or "assignment_supply_save" or "assignment_supply_approaches";
    internal static async Task<JsonElement> Dispatch_GPT(string command, JsonElement args)
    {
        var identity = await BrasaRixProjectStore.InspectAsync(MatrixNativeCommands.Required(args, "projectPath"));
        // This check runs before any branch, so reads, saves and queries all fail once the project
        // moves to a new revision.
        if (MatrixNativeCommands.Required(args, "expectedProjectId") != identity.ProjectId || args.GetProperty("expectedRevision").GetInt64() != identity.Revision)
            throw new InvalidOperationException("Project changed; reopen signal supply settings.");
        if (command == "assignment_supply_read") return JsonSerializer.SerializeToElement(new{ok=true,data=SignalSupplyStore_GPT.Read_GPT(identity.ProjectDirectory)}, SignalSettings_GPT.Json_GPT);
        if (command == "assignment_supply_save")
        {
            var plan = JsonSerializer.Deserialize<SignalPlan_GPT>(args.GetProperty("plan"), SignalSettings_GPT.Json_GPT)
                ?? throw new InvalidDataException("Missing signal plan.");
            // The caller's expectedHash goes to the store with the freshly inspected id and
            // revision, and the returned snapshot becomes the response data.
            var snap = SignalSupplyStore_GPT.Save_GPT(identity.ProjectDirectory, identity.ProjectId, identity.Revision, MatrixNativeCommands.Required(args, "expectedHash"), plan);
            return JsonSerializer.SerializeToElement(new{ok=true,data=snap}, SignalSettings_GPT.Json_GPT);
        }
        // A node is usable only when at least one positive physical link enters it.
        using var c = BrasaRixProjectStore.OpenConnection(Path.Combine(identity.ProjectDirectory, "project.sqlite"), SqliteMode.ReadOnly);
        c.Open();
        using var cmd = c.CreateCommand();
        // LIMIT 129 reads one row past the 128 cap, so the count check below can detect too many
        // roads without scanning them all.
        cmd.CommandText = "SELECT ordinal,element_id,tail,head,nlan,capa FROM links WHERE CAST(head AS TEXT)=$node AND capa>0 AND sped>0 AND (nlan IS NULL OR nlan>0) ORDER BY ordinal LIMIT 129";
        cmd.Parameters.AddWithValue("$node", MatrixNativeCommands.Required(args, "nodeId"));
        using var r = cmd.ExecuteReader(); var inbound=new List<object>();
        while(r.Read()) inbound.Add(new{ordinal=r.GetInt32(0),roadId=SignalSupplyStore_GPT.RoadIdentity_GPT(r.IsDBNull(1)?null:r.GetString(1),r.GetInt32(0),r.GetString(2),r.GetString(3)),a=r.GetString(2),b=r.GetString(3),lanes=r.IsDBNull(4)?1:r.GetInt32(4),capacity=r.GetDouble(5)});
        if(inbound.Count==0||inbound.Count>128) throw new InvalidDataException("Choose a network node with 1–128 incoming roads.");
        // The first reader is closed before the command is reused. Outgoing roads have no cap, may
        // be empty, and omit lanes and capacity.
        r.Close(); cmd.CommandText="SELECT ordinal,element_id,tail,head,nlan,capa FROM links WHERE CAST(tail AS TEXT)=$node AND capa>0 AND sped>0 AND (nlan IS NULL OR nlan>0) ORDER BY ordinal";
        using var rr=cmd.ExecuteReader(); var outs=new List<object>(); while(rr.Read()) outs.Add(new{ordinal=rr.GetInt32(0),roadId=SignalSupplyStore_GPT.RoadIdentity_GPT(rr.IsDBNull(1)?null:rr.GetString(1),rr.GetInt32(0),rr.GetString(2),rr.GetString(3)),a=rr.GetString(2),b=rr.GetString(3)});
        return JsonSerializer.SerializeToElement(new{ok=true,inbound,outbound=outs}, SignalSettings_GPT.Json_GPT);
    }
}
