/*
 * Turns a JavaScript find-in-page template into runnable source. Build replaces each of the five
 * %NAME% markers in Template with a localized label, and Quote serializes each label as JSON so
 * that it lands in the script as a quoted, escaped JS string literal rather than as raw text. No
 * state is kept between calls, so each Build reads the current localization afresh. PreviewHost
 * registers the result to run on every document the preview creates, alongside its own key and
 * link relay script.
 */
using System.Text.Json;
using Zaltavik.Core.Localization;

namespace Zaltavik.App.Views;

/// <summary>
/// Ctrl+F find-in-page for the preview pane, injected into every document:
/// a small JS bar that highlights matches, steps through them with Enter/F3
/// and closes with Escape.
/// </summary>
internal static class PreviewFindScript
{
    /// <summary>
    /// The script runs only in the top window. It listens for keys in the capture phase so it sees
    /// them before page handlers. Ctrl+F builds the bar on first use, prefills it from a
    /// single-line selection shorter than 200 characters, and searches. Each search first unwraps
    /// the old marks and normalizes the text nodes, then wraps the case-insensitive matches in
    /// mark.sl-find. It skips the bar itself, script-like elements and .mermaid blocks. Steps wrap
    /// around: with 3 matches, cur 0 and step -1 gives (0-1+3)%3 = 2, and a fresh search with cur
    /// -1 and step 1 lands on 0. F3 with the bar hidden is posted to the host as key:F3.
    /// </summary>
    private const string Template = """
(function(){
if(window!==window.top)return;
var bar=null,input=null,count=null,marks=[],cur=-1;
var SKIP={SCRIPT:1,STYLE:1,SVG:1,IFRAME:1,TEXTAREA:1,NOSCRIPT:1};
function clear(){
  marks.forEach(function(m){var p=m.parentNode;if(!p)return;while(m.firstChild)p.insertBefore(m.firstChild,m);p.removeChild(m);p.normalize();});
  marks=[];cur=-1;
}
function textNodes(){
  var out=[],w=document.createTreeWalker(document.body,NodeFilter.SHOW_TEXT,{acceptNode:function(n){
    for(var e=n.parentNode;e&&e!==document.body;e=e.parentNode){
      if(e===bar||SKIP[(e.nodeName||'').toUpperCase()]||(e.classList&&e.classList.contains('mermaid')))return NodeFilter.FILTER_REJECT;
    }
    return n.nodeValue&&n.nodeValue.length?NodeFilter.FILTER_ACCEPT:NodeFilter.FILTER_REJECT;}});
  while(w.nextNode())out.push(w.currentNode);
  return out;
}
function show(){
  if(!marks.length){count.textContent=input.value?%NONE%:'';return;}
  count.textContent=(cur+1)+'/'+marks.length;
}
function go(step){
  if(!marks.length)return;
  if(cur>=0)marks[cur].classList.remove('sl-cur');
  cur=(cur+step+marks.length)%marks.length;
  marks[cur].classList.add('sl-cur');
  marks[cur].scrollIntoView({block:'center',inline:'nearest'});
  show();
}
function search(){
  clear();
  var q=input.value;
  if(!q){show();return;}
  var lq=q.toLowerCase();
  textNodes().forEach(function(n){
    var t=n.nodeValue,lt=t.toLowerCase(),i=lt.indexOf(lq);
    if(i<0)return;
    var frag=document.createDocumentFragment(),pos=0;
    while(i>=0){
      if(i>pos)frag.appendChild(document.createTextNode(t.substring(pos,i)));
      var m=document.createElement('mark');m.className='sl-find';m.textContent=t.substr(i,q.length);
      frag.appendChild(m);marks.push(m);
      pos=i+q.length;i=lt.indexOf(lq,pos);
    }
    if(pos<t.length)frag.appendChild(document.createTextNode(t.substring(pos)));
    n.parentNode.replaceChild(frag,n);
  });
  if(marks.length){cur=-1;go(1);}else show();
}
function close(){clear();if(bar)bar.style.display='none';}
function btn(label,text,fn){
  var b=document.createElement('button');b.type='button';b.textContent=text;b.title=label;b.setAttribute('aria-label',label);
  b.style.cssText='border:0;background:transparent;color:inherit;font:14px Segoe UI,sans-serif;cursor:pointer;padding:2px 7px;border-radius:4px;';
  b.addEventListener('click',fn);return b;
}
function build(){
  var st=document.createElement('style');
  st.textContent='mark.sl-find{background:#ffe066;color:#000;border-radius:2px}mark.sl-find.sl-cur{background:#ff9632;outline:1px solid #b45f06}';
  document.head.appendChild(st);
  bar=document.createElement('div');
  bar.style.cssText='position:fixed;top:8px;right:16px;z-index:2147483647;display:flex;align-items:center;gap:4px;padding:5px 8px;'+
    'background:#f3f3f3;color:#1b1b1b;border:1px solid #8a8a8a;border-radius:6px;box-shadow:0 2px 8px rgba(0,0,0,.3);font:13px Segoe UI,sans-serif;';
  input=document.createElement('input');input.type='text';input.placeholder=%PLACEHOLDER%;input.setAttribute('aria-label',%PLACEHOLDER%);
  input.style.cssText='width:170px;font:13px Segoe UI,sans-serif;padding:3px 6px;border:1px solid #8a8a8a;border-radius:4px;background:#fff;color:#000;';
  count=document.createElement('span');count.style.cssText='min-width:62px;text-align:center;color:#444;';
  input.addEventListener('input',search);
  input.addEventListener('keydown',function(e){
    if(e.key==='Enter'){e.preventDefault();go(e.shiftKey?-1:1);}
    else if(e.key==='Escape'){e.preventDefault();e.stopPropagation();close();}
  });
  bar.appendChild(input);bar.appendChild(count);
  bar.appendChild(btn(%PREVIOUS%,'↑',function(){go(-1);input.focus();}));
  bar.appendChild(btn(%NEXT%,'↓',function(){go(1);input.focus();}));
  bar.appendChild(btn(%CLOSE%,'✕',close));
  document.body.appendChild(bar);
}
function open(){
  if(!bar)build();
  var sel=getSelection&&getSelection().toString();
  bar.style.display='flex';
  if(sel&&sel.indexOf('\n')<0&&sel.length<200)input.value=sel;
  input.focus();input.select();
  search();
}
document.addEventListener('keydown',function(e){
  if(e.ctrlKey&&!e.altKey&&!e.shiftKey&&(e.key==='f'||e.key==='F')){e.preventDefault();open();}
  else if(e.key==='F3'&&!e.ctrlKey&&!e.altKey){
    e.preventDefault();
    if(bar&&bar.style.display!=='none')go(e.shiftKey?-1:1);
    else if(!e.shiftKey)window.chrome.webview.postMessage('key:F3');
  }
  else if(e.key==='Escape'&&bar&&bar.style.display!=='none'){close();}
},true);
})();
""";

    /// <returns>The script with localized UI strings baked in.</returns>
    public static string Build() => Template
        .Replace("%NONE%", Quote("preview.find.none"))
        .Replace("%PLACEHOLDER%", Quote("preview.find.placeholder"))
        .Replace("%PREVIOUS%", Quote("preview.find.previous"))
        .Replace("%NEXT%", Quote("preview.find.next"))
        .Replace("%CLOSE%", Quote("preview.find.close"));

    /// <summary>
    /// A JS string literal for a localized UI label (embedded quotes,
    /// backslashes and control characters escaped).
    /// </summary>
    private static string Quote(string key) => JsonSerializer.Serialize(Loc.T(key));
}
