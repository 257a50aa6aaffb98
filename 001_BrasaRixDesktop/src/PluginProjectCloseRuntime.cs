/*
 * Holds an async script that closes the current project only when it matches the caller's expected
 * id, revision and path and the workspace is fully saved and idle. A project with a native path is
 * released by navigating home and then running the guarded navigation with releaseSavedWorkspace.
 * An empty workspace with no id, path or revision is navigated home, and its suspended workspace
 * is then disposed directly.
 */
namespace BrasaRix.Desktop;

internal static class PluginProjectCloseRuntime
{
    /// <summary>
    /// Paths are compared after converting backslashes to slashes, dropping trailing slashes and
    /// lowercasing, so C:\P\ matches c:/p. When there is no map, the script reports alreadyClosed.
    /// The map, safety state and epoch are checked again after the safety read and after the
    /// empty-workspace navigation. A failed navigation on the saved path returns its own result
    /// with closed:false. The saved path reports closed only when releasedSavedWorkspace is true.
    /// The empty path refuses any model with nodes, links, zones or transit routes.
    /// </summary>
    internal const string Script = """
async args => {
  const fail=(code,message)=>({ok:false,error:{code,message}});
  const key=value=>typeof value==='string'?value.replaceAll('\\','/').replace(/\/+$/u,'').toLowerCase():null;
  const map=getBrasaRixMap();
  if(!map)return {ok:true,closed:true,alreadyClosed:true};
  const id=map.brasaRixProject?.id??map.file?.id??map.file?.manifest?.project_id??null;
  const native=map.brasaRixNativeProject;
  if(id!==args.expectedProjectId||(native?.revision??null)!==args.expectedRevision||key(native?.projectPath)!==key(args.projectPath))return fail('project_precondition_failed','The current project changed; reread its identity and revision.');
  const state=map.brasaRixWorkspaceSafety,epoch=state?.epoch;
  const safety=await getBrasaRixWorkspaceSafety();
  if(getBrasaRixMap()!==map||state!==map.brasaRixWorkspaceSafety||epoch!==state?.epoch)return fail('workspace_changed','The workspace changed during the close check.');
  const w=safety?.workspace;
  if(!safety?.ok||!w||!state||w.dirty!==false||w.pendingWrites!==0||w.busy!==false||state.savedEpoch!==epoch||state.saving||state.error)return fail('workspace_not_clean','Save or resolve pending work before closing the project.');
  if(native?.projectPath){
    const navigation=await executeBrasaRixAgentCommand('navigate',{destination:'home'});
    if(!navigation?.ok)return {...navigation,closed:false};
    if(typeof guardBrasaRixNavigation!=='function')return fail('workspace_release_unavailable','The guarded project release is unavailable.');
    const result=await guardBrasaRixNavigation({...args,destination:'home',requireClean:true,releaseSavedWorkspace:true},()=>navigation);
    return {...result,closed:result?.releasedSavedWorkspace===true};
  }
  const summary=getBrasaRixModelSummary();
  if(id!==null||args.projectPath!==null||args.expectedRevision!==null||summary.nodes!==0||summary.links!==0||summary.zones!==0||summary.transitRoutes!==0)return fail('workspace_not_saved','Save a nonempty workspace before closing it through the plugin.');
  const result=await executeBrasaRixAgentCommand('navigate',{destination:'home'});
  const home=app.temp?.brasaRixHome?.home;
  if(!result?.ok||home?.suspendedWorkspace?.map!==map||getBrasaRixMap()!==map||state!==map.brasaRixWorkspaceSafety||epoch!==state.epoch)return fail('workspace_changed','The empty workspace could not be released safely.');
  disposeBrasaRixWorkspace(home.suspendedWorkspace);delete home.suspendedWorkspace;
  home.returnProjectButton?.remove();home.currentProjectPanel?.remove();delete home.returnProjectButton;delete home.currentProjectPanel;
  globalThis.brasaRixWorkspacePages?.report(true);
  return {ok:true,closed:true,releasedEmptyWorkspace:true,modelChanged:false};
}
""";
}
