/*
 * Builds a self-contained HTML page for a rule-expression editor dialog, together with the list of
 * project references that the page offers for insertion. Build serializes the function catalog
 * JSON (read from a file, or a built-in fallback), the reference list and the starting expression.
 * It splices them as JavaScript constants between two fixed text blocks that hold the markup,
 * styles and script. In the page the user edits the expression in a textarea, and the page checks
 * only bracket balance. The page reports back by posting JSON strings through
 * chrome.webview.postMessage, the WebView2 host channel. BuildCatalog turns project entities into
 * CatalogRef entries sorted by kind and path, ready to pass into Build.
 */
using System.Text.Json;
using Cpq.Core.Capture;

namespace Cpq.Cad;

internal static class RuleBuilderHtml
{
    /// <summary>
    /// Camel-case naming only affects member names. The anonymous catalog objects in Build already
    /// use lowercase names, so the script receives the keys kind, path, label and hint.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    /// <summary>Собирает HTML диалога редактора правил (мышь + Ctrl+Enter).</summary>
    public static string Build(
        string initialExpression,
        IReadOnlyList<RuleBuilderHtml.CatalogRef> catalog,
        string? functionsJson = null)
    {
        // A caller-supplied string is appended as-is, without parsing. The script expects an
        // object with categories and functions arrays, and reads name, label, category, signature,
        // description and insert from each function.
        var fnJson = functionsJson ?? LoadFunctionsJson();
        // Each CatalogRef is projected onto an anonymous object, so REFS in the page is an array
        // of {kind, path, label, hint}.
        var catJson = JsonSerializer.Serialize(
            catalog.Select(c => new { kind = c.Kind, path = c.Path, label = c.Label, hint = c.Hint }),
            JsonOpts);
        // Serializing a string yields a quoted JavaScript string literal with escapes. A null
        // expression becomes "", so the page starts with an empty rule and shows "null" as the
        // result.
        var initialJs = JsonSerializer.Serialize(initialExpression ?? "");

        // The capacity is only a starting size: the function JSON plus room for the fixed markup
        // and script. The builder still grows if more is needed.
        var sb = new System.Text.StringBuilder(fnJson.Length + 12_000);
        // The first block ends with an open script tag, so the constants appended next become the
        // first statements of the script.
        sb.Append("""
<!DOCTYPE html>
<html lang="ru"><head>
<meta charset="UTF-8"/>
<meta name="viewport" content="width=device-width, initial-scale=1"/>
<title>Редактор правил</title>
<style>
:root{
  --text:#1c1917; --muted:#57534e; --border:#e7e5e4; --surface:#ffffff;
  --bg:#f5f5f4; --cta:#b45309; --ok-bg:#ecfdf5; --bad-bg:#fef2f2;
  --ok:#065f46; --bad:#991b1b;
}
*{box-sizing:border-box}
html,body{margin:0;height:100%;font-family:"Segoe UI",system-ui,sans-serif;color:var(--text);background:var(--bg)}
.wrap{display:flex;flex-direction:column;height:100%;overflow:hidden;border:1px solid var(--border);border-radius:12px;background:var(--surface);margin:0}
header{display:flex;flex-wrap:wrap;align-items:center;gap:8px;padding:8px 12px;border-bottom:1px solid var(--border)}
header h1{margin:0 auto 0 0;font-size:14px;font-weight:600}
.btn{border:1px solid var(--border);background:#fff;border-radius:8px;padding:5px 10px;font-size:12px;cursor:pointer;color:var(--text)}
.btn:hover{border-color:var(--cta)}
.btn.active{box-shadow:0 0 0 1px var(--cta)}
.btn.primary{background:var(--cta);color:#fff;border-color:var(--cta)}
.btn.ghost{border:none;background:transparent;color:var(--muted)}
.ops{display:flex;flex-wrap:wrap;gap:4px;padding:6px 8px;border-bottom:1px solid var(--border);background:#f8fafc}
.ops button{font-family:ui-monospace,Consolas,monospace;font-size:12px;padding:2px 8px;border:1px solid var(--border);background:#fff;border-radius:4px;cursor:pointer}
.ops button:hover{border-color:var(--cta)}
.main{display:grid;grid-template-columns:minmax(0,1fr) 17rem;flex:1;min-height:0}
.editor{display:flex;flex-direction:column;min-height:0;border-right:1px solid var(--border)}
textarea{flex:1;min-height:12rem;resize:none;border:0;padding:12px;font-family:ui-monospace,Consolas,monospace;font-size:13px;line-height:1.5;outline:none}
textarea.ok{background:color-mix(in srgb, var(--surface) 92%, #16a34a)}
textarea.bad{background:color-mix(in srgb, var(--surface) 90%, #dc2626)}
.fnhelp{border-top:1px solid var(--border);background:#f8fafc;padding:8px 12px;font-size:12px}
.fnhelp .sig{font-family:ui-monospace,Consolas,monospace;font-weight:600;color:var(--cta)}
.fnhelp .desc{color:var(--muted);margin-top:2px}
.result{border-top:1px solid var(--border);padding:8px 12px;font-family:ui-monospace,Consolas,monospace;font-size:12px}
.result.ok{background:var(--ok-bg);color:var(--ok)}
.result.bad{background:var(--bad-bg);color:var(--bad)}
aside{overflow:auto;background:#f8fafc;padding:8px;min-height:0}
.pane-title{font-size:11px;font-weight:700;text-transform:uppercase;letter-spacing:.04em;color:var(--muted);margin:0 0 6px}
input.search{width:100%;border:1px solid var(--border);border-radius:8px;padding:6px 8px;font-size:12px;margin-bottom:6px}
.cat-btn{display:flex;width:100%;justify-content:space-between;align-items:center;border:0;background:transparent;padding:6px 8px;font-size:11px;font-weight:600;text-transform:uppercase;color:var(--muted);cursor:pointer;border-radius:6px}
.cat-btn:hover{background:#fff}
.fn-item,.ref-item{display:block;width:100%;text-align:left;border:1px solid transparent;background:#fff;border-radius:8px;padding:6px 8px;margin:2px 0;cursor:pointer}
.fn-item:hover,.ref-item:hover,.fn-item.sel{border-color:var(--cta)}
.fn-item .lab{font-family:ui-monospace,Consolas,monospace;color:var(--cta);font-size:12px}
.fn-item .sig{display:block;font-size:10px;color:var(--muted);white-space:nowrap;overflow:hidden;text-overflow:ellipsis}
.ref-item .p{font-family:ui-monospace,Consolas,monospace;font-size:12px;color:var(--cta)}
.ref-item .h{font-size:10px;color:var(--muted)}
.kind{display:inline-block;font-size:9px;text-transform:uppercase;color:var(--muted);margin-right:4px}
footer{border-top:1px solid var(--border);padding:6px 12px;font-size:10px;color:var(--muted)}
@media (max-width:900px){.main{grid-template-columns:1fr}}
</style>
</head><body>
<div class="wrap">
<header>
  <h1>Редактор правил</h1>
  <button type="button" class="btn" id="tabFn"></button>
  <button type="button" class="btn" id="tabCat">Каталог</button>
  <button type="button" class="btn ghost" id="btnClear">Очистить</button>
  <button type="button" class="btn ghost" id="btnCancel">Отмена</button>
  <button type="button" class="btn primary" id="btnApply">Применить</button>
</header>
<div class="ops" id="ops"></div>
<div class="main">
  <div class="editor">
    <textarea id="rule" spellcheck="false" placeholder="If(ui.width > 100, ui.width, const.minWidth)"></textarea>
    <div class="fnhelp" id="fnHelp" hidden>
      <div class="sig" id="fnSig"></div>
      <div class="desc" id="fnDesc"></div>
    </div>
    <div class="result ok" id="result" role="status">Результат: null</div>
  </div>
  <aside>
    <div id="sideFn">
      <p class="pane-title">Функции</p>
      <input class="search" id="q" placeholder="Поиск функций…"/>
      <div id="fnList"></div>
    </div>
    <div id="sideCat" hidden>
      <p class="pane-title">Каталог</p>
      <input class="search" id="qCat" placeholder="Поиск const / var / ui…"/>
      <div id="catList"></div>
    </div>
  </aside>
</div>
</div>
<script>
""");
        // CATALOG must be declared before the second script block, which reads it at load. The
        // first two categories start expanded, and the functions tab label shows the total
        // function count.
        sb.Append("const CATALOG=");
        sb.Append(fnJson);
        // When REFS is empty, the catalog pane shows a prompt instead of entries. When it has more
        // than two entries, the catalog tab is the one shown first.
        sb.Append(";\nconst REFS=");
        sb.Append(catJson);
        // rule holds the current expression text. The script copies it into the textarea, updates
        // it on typing, clearing and insertion, and sends it with the apply message.
        sb.Append(";\nlet rule=");
        sb.Append(initialJs);
        sb.Append(";\n");
        // insertText replaces the current selection and places the caret with caretForInsert. For
        // example, inserting "If(, , )" finds "(," at index 2 and sets the caret at 3, just inside
        // the bracket. For a table Lookup the '("' at index 6 puts the caret at 8, inside the
        // quotes. balanceOk counts brackets outside single or double quotes and fails as soon as
        // the count goes negative. So If(a,')') passes while ")(" fails. Only this balance check
        // decides the ok or bad colouring.
        sb.Append("""
const OPERATORS=[
  {label:'&',insert:' & ',title:'Склеить'},
  {label:'+',insert:' + ',title:'Сложить'},
  {label:'-',insert:' - ',title:'Вычесть'},
  {label:'*',insert:' * ',title:'Умножить'},
  {label:'/',insert:' / ',title:'Разделить'},
  {label:'==',insert:' == ',title:'Равно'},
  {label:'!=',insert:' != ',title:'Не равно'},
  {label:'<',insert:' < ',title:'Меньше'},
  {label:'>',insert:' > ',title:'Больше'},
  {label:'&&',insert:' && ',title:'И'},
  {label:'||',insert:' || ',title:'Или'},
  {label:'!',insert:'!',title:'Не'},
  {label:'()',insert:'()',title:'Скобки'}
];
const ta=document.getElementById('rule');
const resultEl=document.getElementById('result');
const fnHelp=document.getElementById('fnHelp');
const fnSig=document.getElementById('fnSig');
const fnDesc=document.getElementById('fnDesc');
const tabFn=document.getElementById('tabFn');
const tabCat=document.getElementById('tabCat');
const sideFn=document.getElementById('sideFn');
const sideCat=document.getElementById('sideCat');
const fnList=document.getElementById('fnList');
const catList=document.getElementById('catList');
const qEl=document.getElementById('q');
let side='functions';
let selectedFn=null;
const openCats={};
(CATALOG.categories||[]).forEach((c,i)=>{openCats[c]=i<2;});
tabFn.textContent='Функции ('+((CATALOG.functions||[]).length)+')';

function post(msg){
  try{
    if(window.chrome&&chrome.webview&&chrome.webview.postMessage)
      chrome.webview.postMessage(JSON.stringify(msg));
  }catch(_){}
}
function caretForInsert(insert){
  const emptyParen=insert.indexOf('()');
  if(emptyParen>=0) return emptyParen+1;
  const openComma=insert.indexOf('(,');
  if(openComma>=0) return openComma+1;
  const openQuote=insert.indexOf('("');
  if(openQuote>=0) return openQuote+2;
  const open=insert.indexOf('(');
  if(open>=0) return open+1;
  return insert.length;
}
function insertText(text){
  const start=ta.selectionStart??rule.length;
  const end=ta.selectionEnd??rule.length;
  const before=rule.slice(0,start);
  const after=rule.slice(end);
  rule=before+text+after;
  ta.value=rule;
  const caret=before.length+caretForInsert(text);
  ta.focus();
  ta.setSelectionRange(caret,caret);
  refreshDiag();
}
function balanceOk(s){
  let n=0,q=false,qq=false;
  for(let i=0;i<s.length;i++){
    const ch=s[i];
    if(ch==="'"&&!qq){q=!q;continue;}
    if(ch==='"'&&!q){qq=!qq;continue;}
    if(q||qq) continue;
    if(ch==='(') n++;
    else if(ch===')'){n--; if(n<0) return false;}
  }
  return n===0;
}
function refreshDiag(){
  const t=rule.trim();
  ta.className=balanceOk(rule)?'ok':'bad';
  resultEl.className='result '+(balanceOk(rule)?'ok':'bad');
  if(!t){
    resultEl.innerHTML='<span style="font-family:Segoe UI,sans-serif;font-weight:600">Результат: </span>null';
    return;
  }
  if(!balanceOk(rule)){
    resultEl.innerHTML='<span style="font-family:Segoe UI,sans-serif;font-weight:600">Ошибка: </span>несбалансированные скобки';
    return;
  }
  resultEl.innerHTML='<span style="font-family:Segoe UI,sans-serif;font-weight:600">Результат: </span>'+
    '(синтаксис OK)';
}
function renderOps(){
  const ops=document.getElementById('ops');
  ops.innerHTML='';
  OPERATORS.forEach(op=>{
    const b=document.createElement('button');
    b.type='button'; b.textContent=op.label; b.title=op.title;
    b.onclick=()=>insertText(op.insert);
    ops.appendChild(b);
  });
}
function renderFns(){
  const q=(qEl.value||'').trim().toLowerCase();
  fnList.innerHTML='';
  (CATALOG.categories||[]).forEach(cat=>{
    const items=(CATALOG.functions||[]).filter(fn=>{
      if(fn.category!==cat) return false;
      if(!q) return true;
      return (fn.label||'').toLowerCase().includes(q)||
        (fn.signature||'').toLowerCase().includes(q)||
        (fn.description||'').toLowerCase().includes(q);
    });
    if(q&&items.length===0) return;
    const wrap=document.createElement('div');
    const btn=document.createElement('button');
    btn.type='button'; btn.className='cat-btn';
    const open=!!openCats[cat];
    btn.innerHTML='<span>'+esc(cat)+' ('+items.length+')</span><span>'+(open?'▾':'▸')+'</span>';
    btn.onclick=()=>{openCats[cat]=!openCats[cat]; renderFns();};
    wrap.appendChild(btn);
    if(open){
      items.forEach(fn=>{
        const b=document.createElement('button');
        b.type='button';
        b.className='fn-item'+(selectedFn&&selectedFn.name===fn.name?' sel':'');
        b.title=(fn.signature||'')+'\n'+(fn.description||'');
        b.innerHTML='<span class="lab">'+esc(fn.label)+'</span><span class="sig">'+esc(fn.signature)+'</span>';
        b.onclick=()=>{
          selectedFn=fn;
          fnHelp.hidden=false;
          fnSig.textContent=fn.signature||'';
          fnDesc.textContent=fn.description||'';
          insertText(fn.insert||'');
          renderFns();
        };
        wrap.appendChild(b);
      });
    }
    fnList.appendChild(wrap);
  });
}
function renderRefs(){
  catList.innerHTML='';
  if(!REFS||!REFS.length){
    catList.innerHTML='<p style="font-size:12px;color:var(--muted)">Нет сущностей проекта. Получите проект с веб (вкладка Проект → Получить…) и откройте редактор снова.</p>';
    return;
  }
  const q=((document.getElementById('qCat')||{}).value||'').trim().toLowerCase();
  const KIND_LABEL={ui:'UI',const:'Константы',var:'Переменные',table:'Таблицы',macro:'Макросы'};
  const order=['const','var','table','ui','macro'];
  const groups={};
  REFS.forEach(item=>{
    if(q){
      const blob=((item.path||'')+' '+(item.label||'')+' '+(item.hint||'')+' '+(item.kind||'')).toLowerCase();
      if(!blob.includes(q)) return;
    }
    const k=(item.kind||'ui');
    (groups[k]=groups[k]||[]).push(item);
  });
  const keys=Object.keys(groups).sort((a,b)=>{
    const ia=order.indexOf(a), ib=order.indexOf(b);
    return (ia<0?99:ia)-(ib<0?99:ib) || a.localeCompare(b);
  });
  if(keys.length===0){
    catList.innerHTML='<p style="font-size:12px;color:var(--muted)">Ничего не найдено.</p>';
    return;
  }
  keys.forEach(k=>{
    const title=document.createElement('p');
    title.className='pane-title';
    title.style.marginTop='8px';
    title.textContent=(KIND_LABEL[k]||k)+' ('+groups[k].length+')';
    catList.appendChild(title);
    groups[k].forEach(item=>{
      const b=document.createElement('button');
      b.type='button'; b.className='ref-item';
      b.innerHTML='<span class="p">'+esc(item.path||'')+'</span>'+
        (item.hint?'<div class="h">'+esc(item.label||'')+' · '+esc(item.hint)+'</div>':
          (item.label&&item.label!==item.path?'<div class="h">'+esc(item.label)+'</div>':''));
      b.onclick=()=>{
        const insert=(item.kind==='table')
          ? ('Lookup("'+String(item.path||'').replace(/^table\./,'')+'", "", , "")')
          : (item.path||'');
        insertText(insert);
      };
      catList.appendChild(b);
    });
  });
}
function setSide(s){
  side=s;
  tabFn.classList.toggle('active',s==='functions');
  tabCat.classList.toggle('active',s==='catalog');
  sideFn.hidden=s!=='functions';
  sideCat.hidden=s!=='catalog';
}
function esc(s){
  return String(s??'').replace(/[&<>"']/g,c=>({ '&':'&amp;','<':'&lt;','>':'&gt;','"':'&quot;',"'":'&#39;' }[c]));
}
ta.value=rule;
ta.oninput=()=>{rule=ta.value; refreshDiag();};
qEl.oninput=()=>{
  if((qEl.value||'').trim())
    (CATALOG.categories||[]).forEach(c=>openCats[c]=true);
  renderFns();
};
const qCat=document.getElementById('qCat');
if(qCat) qCat.oninput=()=>renderRefs();
tabFn.onclick=()=>setSide('functions');
tabCat.onclick=()=>setSide('catalog');
document.getElementById('btnClear').onclick=()=>{rule=''; ta.value=''; refreshDiag();};
document.getElementById('btnCancel').onclick=()=>post({type:'cancel'});
document.getElementById('btnApply').onclick=()=>post({type:'apply',expression:rule});
window.addEventListener('keydown',e=>{
  if(e.key==='Escape'){e.preventDefault(); post({type:'cancel'});}
  if((e.ctrlKey||e.metaKey)&&e.key==='Enter'){e.preventDefault(); post({type:'apply',expression:rule});}
});
renderOps(); renderFns(); renderRefs();
setSide((REFS&&REFS.length>2)?'catalog':'functions');
refreshDiag();
ta.focus();
post({type:'ready'});
</script>
</body></html>
""");
        // Once set up, the page posts {type:'ready'}. It posts {type:'apply', expression} on the
        // apply button or Ctrl/Cmd+Enter, and {type:'cancel'} on the cancel button or Escape.
        return sb.ToString();
    }

    /// <summary>Каталог ссылок для подсказки в диалоге (вкладка «Каталог»).</summary>
    public static List<RuleBuilderHtml.CatalogRef> BuildCatalog(IEnumerable<ProjectEntityRef> entities)
    {
        // Entries are collected unsorted here; the sort at the end fixes the final order.
        var list = new List<RuleBuilderHtml.CatalogRef>();

        // Two synthetic page-size references are added unless
        // RuleBuilderCatalog.SkipSyntheticPageSize returns true. That call receives entities
        // before the null guard below.
        if (!RuleBuilderCatalog.SkipSyntheticPageSize(entities))
        {
            list.Add(new RuleBuilderHtml.CatalogRef("ui", "ui.PageWidth", "Ширина страницы", "системный"));
            list.Add(new RuleBuilderHtml.CatalogRef("ui", "ui.PageHeight", "Высота страницы", "системный"));
        }

        // A null entity sequence is treated as empty, leaving only the synthetic entries, if any.
        foreach (var e in entities ?? Enumerable.Empty<ProjectEntityRef>())
        {
            // Kind is trimmed and lower-cased, so " UI " and "Ui" both fall into the ui case.
            var kind = (e.Kind ?? "").Trim().ToLowerInvariant();
            switch (kind)
            {
                // Entities with no kind, or with kind settings or entity, produce no references at
                // all.
                case "":
                case "settings":
                case "entity":
                    continue;
            }

            // The name prefers Name, then Label, then Id, while the caption prefers Label first.
            // For example, Name "", Label "Width" and Id "w1" give name "Width" and caption
            // "Width". Entities whose three fields are all blank are skipped.
            var name = FirstNonEmpty(e.Name, e.Label, e.Id);
            if (string.IsNullOrWhiteSpace(name)) continue;
            // The ?? fallback never applies in practice: caption draws on the same three values as
            // name, which was already checked to be non-blank.
            var caption = FirstNonEmpty(e.Label, e.Name, e.Id) ?? name;

            switch (kind)
            {
                case "const":
                    // Constants and variables get a prefixed path such as const.Name, and carry
                    // the entity Id as their hint.
                    list.Add(new RuleBuilderHtml.CatalogRef("const", "const." + name, caption, e.Id));
                    break;
                case "var":
                    list.Add(new RuleBuilderHtml.CatalogRef("var", "var." + name, caption, e.Id));
                    break;
                case "table":
                    // Tables keep the bare name as their path, so the page's Lookup insert has no
                    // "table." prefix to strip. Clicking a table inserts Lookup("Name", "", , "").
                    list.Add(new RuleBuilderHtml.CatalogRef("table", name, caption, "Lookup(\"" + name + "\", …)"));
                    break;
                case "macro":
                    list.Add(new RuleBuilderHtml.CatalogRef("macro", name, caption, e.Id));
                    break;
                // Each ui entity yields 14 references: the ui. value path, three suffixed forms
                // (Return, Visible, Enabled) and two spellings for each of the five layout
                // properties.
                case "ui":
                    list.Add(new RuleBuilderHtml.CatalogRef("ui", "ui." + name, caption, "значение (Return)"));
                    list.Add(new RuleBuilderHtml.CatalogRef("ui", name + "Return", name + "Return", "DriveWorks Direct · " + "Return"));
                    list.Add(new RuleBuilderHtml.CatalogRef("ui", name + "Visible", name + "Visible", "DriveWorks Direct · " + "Visible"));
                    list.Add(new RuleBuilderHtml.CatalogRef("ui", name + "Enabled", name + "Enabled", "DriveWorks Direct · " + "Enabled"));

                    // For a control named Width, this loop adds ui.Width.Left and Width.Left, then
                    // the same pair for Top, Width, Height and CaptionWidth. The hint marks which
                    // naming style each entry belongs to.
                    string[] layoutProps = ["Left", "Top", "Width", "Height", "CaptionWidth"];
                    foreach (var prop in layoutProps)
                    {
                        list.Add(new RuleBuilderHtml.CatalogRef("ui", "ui." + name + "." + prop, name + "." + prop, "макет"));
                        list.Add(new RuleBuilderHtml.CatalogRef("ui", name + "." + prop, name + "." + prop, "DriveWorks Hierarchical"));
                    }
                    break;
                // Kinds not listed above keep their lower-cased kind as the path prefix, and sort
                // after all known kinds.
                default:
                    list.Add(new RuleBuilderHtml.CatalogRef(kind, kind + "." + name, caption, e.Id));
                    break;
            }
        }

        // Kinds are ranked const, var, table, ui, macro, then everything else. Within a kind,
        // entries are ordered by path, ignoring case. OrderBy is stable, so entries with equal
        // paths keep their insertion order. The page groups by kind again using the same ranking.
        return list
            .OrderBy(c => c.Kind switch
            {
                "const" => 0,
                "var" => 1,
                "table" => 2,
                "ui" => 3,
                "macro" => 4,
                _ => 9
            })
            .ThenBy(c => c.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed. Returns null when every
    /// value is blank or when no values are passed.
    /// </summary>
    private static string? FirstNonEmpty(params string?[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        }
        return null;
    }

    /// <summary>
    /// Tries each candidate path in order and returns the first file that exists, read as UTF-8.
    /// Any exception is swallowed, and the loop moves on to the next path.
    /// </summary>
    public static string LoadFunctionsJson()
    {
        foreach (var path in CandidateAssetPaths())
        {
            try
            {
                if (File.Exists(path))
                    return File.ReadAllText(path, System.Text.Encoding.UTF8);
            }
            catch { /* ignore */ }
        }

        // When no asset file is found, a minimal catalog is used: two categories and one If
        // function, whose insert text "If(, , )" puts the caret inside the bracket.
        return """
        {"categories":["Логика","Математика"],"functions":[{"name":"if","label":"If","category":"Логика","signature":"If(Condition, TrueValue, FalseValue)","description":"Условие.","insert":"If(, , )"}]}
        """;
    }

    /// <summary>
    /// Candidates are checked in this order: an Assets folder under the application base directory,
    /// the base directory itself, then an Assets folder three levels above it. The third path is
    /// normalized with GetFullPath.
    /// </summary>
    private static IEnumerable<string> CandidateAssetPaths()
    {
        var baseDir = AppContext.BaseDirectory;
        yield return Path.Combine(baseDir, "Assets", "rule-functions.json");
        yield return Path.Combine(baseDir, "rule-functions.json");
        var fromOutput = Path.GetFullPath(Path.Combine(baseDir, "..", "..", "..", "Assets", "rule-functions.json"));
        yield return fromOutput;
    }

    /// <summary>
    /// Kind selects the group and the click behaviour in the page. Path is the text inserted into
    /// the rule, Label is the caption and Hint is the secondary line. Being a record struct, two
    /// entries with equal fields compare equal.
    /// </summary>
    internal readonly record struct CatalogRef(string Kind, string Path, string Label, string Hint);
}
