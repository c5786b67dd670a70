/*
 * A Windows Forms window that shows the saved jobs in an editable grid and uses them to start,
 * resume, reload or re-read chat runs. Each button on the top bar runs an async action. One
 * cancellation source also serves as the "run active" flag, so the other actions refuse to start
 * while it is set, and closing is blocked. Start saves the jobs, orders them into a new run and
 * hands it to Execute. Execute disables the grid, awaits the engine, then clears the flag and
 * opens the report. The mapping assistant fetches a catalog over RPC, saves it and refills the job
 * list in place.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Platzpruefer;
public sealed class MainForm : Form
{
    readonly DataGridView grid = new() { Dock = DockStyle.Fill, AutoGenerateColumns = true };
    readonly TextBox log = new() { Dock = DockStyle.Bottom, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Height = 140 };
    readonly FlowLayoutPanel bar = new() { Dock = DockStyle.Top, Height = 82, AutoSize = false };
    /// <summary>
    /// cancel is non-null only while Execute awaits the engine, and every other action checks it as
    /// the busy flag. run is set by Start or LoadRun and is required by Resume and RefreshAnswers.
    /// </summary>
    CancellationTokenSource? cancel; ChatRun? run; readonly BindingList<ChatJob> jobs;
    public MainForm()
    {
        Text="Platzprüfer 2.1.1 – Aufgaben-Antworten"; Width=1320; Height=760; StartPosition=FormStartPosition.CenterScreen; Icon = Logo.Create(); Font=new Font("Segoe UI",10); BackColor=Color.White;
        // jobs is the grid's data source, so edits made in the grid change these job objects
        // directly.
        jobs = new BindingList<ChatJob>(FilesStore.LoadJobs());
        grid.DataSource = jobs; Controls.Add(grid); Controls.Add(log); Controls.Add(bar);
        grid.AllowUserToOrderColumns = true;
        // Set once the form is shown: Mono's DataGridView autosizes bound columns before their rows have cells.
        Shown += (_, _) => grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.True;
        // Header texts are assigned by column position after every binding pass. If the grid has
        // fewer columns than names, only that many columns are renamed.
        grid.DataBindingComplete += (_, _) =>
        {
            string[] headers = { "Befragen", "Ordner", "Aufgabe", "Thread-ID", "Frühere GiB (Sortierung)", "Hinweis" };
            for (int i = 0; i < Math.Min(headers.Length, grid.Columns.Count); i++) grid.Columns[i].HeaderText = headers[i];
        };
        // widths holds the column widths saved on the first click. Null means auto-size mode is
        // active and the next click computes optimal widths. Non-null means the next click
        // restores the saved widths.
        int[]? widths = null;
        Button widthButton = new() { Text = "Optimale Breite", AutoSize = true };
        widthButton.Click += (_, _) =>
        {
            if (widths == null)
            {
                widths = grid.Columns.Cast<DataGridViewColumn>().Select(h => h.Width).ToArray();
                grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                // Preferred widths are clamped to 80–320. A preferred 500 becomes 320 and a
                // preferred 40 becomes 80. AutoResizeColumn measures them: Mono's GetPreferredWidth is always 0.
                foreach (DataGridViewColumn c in grid.Columns) { grid.AutoResizeColumn(c.Index, DataGridViewAutoSizeColumnMode.AllCells); c.Width = Math.Min(320, Math.Max(80, c.Width)); }
                widthButton.Text = "Reset";
            }
            else { for (int i = 0; i < widths.Length; i++) grid.Columns[i].Width = widths[i]; widths = null; widthButton.Text = "Optimale Breite"; }
        };
        bar.Controls.Add(widthButton);
        // Stopping only signals the token. The run ends when the engine observes it, and Execute's
        // finally block then clears the busy flag.
        Add("Starten", Start); Add("Lauf laden", LoadRun); Add("Fortsetzen", Resume); Add("Antworten nachlesen", RefreshAnswers); Add("Anhalten", () => { cancel?.Cancel(); Log("Anhalten angefordert. Ungeklärte Antworten vor Fortsetzung nachlesen."); return Task.CompletedTask; }); Add("Webseite öffnen", () => { HtmlReport.Open(); return Task.CompletedTask; }); Add("Aufgaben-Katalog", Catalog); Add("Zuordnungsassistent", Map); Add("Info", () => { MessageBox.Show("Platzprüfer 2.1.1\nLokale Aufgaben-Beratung. Keine Löschfunktion.\nMindestens 10 Minuten zwischen Sendestarts; auf jede Antwort wird gewartet.\nUnbekannte Mengen bleiben unbekannt.\nCodex-Anmeldung und Internet erforderlich. Verbrauch wie normale Aufgaben.\nKeine Garantie für risikoloses Löschen.\nKontakt: webmaster@mail.example", "Info"); return Task.CompletedTask; });
        Log("Auswahl und Zuordnung prüfen. Kein automatischer Start. Zehn Minuten Mindestabstand; bei laufender Antwort länger. CLI: chats.");
        // While a run is active, closing is cancelled, so the window cannot go away with the
        // engine still running.
        FormClosing += (_, e) => { if (cancel != null) { e.Cancel = true; MessageBox.Show("Bitte zuerst Anhalten und das Ende abwarten."); } };
        // On first show with no jobs, the user is offered the mapping assistant. Catalog errors
        // are logged and shown rather than escaping the event handler.
        Shown += async (_, _) => { if (jobs.Count == 0 && MessageBox.Show(this, "Noch keine Ordner zugeordnet. Jetzt den Zuordnungsassistenten öffnen?", "Erster Start", MessageBoxButtons.YesNo) == DialogResult.Yes) try { await Map(); } catch (Exception ex) { Log(ex.Message); MessageBox.Show(this, ex.Message, "Katalog nicht erreichbar"); } };
    }
    void Add(string label, Func<Task> action)
    {
        Button b = new() { Text = label, AutoSize = true };
        // The click handler is async void, so this try/catch is what keeps an action's exception
        // from reaching the message loop.
        b.Click += async (_, _) => { try { await action(); } catch (Exception ex) { Log("Fehler: " + ex.Message); MessageBox.Show(ex.Message, "Platzprüfer"); } };
        bar.Controls.Add(b);
    }
    void Log(string message)
    {
        // Engine callbacks may call Log from other threads. Those calls are re-posted to the UI
        // thread, so the text box is only touched there.
        if (InvokeRequired) { BeginInvoke(new Action(() => Log(message))); return; }
        log.AppendText($"{DateTime.Now:HH:mm:ss} {message}\r\n");
    }
    Task Start()
    {
        if (cancel != null) throw new IOException("Ein Lauf ist bereits aktiv.");
        // EndEdit commits any cell still being edited, so the saved file and the new run see the
        // latest values.
        grid.EndEdit(); FilesStore.WriteJson(FilesStore.JobsPath, jobs);
        // Jobs with PreviousGiB 12, 40 and 5 become results in the order 40, 12, 5.
        run = new ChatRun { Results = jobs.OrderByDescending(j => j.PreviousGiB).Select(j => new ChatResult { Job = j }).ToList() };
        return Execute();
    }
    /// <summary>
    /// Resume reuses the run already held, whether loaded or left over from Start, without
    /// rebuilding its results.
    /// </summary>
    Task Resume() { if (run == null) throw new IOException("Zuerst einen Lauf laden."); return Execute(); }
    async Task Execute()
    {
        // cancel is set before the first await, so a second click during the run hits the busy
        // check.
        if (cancel != null) throw new IOException("Bereits aktiv."); grid.Enabled = false; cancel = new CancellationTokenSource();
        // The finally block runs after success, cancellation or failure, and it always clears the
        // flag, re-enables the grid, logs the run state and opens the report.
        try { await ChatEngine.Execute(run!, Log, cancel.Token); } finally { cancel.Dispose(); cancel = null; grid.Enabled = true; Log(run!.State); HtmlReport.Open(); }
    }
    Task LoadRun()
    {
        if (cancel != null) throw new IOException("Zuerst anhalten.");
        using OpenFileDialog d = new() { Filter = "Laufdatei|run.json", InitialDirectory = Path.Combine(FilesStore.Home, "Internal", "chat-runs") };
        // The loaded run replaces the current one, and its report is written right away.
        if (d.ShowDialog() == DialogResult.OK) { run = FilesStore.LoadRun(d.FileName); Log("Geladen: " + run.Id); HtmlReport.Write(run); }
        return Task.CompletedTask;
    }
    async Task RefreshAnswers()
    {
        if (cancel != null) throw new IOException("Zuerst anhalten.");
        if (run == null) throw new IOException("Zuerst einen Lauf laden.");
        // Refresh gets CancellationToken.None, and cancel stays null meanwhile, so the stop button
        // does not interrupt it.
        await ChatEngine.Refresh(run, CancellationToken.None); Log("Antworten nachgelesen."); HtmlReport.Open();
    }
    async Task Catalog()
    {
        if (cancel != null) throw new IOException("Zuerst anhalten.");
        // The connection is disposed asynchronously when the method returns. The catalog is only
        // saved and counted and is never applied to the jobs.
        await using CodexRpc rpc = await CodexRpc.Connect(Path.Combine(FilesStore.Home, "Internal", "catalog"), CancellationToken.None);
        List<ChatInfo> chats = await rpc.List(CancellationToken.None);
        FilesStore.WriteJson(Path.Combine(FilesStore.Home, "reports", "aufgaben-katalog.json"), chats);
        Log($"{chats.Count} Aufgaben gefunden; Katalog in reports/aufgaben-katalog.json. Zuordnung erfolgt nur ausdrücklich per ThreadId.");
    }
    async Task Map()
    {
        if (cancel != null) throw new IOException("Zuerst anhalten.");
        // The whole form is disabled while the catalog loads, and the finally block re-enables it
        // even if connecting or listing fails.
        grid.EndEdit(); Enabled = false;
        try
        {
            List<ChatInfo> catalog;
            // The connection is closed before the dialog opens, so it is not held while the user
            // works in the dialog.
            await using (CodexRpc rpc = await CodexRpc.Connect(Path.Combine(FilesStore.Home, "Internal", "catalog"), CancellationToken.None))
                catalog = await rpc.List(CancellationToken.None);
            FilesStore.WriteJson(Path.Combine(FilesStore.Home, "reports", "aufgaben-katalog.json"), catalog);
            Enabled = true;
            using MappingForm form = new(jobs, catalog);
            if (form.ShowDialog(this) == DialogResult.OK)
            {
                // The bound list is refilled in place, so the grid stays attached to the same jobs
                // instance. Without the new row meanwhile: Mono's grid fails when an empty list gets its first item.
                grid.AllowUserToAddRows = false; jobs.Clear(); foreach (ChatJob j in form.Jobs) jobs.Add(j); grid.AllowUserToAddRows = true;
                // Runs already built keep their own result lists, and only a later Start builds
                // results from the refilled jobs.
                Log("Zuordnungen gespeichert. Bereits gespeicherte Läufe behalten ihre ursprüngliche Auswahl; neue Zuordnung gilt für neue Läufe.");
            }
        }
        finally { Enabled = true; }
    }
}
