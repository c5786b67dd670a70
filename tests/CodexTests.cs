/*
 * Runs the chat commands and ChatEngine end to end against the Codex executable and the model
 * service each Sandbox starts, creating real Codex tasks in temporary folders. Outcomes are read
 * back from files under FilesStore.Home. Status texts such as "Beantwortet" are the exact strings
 * the engine writes, so renaming one in the engine breaks these assertions.
 */
using System.Diagnostics;
using Platzpruefer;
using Xunit;

/// <summary>Jobs through the real Codex app server and the stand-in model service.</summary>
public class CodexTests
{
    /// <summary>
    /// Finds every run.json below Internal/chat-runs; Single throws unless exactly one exists, so a
    /// test calling this must leave exactly one run in its sandbox.
    /// </summary>
    static ChatRun LoadOnlyRun() => FilesStore.LoadRun(Directory.GetFiles(Path.Combine(FilesStore.Home, "Internal", "chat-runs"), "run.json", SearchOption.AllDirectories).Single());

    [Fact]
    public async Task CatalogListsTheTasks()
    {
        using var sandbox = new Sandbox(codex: true);
        var id = await sandbox.CodexTask(sandbox.Folder("alpha", 10));
        Assert.Equal(0, await ChatCommands.Run(["catalog"]));
        Assert.Contains(id, File.ReadAllText(Path.Combine(FilesStore.Home, "reports", "aufgaben-katalog.json")));
    }

    [Fact]
    public async Task MapApplySavesUniqueMatchesAndKeepsExistingIds()
    {
        using var sandbox = new Sandbox(codex: true);
        var alpha = sandbox.Folder("alpha", 10);
        var id = await sandbox.CodexTask(alpha);
        // Before the run, beta is already mapped to the thread id "bestehend", and beta has no
        // Codex task of its own.
        Mapping.Save([new ChatJob { Folder = sandbox.Folder("beta", 10), ThreadId = "bestehend" }]);
        Assert.Equal(0, await ChatCommands.Run(["map", "--root", Path.GetDirectoryName(alpha)!, "--apply"]));
        // The existing id stays first and alpha's task is appended; applying also leaves exactly
        // one timestamped backup of chat-jobs.json.
        Assert.Equal(["bestehend", id], FilesStore.LoadJobs().Select(j => j.ThreadId));
        Assert.Single(Directory.GetFiles(Path.Combine(FilesStore.Home, "data"), "chat-jobs.json.backup-*"));
    }

    [Fact]
    public async Task ChatsGetsAnAnswerAndWritesTheReport()
    {
        using var sandbox = new Sandbox(codex: true);
        // 2,500,000 bytes are expected back as TotalGb 0.0025 (2.5e6 / 1e9), which the report
        // prints rounded to three places with a decimal comma as 0,003.
        var folder = sandbox.Folder("alpha", 2_500_000);
        Mapping.Save([new ChatJob { Folder = folder, ThreadId = await sandbox.CodexTask(folder) }]);
        Assert.Equal(0, await ChatCommands.Run(["chats"]));
        var result = LoadOnlyRun().Results.Single();
        Assert.Equal("Beantwortet", result.Status);
        Assert.Equal(0.0025, result.Finding!.TotalGb);
        Assert.Contains(">0,003<", File.ReadAllText(HtmlReport.ReportPath));
    }

    [Fact]
    public async Task ChatsOnlyTakesThatTasksJobAndResumeContinuesTheSavedRun()
    {
        using var sandbox = new Sandbox(codex: true);
        // Both thread ids are unknown to Codex; --only limits the run to the second job.
        Mapping.Save([new ChatJob { Folder = "/a", ThreadId = "unbekannt-a" }, new ChatJob { Folder = "/b", ThreadId = "unbekannt-b" }]);
        Assert.Equal(0, await ChatCommands.Run(["chats", "--only", "unbekannt-b"]));
        var run = LoadOnlyRun();
        Assert.Equal("/b", run.Results.Single().Job.Folder);
        // Setting the result back to "Ausstehend" in the saved file makes --resume process it
        // again from that file.
        run.Results[0].Status = "Ausstehend"; FilesStore.WriteJson(FilesStore.RunFile(run), run);
        Assert.Equal(0, await ChatCommands.Run(["chats", "--resume", FilesStore.RunFile(run)]));
        Assert.Equal("Nicht erreichbar", LoadOnlyRun().Results.Single().Status);
    }

    [Fact]
    public async Task ReportReconcilesARunStoppedWhileWaiting()
    {
        // The five-second answer delay keeps the send open long enough for the progress callback
        // to cancel while the engine waits.
        using var sandbox = new Sandbox(codex: true, delaySeconds: 5);
        var folder = sandbox.Folder("alpha", 10);
        var run = new ChatRun { Results = [new() { Job = new() { Folder = folder, ThreadId = await sandbox.CodexTask(folder) } }] };
        using var cancel = new CancellationTokenSource();
        await ChatEngine.Execute(run, m => { if (m.StartsWith("Warte auf Antwort")) cancel.Cancel(); }, cancel.Token);
        Assert.Equal("Pausiert; laufenden Versand vor Fortsetzung nachlesen", run.State);
        Assert.Equal("Wartet auf Antwort", run.Results[0].Status);
        // The report command checks the paused result against Codex and rewrites its status to one
        // beginning with "Antwortlauf: ".
        Assert.Equal(0, await ChatCommands.Run(["report", FilesStore.RunFile(run)]));
        Assert.StartsWith("Antwortlauf: ", LoadOnlyRun().Results[0].Status);
    }

    [Fact]
    public async Task ReportReconcilesASendWhoseTurnIdNeverCame()
    {
        using var sandbox = new Sandbox(codex: true);
        var folder = sandbox.Folder("alpha", 10);
        var id = await sandbox.CodexTask(folder);
        // The task's own turn started after the first dispatch, and no turn after the second.
        var run = new ChatRun { Results = [new() { Job = new() { Folder = folder, ThreadId = id }, Status = "Versand vorbereitet", StartedUtc = DateTimeOffset.UtcNow.AddHours(-1) },
            new() { Job = new() { Folder = folder, ThreadId = id }, Status = "Versand vorbereitet", StartedUtc = DateTimeOffset.UtcNow.AddSeconds(2) }] };
        // The same run is also stored as last-dispatch.json, the record the engine checks for
        // unresolved sends.
        FilesStore.WriteJson(FilesStore.RunFile(run), run); FilesStore.WriteJson(Path.Combine(FilesStore.Home, "data", "last-dispatch.json"), run);
        Assert.Equal(0, await ChatCommands.Run(["report", FilesStore.RunFile(run)]));
        // The first send, started an hour ago, is matched to the task's own turn, whose text has
        // no number block; the second, with no later turn, returns to "Ausstehend".
        Assert.Equal(["Antwort ohne gültige Zahlenstruktur", "Ausstehend"], LoadOnlyRun().Results.Select(r => r.Status));
    }

    [Fact]
    public async Task JobsWithoutTaskOrDisabledOrUnknownGetNoQuestion()
    {
        using var sandbox = new Sandbox(codex: true);
        var folder = sandbox.Folder("alpha", 10);
        // Three jobs that must get no question: one without a thread id, one disabled, one with an
        // id Codex does not know.
        var run = new ChatRun { Results = [new() { Job = new() { Folder = folder } }, new() { Job = new() { Folder = folder, ThreadId = "x", Enabled = false } },
            new() { Job = new() { Folder = folder, ThreadId = Guid.NewGuid().ToString() } }] };
        await ChatEngine.Execute(run, _ => { }, CancellationToken.None);
        Assert.Equal(["Nicht zugeordnet", "Ausgenommen", "Nicht erreichbar"], run.Results.Select(r => r.Status));
        Assert.Null(run.LastDispatchUtc);
    }

    [Fact]
    public async Task SendWaitsForTheIntervalSinceAnotherRunAndMarksAnAnswerWithoutNumbers()
    {
        using var sandbox = new Sandbox(codex: true);
        var folder = sandbox.Folder("alpha", 10);
        var id = await sandbox.CodexTask(folder);
        // The other run's dispatch is dated five seconds short of ChatEngine.Interval, so this
        // send must first pause about five seconds; the check allows four for timer slack.
        FilesStore.WriteJson(Path.Combine(FilesStore.Home, "data", "last-dispatch.json"), new ChatRun { LastDispatchUtc = DateTimeOffset.UtcNow - ChatEngine.Interval + TimeSpan.FromSeconds(5) });
        var run = new ChatRun { Results = [new() { Job = new() { Folder = folder + "-fehlt", ThreadId = id } }] };
        var log = new List<string>(); var watch = Stopwatch.StartNew();
        await ChatEngine.Execute(run, log.Add, CancellationToken.None);
        Assert.StartsWith("Versandpause bis", log[0]);
        Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(4));
        Assert.Equal("Antwort ohne gültige Zahlenstruktur", run.Results[0].Status);
    }
}
