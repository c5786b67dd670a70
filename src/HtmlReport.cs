/*
 * Renders the results of a ChatRun as one self-contained HTML page: fixed CSS, a header row, one
 * row per result ordered by size, and an inline script that sorts columns, toggles column widths
 * and exports CSV. Write saves the same page to a fixed report path under the home folder and to
 * the run's own folder. Open launches the fixed path, so the report it shows comes from the most
 * recent Write. Logo draws the application icon in memory.
 */
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
namespace Platzpruefer;

public static class HtmlReport
{
    /// <summary>
    /// This one fixed file is overwritten by every Write.
    /// </summary>
    public static string ReportPath => Path.Combine(FilesStore.Home, "reports", "chat-antworten.html");
    /// <summary>
    /// Every interpolated value passes through this; null becomes an empty string.
    /// </summary>
    private static string E(string? s) => WebUtility.HtmlEncode(s ?? "");
    /// <summary>
    /// Uses German number format with up to three decimals: 12.5 becomes "12,5" and 0.12345 becomes
    /// "0,123"; null becomes "nicht angegeben".
    /// </summary>
    private static string N(double? n) => n?.ToString("0.###", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) ?? "nicht angegeben";
    /// <summary>
    /// On Unix the report goes to xdg-open: Mono's shell execute of a document fails there.
    /// </summary>
    public static void Open() => Process.Start(Environment.OSVersion.Platform == PlatformID.Unix ? new ProcessStartInfo("xdg-open", $"\"{ReportPath}\"") { UseShellExecute = false } : new ProcessStartInfo(ReportPath) { UseShellExecute = true });
    public static void Write(ChatRun run)
    {
        var html = new StringBuilder("""
<!doctype html>
<html lang="de">
<head>
  <meta charset="utf-8">
  <meta name="viewport" content="width=device-width,initial-scale=1">
  <title>Platzprüfer – Antworten der Aufgaben</title>
  <style>
    body{font:16px system-ui;margin:24px;background:#f3f6fa;color:#172b43}
    table{border-collapse:collapse;width:100%;background:white}th,td{padding:12px;text-align:left;border-bottom:1px solid #ccd6e1;vertical-align:top}
    th{background:#172b43;color:white;cursor:pointer;position:sticky;top:0}pre{white-space:pre-wrap;overflow-wrap:anywhere;font:14px system-ui}
    details{min-width:250px}small{color:#526579}button{padding:8px;margin:8px} .wrap{overflow:auto}h1{font-size:26px}
  </style>
</head>
<body>
  <h1>Platzprüfer · Aufgaben-Antworten</h1>
  <p>Nur Aussagen der Aufgaben, keine neue Messung und keine Löschfreigabe. GB = 1 Milliarde Bytes.
  Unbekannt ist nicht null GB. Kategorien werden nicht zu einer garantierten Freigabesumme addiert.</p>
  <p>Spaltenüberschriften sortieren. Originalantworten können aufgeklappt werden.</p>
  <button id="widths">Optimale Breite</button>
  <button id="csv">CSV exportieren</button>
""");
        html.Append($"<p>Lauf {E(run.Id)} · {E(run.State)} · Bericht {DateTimeOffset.Now:dd.MM.yyyy HH:mm:ss}</p>");
        html.Append("<div class=wrap><table id=results><thead><tr>");
        // The script finds cells by column index, so each row must emit its eight cells in this
        // same order.
        foreach (var h in new[] { "Ordner", "Aufgabe", "Erreichbarkeit / Status", "Gesamt GB laut Antwort", "Risikolos GB laut Aufgabe", "Vielleicht GB", "Behalten GB", "Vorschläge und Originalantwort" })
            html.Append($"<th title='Zum Sortieren anklicken'>{h}</th>");
        html.Append("</tr></thead><tbody>");
        // Sort key: TotalGb if present, otherwise PreviousGiB converted to GB with the factor
        // 2^30/10^9, otherwise -1. For example, PreviousGiB 10 gives 10.737, and rows with no
        // value sort last.
        foreach (var r in run.Results.OrderByDescending(r => r.Finding?.TotalGb ?? r.Job.PreviousGiB * 1.073741824 ?? -1))
        {
            html.Append($"<tr><td>{E(r.Job.Folder)}</td><td>{E(r.Job.Title)}<br><small>{E(r.Job.ThreadId)}</small></td>" +
                $"<td>{E(r.Status)}<br><small>{E(r.Error)}<br>{r.FinishedUtc?.ToLocalTime():dd.MM.yyyy HH:mm}</small></td>");
            // data-number uses invariant culture so JavaScript's Number can parse it, and missing
            // values become -1. The visible text keeps the German format.
            foreach (var n in new[] { r.Finding?.TotalGb, r.Finding?.SafeGb, r.Finding?.MaybeGb, r.Finding?.KeepGb }) html.Append($"<td data-number='{n?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "-1"}'>{N(n)}</td>");
            // The raw answer sits in a pre element, so its line breaks survive; each proposal is
            // encoded separately.
            html.Append($"<td><details><summary>Vorschläge / Antwort lesen</summary><p><b>Risikolos laut Aufgabe:</b> {E(r.Finding?.SafeProposal)}</p><p><b>Vielleicht:</b> {E(r.Finding?.MaybeProposal)}</p><p><b>Behalten:</b> {E(r.Finding?.KeepProposal)}</p><p><b>Unsicherheit:</b> {E(r.Finding?.Caveats)}</p><p>{E(r.Job.Note)}</p><pre>{E(r.Answer)}</pre></details></td></tr>");
        }
        // The widths button saves and restores the inline widths. CSV doubles inner quotes,
        // separates with semicolons, includes the header row and starts with a UTF-8 BOM. Sorting
        // starts descending and flips direction on each click, comparing data-number if present
        // and German text order otherwise.
        html.Append("""
  </tbody></table></div>
  <script>
    let oldWidths=null;
    document.querySelector('#widths').onclick=()=>{
      const heads=[...document.querySelectorAll('th')];
      if(oldWidths===null){oldWidths=heads.map(h=>h.style.width);heads.forEach(h=>h.style.width='12.5%');document.querySelector('#widths').textContent='Reset';}
      else{heads.forEach((h,i)=>h.style.width=oldWidths[i]);oldWidths=null;document.querySelector('#widths').textContent='Optimale Breite';}
    };
    document.querySelector('#csv').onclick=()=>{
      const value=[...document.querySelectorAll('tr')].map(r=>[...r.cells].map(c=>'"'+c.textContent.replaceAll('"','""')+'"').join(';')).join('\r\n');
      const url=URL.createObjectURL(new Blob(['\ufeff'+value],{type:'text/csv;charset=utf-8'}));const a=document.createElement('a');a.href=url;a.download='aufgaben-antworten.csv';a.click();setTimeout(()=>URL.revokeObjectURL(url),1000);
    };
    document.querySelectorAll('th').forEach((h,i)=>h.onclick=()=>{
      const body=document.querySelector('tbody');const dir=h.dataset.dir==='down'?1:-1;
      h.dataset.dir=dir===1?'up':'down';
      [...body.rows].sort((a,b)=>{
        const x=a.cells[i],y=b.cells[i];
        return dir*(x.dataset.number!==undefined?Number(x.dataset.number)-Number(y.dataset.number):x.textContent.localeCompare(y.textContent,'de'));
      }).forEach(r=>body.append(r));
    });
  </script>
</body>
</html>
""");
        // One directory creation covers both the fixed report and any later Open.
        Directory.CreateDirectory(Path.GetDirectoryName(ReportPath)!);
        File.WriteAllText(ReportPath, html.ToString(), Encoding.UTF8);
        // Saves the same HTML as report.html in the run's folder, creating that folder first.
        var runPath = Path.Combine(FilesStore.RunDir(run), "report.html"); Directory.CreateDirectory(Path.GetDirectoryName(runPath)!); File.WriteAllText(runPath, html.ToString(), Encoding.UTF8);
    }
}

public static class Logo
{
    [DllImport("user32.dll")] private static extern bool DestroyIcon(nint handle);
    /// <summary>
    /// Draws a 64×64 bitmap with three shrinking teal bars and a gold check mark on a dark
    /// background.
    /// </summary>
    public static System.Drawing.Icon Create()
    {
        using var bmp = new Bitmap(64, 64); using var g = Graphics.FromImage(bmp); g.Clear(Color.FromArgb(23, 43, 67));
        using var brush = new SolidBrush(Color.FromArgb(40, 199, 177)); g.FillRectangle(brush, 10, 12, 40, 7); g.FillRectangle(brush, 10, 25, 30, 7); g.FillRectangle(brush, 10, 38, 20, 7);
        using var pen = new Pen(Color.Gold, 5); g.DrawLines(pen, new Point[] { new(32, 47), new(41, 56), new(58, 34) });
        // GetHicon creates an unmanaged icon handle that Icon.FromHandle does not take ownership
        // of. The clone is returned and the handle is destroyed in finally.
        nint handle = bmp.GetHicon();
        try { return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(handle).Clone(); }
        finally { DestroyIcon(handle); }
    }
}
