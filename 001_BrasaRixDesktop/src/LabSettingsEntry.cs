/*
 * Holds a script that, after the DOM loads, adds a theme picker card to the settings shell and
 * keeps it in step with the host through the WebView2 bridge. Choosing a theme posts a set message
 * to the host. A save-error reply from the host restores the reported theme and shows the error
 * text.
 */
namespace BrasaRix.Desktop;

internal static class LabSettingsEntry
{
    /// <summary>
    /// The mutation observer calls install again whenever the shell is rebuilt, and the
    /// data-lab-themes marker prevents a second card. The theme-changed and bridge listeners are
    /// registered once, at load. They update whichever select was created last and do nothing
    /// before the first install.
    /// </summary>
    internal const string Script = """
document.addEventListener('DOMContentLoaded',()=>{
  const bridge=chrome.webview;
  const text=key=>globalThis.brasaRixLocalization?.text(key)??key;
  let select, status;
  const install=()=>{
    const shell=document.querySelector('.brasarix-settings-shell');
    if(!shell||shell.querySelector('[data-lab-themes]'))return;
    const card=document.createElement('section');card.className='brasarix-settings-card';card.dataset.labThemes='true';
    const title=document.createElement('h2');title.id='brasarix-theme-title';title.textContent=text('Application theme');
    select=document.createElement('select');select.className='brasarix-settings-language';select.setAttribute('aria-labelledby',title.id);
    for(const [value,label] of [['original','BrasaRix'],['light','Light'],['dark','Dark'],['contrast','High contrast']])
      select.add(new Option(text(label),value));
    select.value=globalThis.brasaRixTheme?.current??'original';
    status=document.createElement('p');status.className='brasarix-settings-status is-error';status.setAttribute('role','alert');status.hidden=true;
    select.onchange=()=>{status.hidden=true;bridge.postMessage('desktop-lab-themes:set:'+select.value);};
    card.append(title,select,status);shell.append(card);
  };
  addEventListener('studio-theme-changed',event=>{if(select)select.value=event.detail.theme;});
  bridge.addEventListener('message',event=>{
    if(!select||event.data?.type!=='studio-theme-save-error')return;
    select.value=event.data.theme;status.textContent=event.data.message;status.hidden=false;
  });
  new MutationObserver(install).observe(document.body,{childList:true,subtree:true});install();
});
""";
}
