using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
namespace BrasaRix.Desktop;
internal static class ChoiceStudyStore {
 internal const string Contract="brasarix.choice-workspace.v1";
 private static readonly JsonSerializerOptions Options=new(){WriteIndented=true};
 /// <summary>
 /// Rejects rooted paths and anything that resolves to the root itself or outside it. The
 /// comparison ignores case. Every existing ancestor, up to the drive root, is checked for reparse
 /// points, so a junction anywhere in the chain is refused.
 /// </summary>
 internal static string Contained(string root,string relative){ var fullRoot=Path.GetFullPath(root); var target=Path.GetFullPath(Path.Combine(root,relative)); if(Path.IsPathRooted(relative)||!target.StartsWith(Path.TrimEndingDirectorySeparator(fullRoot)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Il percorso non appartiene allo studio."); for(var part=target;part!=null;part=Path.GetDirectoryName(part))if((File.Exists(part)||Directory.Exists(part))&&(File.GetAttributes(part)&FileAttributes.ReparsePoint)!=0)throw new InvalidDataException("Lo studio non può usare collegamenti a cartelle esterne."); return target; }
 /// <summary>
 /// The new study starts at revision 0. Its id uses format "N" (32 hex digits, no hyphens), which
 /// is the only form Open accepts.
 /// </summary>
 internal static ChoiceStudyDocument Create(string root){ if(Directory.Exists(root)&&Directory.EnumerateFileSystemEntries(root).Any())throw new InvalidDataException("Scegli una cartella nuova o vuota per lo studio."); Directory.CreateDirectory(root); var document=new ChoiceStudyDocument(Contract,Guid.NewGuid().ToString("N"),0,"Nuovo studio di scelta",null,null,[],null); File.WriteAllText(Contained(root,"study.json"),JsonSerializer.Serialize(document,Options)); return document; }
 /// <summary>
 /// Stored relative paths are resolved again here, so a study.json edited to point outside the
 /// folder is refused on open.
 /// </summary>
 internal static ChoiceStudyDocument Open(string root){ var file=Contained(root,"study.json"); if(new FileInfo(file).Length>1048576)throw new InvalidDataException("Studio troppo grande."); var document=JsonSerializer.Deserialize<ChoiceStudyDocument>(File.ReadAllText(file))??throw new InvalidDataException("Studio non leggibile."); if(document.ContractVersion!=Contract||document.Revision<0||document.Form==null||!Guid.TryParseExact(document.Id,"N",out _))throw new InvalidDataException("Formato dello studio non supportato."); if(document.SourceRelativePath!=null)Contained(root,document.SourceRelativePath); if(document.ResultRelativePath!=null)Contained(root,document.ResultRelativePath); return document; }
 /// <summary>
 /// The caller must pass the revision it opened. The lock file is held with FileShare.None across
 /// the whole check-and-write, so two windows cannot both pass the revision check. The previous
 /// revision is archived once, e.g. revision 12 goes to history/study-00000012.json. The new text
 /// goes to a temporary file and is then moved over study.json, so study.json is replaced whole
 /// rather than partly written.
 /// </summary>
 internal static ChoiceStudyDocument Save(string root,ChoiceStudyDocument document){ if(document.SourceRelativePath!=null)Contained(root,document.SourceRelativePath); if(document.ResultRelativePath!=null)Contained(root,document.ResultRelativePath); using var guard=new FileStream(Contained(root,"study.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None); var current=Open(root); if(current.Id!=document.Id||current.Revision!=document.Revision)throw new InvalidOperationException("Lo studio è cambiato in un'altra finestra. Riaprilo prima di salvare."); Directory.CreateDirectory(Contained(root,"history")); var archived=Contained(root,$"history/study-{current.Revision:D8}.json"); if(!File.Exists(archived))File.Copy(Contained(root,"study.json"),archived); var next=document with {Revision=document.Revision+1}; var text=JsonSerializer.Serialize(next,Options); if(Encoding.UTF8.GetByteCount(text)>1048576)throw new InvalidDataException("Studio troppo grande."); var temporary=Contained(root,"study-"+Guid.NewGuid().ToString("N")+".tmp"); File.WriteAllText(temporary,text); File.Move(temporary,Contained(root,"study.json"),true); return next; }
 /// <summary>
 /// The extension check ignores case. Sources must be 1 byte to 8 MiB. The copy gets a random name,
 /// and CreateNew makes a name clash fail rather than overwrite. The hash is taken from the copy,
 /// not the original.
 /// </summary>
 internal static (string Relative,string Hash) Import(string root,string path){ var extension=Path.GetExtension(path).ToLowerInvariant(); if(extension is not(".csv"or".tsv"or".xlsx"))throw new InvalidDataException("Scegli un file CSV, TSV o XLSX."); using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read); if(input.Length<=0||input.Length>8*1024*1024)throw new InvalidDataException("La fonte deve contenere dati e non superare 8 MiB."); Directory.CreateDirectory(Contained(root,"sources")); var relative="sources/"+Guid.NewGuid().ToString("N")+extension; using(var output=new FileStream(Contained(root,relative),FileMode.CreateNew))input.CopyTo(output); return (relative,Hash(Contained(root,relative))); }
 internal static string Hash(string path){ using var stream=File.OpenRead(path); return Convert.ToHexStringLower(SHA256.HashData(stream)); }
 /// <summary>
 /// The result file is written before Save, so the document only ever points at a file that exists.
 /// The envelope records the revision the result was computed from, which is one below the revision
 /// Save returns.
 /// </summary>
 internal static ChoiceStudyDocument SaveResult(string root,ChoiceStudyDocument document,JsonObject result){ Directory.CreateDirectory(Contained(root,"results")); var relative="results/comparison-"+Guid.NewGuid().ToString("N")+".json"; var envelope=new JsonObject{["studyId"]=document.Id,["studyRevision"]=document.Revision,["form"]=document.Form.DeepClone(),["report"]=result["report"].DeepClone(),["html"]=result["html"].DeepClone()}.ToJsonString(Options); if(Encoding.UTF8.GetByteCount(envelope)>4*1024*1024)throw new InvalidDataException("Risultato troppo grande: riduci la dimensione dello studio."); File.WriteAllText(Contained(root,relative),envelope); return Save(root,document with {ResultRelativePath=relative}); }
 /// <summary>
 /// Only these three report contract versions are accepted. The 4 MiB limit matches the one
 /// SaveResult enforces.
 /// </summary>
 internal static JsonObject ReadResult(string root,string relative){ var path=Contained(root,relative); if(new FileInfo(path).Length>4*1024*1024)throw new InvalidDataException("Risultato troppo grande."); var result=JsonNode.Parse(File.ReadAllText(path))!.AsObject(); var version=result["report"]?["contractVersion"]?.GetValue<string>(); if(version is not("brasarix.choice-study.v1"or"brasarix.mobility-examples-audit.v1"or"brasarix.choice-plan.v1"))throw new InvalidDataException("Risultato non supportato."); return result; }
}
internal sealed record ChoiceStudyDocument(string ContractVersion,string Id,long Revision,string Name,string? SourceRelativePath,string? SourceSha256,JsonObject Form,string? ResultRelativePath);
internal sealed class ChoiceAuthoringRunner(string installationPath) { internal Task<JsonObject> RunAsync(JsonObject request,CancellationToken cancellationToken=default)=>Task.Run(()=>RunCoreAsync(request,cancellationToken),cancellationToken); private async Task<JsonObject> RunCoreAsync(JsonObject request,CancellationToken cancellationToken){ cancellationToken.ThrowIfCancellationRequested(); var input=request.ToJsonString(); if(Encoding.UTF8.GetByteCount(input)>1048576)throw new InvalidDataException("Operazione troppo grande: riduci il numero di coppie OD o matrici selezionate.");
 var configuration=BehaviouralRuntimeConfiguration.Load(installationPath);
 var script=Path.Combine(configuration.RuntimeDirectory,"choice_authoring.py");
 if(!File.Exists(script))throw new InvalidDataException("Il runtime del laboratorio di scelta non è installato in questa build.");
 // Linked, so the caller's cancellation, the five-minute limit or a reply over its limit stops the engine.
 using var controlled=CancellationTokenSource.CreateLinkedTokenSource(cancellationToken); controlled.CancelAfter(TimeSpan.FromMinutes(5));
 var start=new ProcessStartInfo(configuration.PythonExecutable){WorkingDirectory=configuration.RuntimeDirectory,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,UseShellExecute=false,CreateNoWindow=true,StandardOutputEncoding=Encoding.UTF8};
 // -B stops Python writing bytecode files into the runtime folder.
 start.ArgumentList.Add("-B");
 start.ArgumentList.Add(script);
 using var process=Process.Start(start)??throw new IOException("Avvio del motore non riuscito.");
 // Both readers start before stdin is written, so the engine cannot stall on a full output pipe
 // while input is still being sent. Kill(true) ends the whole process tree. An already-exited
 // process raises InvalidOperationException, which is ignored.
 using var registration=controlled.Token.Register(()=>{try{if(!process.HasExited)process.Kill(true);}catch(InvalidOperationException){}}); var output=ReadBounded(process.StandardOutput,4*1024*1024,controlled); var error=ReadBounded(process.StandardError,128*1024,controlled); await process.StandardInput.WriteAsync(input); process.StandardInput.Close(); await Task.WhenAll(output,error); await process.WaitForExitAsync(controlled.Token); var json=await output; var message=await error; if(process.ExitCode!=0)throw new InvalidOperationException("Il motore locale non ha completato l'analisi."); return JsonNode.Parse(json)?.AsObject()??throw new InvalidDataException("Risposta del motore non valida.");
 }
 /// <summary>
 /// The limit counts characters, not bytes. Passing it cancels the run, which ends the engine, so
 /// the size error is raised at once rather than after the engine blocks on a full pipe.
 /// </summary>
 private static async Task<string> ReadBounded(StreamReader reader,int maximum,CancellationTokenSource run){ var result=new StringBuilder(); var characters=new char[4096]; int count; while((count=await reader.ReadAsync(characters.AsMemory(),run.Token))>0){ if(result.Length+count>maximum){run.Cancel();throw new InvalidDataException("Risposta del motore troppo grande.");} result.Append(characters,0,count);} return result.ToString(); }}
/// <summary>
/// Factor defaults to 1, leaving values unscaled.
/// </summary>
internal sealed class ChoiceSupplyBinding{ public string SourceValue {get;set;}=""; public string Layer {get;set;}=""; public string Column {get;set;}=""; public string TargetUnit {get;set;}=""; public double Factor {get;set;}=1; }
