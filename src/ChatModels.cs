/*
 * Defines the run data saved to disk and the folder layout. A ChatRun owns its ChatResults, and
 * each result wraps the ChatJob it asks about plus status, timestamps, raw answer and parsed
 * Finding. All of it is serialized as indented JSON through FilesStore, which finds the working
 * folder and writes each file through a temporary file.
 */
using System.Text.Json;

namespace Platzpruefer;

public sealed class ChatJob {
    public bool Enabled { get; set; } = true;
    public string Folder { get; set; } = "";
    public string Title { get; set; } = "";
    public string ThreadId { get; set; } = "";
    public double? PreviousGiB { get; set; }
    public string Note { get; set; } = "";
}

public sealed class Finding {
    /// <summary>
    /// Sizes in decimal GB; null means unknown and is accepted by Parse.
    /// </summary>
    public double? TotalGb { get; set; }
    public double? SafeGb { get; set; }
    public double? MaybeGb { get; set; }
    public double? KeepGb { get; set; }
    public string SafeProposal { get; set; } = "";
    public string MaybeProposal { get; set; } = "";
    public string KeepProposal { get; set; } = "";
    public string Caveats { get; set; } = "";
}

public sealed class ChatResult {
    public ChatJob Job { get; set; } = new();
    /// <summary>
    /// ChatEngine compares exact German literals such as 'Ausstehend', so any status set here must
    /// match those strings.
    /// </summary>
    public string Status { get; set; } = "Ausstehend";
    /// <summary>
    /// Stays empty until turn/start returns, and Refresh reads empty as the start call's result
    /// never having been recorded.
    /// </summary>
    public string TurnId { get; set; } = "";
    public DateTimeOffset? StartedUtc { get; set; }
    public DateTimeOffset? FinishedUtc { get; set; }
    public string Answer { get; set; } = "";
    public Finding? Finding { get; set; }
    public string Error { get; set; } = "";
}

public sealed class ChatRun {
    public string Version { get; set; } = "2.1.1";
    /// <summary>
    /// Local timestamp plus the first six hex characters of a new Guid. The Id names the run folder
    /// and is how Execute and Refresh tell runs apart.
    /// </summary>
    public string Id { get; set; } = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6];
    public DateTimeOffset CreatedUtc { get; set; } = DateTimeOffset.UtcNow;
    /// <summary>
    /// Time of the latest turn/start; Execute measures Interval from it.
    /// </summary>
    public DateTimeOffset? LastDispatchUtc { get; set; }
    public string State { get; set; } = "Bereit";
    public List<ChatResult> Results { get; set; } = new();
}

public static class FilesStore {
    /// <summary>
    /// Case-insensitive names let Parse deserialize answers whose field names differ only in case.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    public static string Home { get; set; } = LocateHome();
    /// <summary>
    /// Walks up from the program folder to the first directory containing Platzpruefer.csproj, so a
    /// build inside the source tree works there. Otherwise it falls back to a folder under local
    /// application data.
    /// </summary>
    private static string LocateHome() {
        for (var d = new DirectoryInfo(AppContext.BaseDirectory); d is not null; d = d.Parent)
            if (File.Exists(Path.Combine(d.FullName, "Platzpruefer.csproj"))) return d.FullName;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolvoLix", "Platzpruefer", "Work");
    }
    public static string JobsPath => Path.Combine(Home, "data", "chat-jobs.json");
    public static string RunDir(ChatRun run) => Path.Combine(Home, "Internal", "chat-runs", run.Id);
    public static string RunFile(ChatRun run) => Path.Combine(RunDir(run), "run.json");
    public static void WriteJson(string path, object data) {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // The finished temp file replaces the target in a single move, so an interrupted write
        // leaves the previous file rather than a truncated one.
        var tmp = path + ".tmp"; File.WriteAllText(tmp, JsonSerializer.Serialize(data, Json)); File.Move(tmp, path, true);
    }
    /// <summary>
    /// A missing file or JSON null yields an empty list; malformed JSON throws.
    /// </summary>
    public static List<ChatJob> LoadJobs() => File.Exists(JobsPath) ? JsonSerializer.Deserialize<List<ChatJob>>(File.ReadAllText(JobsPath), Json) ?? [] : [];
    /// <summary>
    /// A file holding JSON null throws instead of returning null.
    /// </summary>
    public static ChatRun LoadRun(string path) => JsonSerializer.Deserialize<ChatRun>(File.ReadAllText(path), Json) ?? throw new IOException("Laufdatei leer.");
}
