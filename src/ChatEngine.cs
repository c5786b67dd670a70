/*
 * Sends a fixed read-only storage-advice prompt to each pending job's conversation thread over
 * CodexRpc, one job at a time, and records the JSON reply as a Finding. Execute holds an exclusive
 * lock file and refuses to start while a send is still marked 'Versand vorbereitet' or 'Wartet auf
 * Antwort'. It spaces sends at least Interval apart using LastDispatchUtc and saves the run after
 * every status change. The run is mirrored to last-dispatch.json, so the next run sees unresolved
 * sends and the last send time even if its Id differs. Refresh reconciles unresolved sends by
 * rereading threads, and ReadCompletion and Apply turn a finished turn into Answer, Finding and
 * Status.
 */
using System.Text.Json;

namespace Platzpruefer;

public static class ChatEngine {
    /// <summary>
    /// Minimum gap between two turn/start calls, measured from LastDispatchUtc; a send at 12:00:00
    /// means the next may go out at 12:10:00 at the earliest.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Only Folder varies between prompts. The eight JSON field names requested here are exactly
    /// those Parse requires, and the request for null on unknown sizes matches Finding's nullable
    /// doubles.
    /// </summary>
    public static string Prompt(ChatJob j) =>
$$"""
Reine Speicherberatung fuer {{j.Folder}}. Antworte aus dem vorhandenen Aufgabenverlauf.
KEINE Werkzeuge verwenden, keine Dateien lesen oder schreiben, keine Programme starten,
nichts loeschen oder verschieben und keine anderen Aufgaben beauftragen.
Nenne deine bisherigen konkreten Vorschlaege samt Pfaden und Unsicherheiten.
Unterscheide risikolos loeschbar NACH DEINER EINSCHAETZUNG, vielleicht loeschbar nach Pruefung,
und unbedingt behalten. Zahlen duerfen nicht ueberlappen. Unbekannte Zahlen sind null, nicht 0.
Werte in dezimalen GB (1 GB = 1000000000 Bytes; GiB mal 1.073741824).
Keine neue Messung vortaeuschen; Alter und Herkunft der Zahlen in Caveats angeben.
Antworte ausschliesslich als JSON-Objekt mit diesen Feldern:
TotalGb, SafeGb, MaybeGb, KeepGb (Zahl oder null),
SafeProposal, MaybeProposal, KeepProposal, Caveats (Text).
Was koennte ausserdem geloescht werden? Nenne es in MaybeProposal, ungeklaerte Groessen null.
""";

    /// <summary>
    /// Returns null instead of throwing for anything unusable: malformed JSON, a missing field, or
    /// a size that is negative, NaN or infinite. Null sizes pass, because unknown is allowed.
    /// </summary>
    public static Finding? Parse(string answer) {
        try {
            var t = answer.Trim();
            // Strips a Markdown code fence by dropping the first line (such as ```json) and
            // everything from the last ``` onward. A fence written on a single line leaves text
            // that JsonDocument rejects, so the result is null.
            if (t.StartsWith("```")) { t = t[(t.IndexOf('\n') + 1)..]; t = t[..t.LastIndexOf("```")].Trim(); }
            using var doc = JsonDocument.Parse(t);
            var root = doc.RootElement;
            // Presence is checked on the parsed document because deserialization alone would
            // silently leave a missing field at its default. This lookup is case-sensitive, while
            // the deserialization below is case-insensitive.
            foreach (var k in new[] { "TotalGb","SafeGb","MaybeGb","KeepGb","SafeProposal","MaybeProposal","KeepProposal","Caveats" })
                if (!root.TryGetProperty(k, out _)) return null;
            var f = JsonSerializer.Deserialize<Finding>(t, FilesStore.Json)!;
            // A null size is accepted; only a present value that is NaN, infinite or below zero
            // rejects the whole answer.
            bool bad(double? x) => x is double d && (double.IsNaN(d) || double.IsInfinity(d) || d < 0);
            return new[] { f.TotalGb, f.SafeGb, f.MaybeGb, f.KeepGb }.Any(bad) ? null : f;
        } catch { return null; }
    }

    /// <summary>
    /// Writes the run to its run.json and regenerates the HTML report; called after each status
    /// change so an abrupt exit leaves the last known state on disk.
    /// </summary>
    public static void Save(ChatRun run) { FilesStore.WriteJson(FilesStore.RunFile(run), run); HtmlReport.Write(run); }

    public static async Task Execute(ChatRun run, Action<string> progress, CancellationToken ct) {
        Directory.CreateDirectory(Path.Combine(FilesStore.Home, "data"));
        // Opening with FileShare.None fails while another Execute or Refresh holds this file. The
        // stream stays open until the method returns, so queue processing is serialized across
        // processes.
        using var gate = new FileStream(Path.Combine(FilesStore.Home, "data", "queue.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var dispatchFile = Path.Combine(FilesStore.Home, "data", "last-dispatch.json");
        // A previous run's mirror with an unresolved send blocks this run. The same Id is let
        // through, so a resumed run is judged by its own results below.
        if (File.Exists(dispatchFile)) {
            var last = FilesStore.LoadRun(dispatchFile);
            if (last.Id != run.Id && last.Results.Any(r => r.Status is "Versand vorbereitet" or "Wartet auf Antwort"))
                throw new IOException("Vorheriger Lauf hat ungeklärten Versand: " + FilesStore.RunFile(last));
            // Adopts the later of the two send times, so Interval spacing also holds across
            // different runs.
            if ((last.LastDispatchUtc > run.LastDispatchUtc) || run.LastDispatchUtc is null) run.LastDispatchUtc = last.LastDispatchUtc;
        }
        // A run interrupted between sending and answering must go through Refresh first; sending
        // again could put a second question into the same thread.
        if (run.Results.Any(r => r.Status is "Versand vorbereitet" or "Wartet auf Antwort"))
            throw new IOException("Ungeklärter Versand im gespeicherten Lauf. Erst Antwort über 'Antworten nachlesen' abgleichen.");
        run.State = "Läuft"; Save(run);
        try {
        await using var rpc = await CodexRpc.Connect(FilesStore.RunDir(run), ct);
        // Only 'Ausstehend' results are handled, so a resumed run continues where it stopped,
        // since every handled result leaves that status.
        foreach (var r in run.Results.Where(r => r.Status == "Ausstehend")) {
            ct.ThrowIfCancellationRequested();
            if (!r.Job.Enabled) { r.Status = "Ausgenommen"; Save(run); continue; }
            // A job without a ThreadId has no conversation to ask; it is marked and skipped
            // without counting as a send.
            if (string.IsNullOrWhiteSpace(r.Job.ThreadId)) { r.Status = "Nicht zugeordnet"; Save(run); continue; }
            JsonElement thread;
            try { thread = (await rpc.Call("thread/read", new { threadId = r.Job.ThreadId, includeTurns = true }, ct)).GetProperty("thread"); }
            catch (Exception e) when (e is not OperationCanceledException) { r.Status = "Nicht erreichbar"; r.Error = e.Message; Save(run); continue; }
            // A turn already in progress means the thread is busy. Nothing is sent, and the new
            // status keeps the result out of later loops.
            if (thread.TryGetProperty("turns", out var turns) && turns.EnumerateArray().Any(t => CodexRpc.Str(t, "status") == "inProgress")) {
                r.Status = "Beschäftigt / ungeklärt"; r.Error = "Vorhandener laufender Turn; keine Frage gesendet."; Save(run); continue;
            }
            if (run.LastDispatchUtc is { } last) {
                // With the last send at 12:00 and now at 12:04, due is 6 minutes; zero or negative
                // means the gap has already passed.
                var due = last + Interval - DateTimeOffset.UtcNow;
                if (due > TimeSpan.Zero) { run.State = $"Versandpause bis {(last + Interval).ToLocalTime():HH:mm:ss}"; Save(run); progress(run.State); await Task.Delay(due, ct); }
            }
            progress("Befrage: " + r.Job.Title);
            // Resumes the thread with approvals off and a read-only sandbox, in line with the
            // prompt's ban on tools.
            await rpc.Call("thread/resume", new { threadId = r.Job.ThreadId, approvalPolicy = "never", sandbox = "read-only" }, ct);
            // Status and send time are saved and mirrored before turn/start. If that call never
            // returns, the result stays 'Versand vorbereitet' with an empty TurnId, and Refresh
            // resolves it by StartedUtc.
            r.StartedUtc = run.LastDispatchUtc = DateTimeOffset.UtcNow; r.Status = "Versand vorbereitet"; run.State = "Läuft"; Save(run);
            FilesStore.WriteJson(dispatchFile, run);
            var started = await rpc.Call("turn/start", new { threadId = r.Job.ThreadId,
                input = new[] { new { type = "text", text = Prompt(r.Job) } },
                approvalPolicy = "never", sandboxPolicy = new { type = "readOnly" } }, ct);
            r.TurnId = started.GetProperty("turn").GetProperty("id").GetString();
            r.Status = "Wartet auf Antwort"; Save(run);
            progress("Warte auf Antwort: " + r.Job.Title + " (kein weiterer Versand währenddessen)");
            // Waits for this turn to finish before the next job, so at most one question is open
            // at any time.
            await ReadCompletion(rpc, r, ct); Save(run);
            FilesStore.WriteJson(dispatchFile, run);
        }
        run.State = "Abgeschlossen";
        }
        catch (OperationCanceledException) { run.State = "Pausiert; laufenden Versand vor Fortsetzung nachlesen"; }
        catch (Exception e) { run.State = "Angehalten: " + e.Message; throw; }
        finally {
            // Runs on success, cancellation and failure; the mirror is written only once a send
            // has happened.
            Save(run);
            if (run.LastDispatchUtc is not null) FilesStore.WriteJson(dispatchFile, run);
        }
    }

    /// <summary>
    /// Reads notifications until turn/completed arrives for this thread and TurnId, discarding all
    /// others. It then rereads the thread so Apply sees the full turn, falling back to the
    /// notification's turn if the reread lacks it. If the stream ends first, the send stays
    /// unresolved for Refresh.
    /// </summary>
    private static async Task ReadCompletion(CodexRpc rpc, ChatResult r, CancellationToken ct) {
        await foreach (var n in rpc.Events.ReadAllAsync(ct)) {
            if (!n.TryGetProperty("params", out var p) || CodexRpc.Str(p, "threadId") != r.Job.ThreadId) continue;
            if (CodexRpc.Str(n, "method") == "turn/completed" && p.TryGetProperty("turn", out var turn) && CodexRpc.Str(turn, "id") == r.TurnId) {
                var thread = (await rpc.Call("thread/read", new { threadId = r.Job.ThreadId, includeTurns = true }, ct)).GetProperty("thread");
                var full = thread.GetProperty("turns").EnumerateArray().FirstOrDefault(t => CodexRpc.Str(t, "id") == r.TurnId);
                Apply(r, full.ValueKind == JsonValueKind.Undefined ? turn : full);
                return;
            }
        }
        throw new IOException("Verbindung ohne Abschluss beendet. Versand bleibt ungeklärt.");
    }

    /// <summary>
    /// Leaves an in-progress turn untouched so a later Refresh can apply it. Every agentMessage
    /// text goes into Answer, and the last one that parses becomes the Finding, so an invalid draft
    /// followed by a valid final message still counts.
    /// </summary>
    private static void Apply(ChatResult r, JsonElement turn) {
        var status = CodexRpc.Str(turn, "status");
        if (status == "inProgress") return;
        var answers = new List<string>();
        if (turn.TryGetProperty("items", out var items))
            foreach (var it in items.EnumerateArray()) if (CodexRpc.Str(it, "type") == "agentMessage") answers.Add(CodexRpc.Str(it, "text"));
        r.Answer = string.Join("\n\n", answers);
        r.Finding = answers.Select(Parse)
            .LastOrDefault(f => f is not null);
        // Completed with a Finding gives 'Beantwortet', and completed without one gets its own
        // status. Any other turn status is recorded after the prefix 'Antwortlauf: '.
        r.Status = status == "completed" ? (r.Finding is null ? "Antwort ohne gültige Zahlenstruktur" : "Beantwortet") : "Antwortlauf: " + status;
        r.FinishedUtc = DateTimeOffset.UtcNow;
        if (turn.TryGetProperty("error", out var err) && err.ValueKind != JsonValueKind.Null) r.Error = err.ToString();
    }

    /// <summary>
    /// Resolves sent results without sending anything, under the same queue.lock as Execute.
    /// </summary>
    public static async Task Refresh(ChatRun run, CancellationToken ct) {
        using var gate = new FileStream(Path.Combine(FilesStore.Home, "data", "queue.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        await using var rpc = await CodexRpc.Connect(FilesStore.RunDir(run), ct);
        // An empty TurnId means turn/start never returned for that result. The first turn that
        // started in the thread since the dispatch is then its own; without one, nothing was sent
        // and the result is pending again.
        foreach (var r in run.Results.Where(r => r.TurnId != "" || r.Status == "Versand vorbereitet")) {
            var thread = (await rpc.Call("thread/read", new { threadId = r.Job.ThreadId, includeTurns = true }, ct)).GetProperty("thread");
            // A known TurnId is matched by id; otherwise the match is the first turn whose
            // startedAt, in Unix seconds, is at or after StartedUtc, so a StartedUtc of 1000
            // matches a turn at 1003 but not one at 998.
            var turn = thread.GetProperty("turns").EnumerateArray().FirstOrDefault(t => r.TurnId == "" ? t.TryGetProperty("startedAt", out var s) && s.ValueKind == JsonValueKind.Number && s.GetInt64() >= r.StartedUtc?.ToUnixTimeSeconds() : CodexRpc.Str(t, "id") == r.TurnId);
            if (turn.ValueKind != JsonValueKind.Undefined) { r.TurnId = CodexRpc.Str(turn, "id"); Apply(r, turn); }
            else if (r.TurnId == "") r.Status = "Ausstehend";
        }
        Save(run);
        var lastFile = Path.Combine(FilesStore.Home, "data", "last-dispatch.json");
        // The mirror is rewritten only when it belongs to this run, so refreshing an older run
        // cannot overwrite a newer run's record. Once it is rewritten, Execute's unresolved-send
        // check sees the refreshed statuses.
        if (File.Exists(lastFile) && FilesStore.LoadRun(lastFile).Id == run.Id) FilesStore.WriteJson(lastFile, run);
    }
}
