/*
 * Holds an async script that writes a desktop-side demand update (users, profiles and native
 * matrices) into the open map's file, plus an empty entry script.
 */
namespace BrasaRix.Desktop;

internal static class DemandModelEntry
{
    /// <summary>
    /// Returns false unless the path (compared case-insensitively) and the project id match and the
    /// local revision is exactly one behind the input, so local 4 accepts only input 5. The
    /// workspace must also be clean and idle, with no JSON editor open. After the await, the map,
    /// file, state, epoch and revision are checked again. Only matrices flagged nativeMatrix are
    /// merged.
    /// </summary>
    internal const string SynchronizeScript = """
async function(input){
  const map=typeof getBrasaRixMap==='function'?getBrasaRixMap():null;
  const native=map?.brasaRixNativeProject,state=map?.brasaRixWorkspaceSafety;
  if(!native||!state||native.projectPath.toLowerCase()!==input.path.toLowerCase()||map.brasaRixProject?.id!==input.projectId||native.revision!==input.revision-1)return false;
  const epoch=state.epoch,file=map.file;
  const safety=await getBrasaRixWorkspaceSafety();
  if(safety.workspace.dirty!==false||safety.workspace.busy||safety.workspace.pendingWrites||map.page?.formContainer?.jsonEditor?.json!=null)return false;
  if(getBrasaRixMap()!==map||map.file!==file||map.brasaRixNativeProject!==native||map.brasaRixWorkspaceSafety!==state||state.epoch!==epoch||native.revision!==input.revision-1||state.saving||state.pendingWrites)return false;
  withBrasaRixWorkspaceMetadataEdit(map,()=>{
    map.file.users=input.users;map.file.tpros=input.profiles;map.file.odmxs??={};
    for(const [id,matrix]of Object.entries(input.matrices))if(matrix.nativeMatrix)map.file.odmxs[id]=matrix;
    native.revision=input.revision;map.brasaRixProject.revision=input.revision;
  });
  try{state.projectLibrary?.rememberProject?.(map.brasaRixProject);}catch{}
  return true;
}
""";

    internal const string Script = "";
}
