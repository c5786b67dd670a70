/*
 * Starts an external app server as a child process and exchanges one JSON message per line over
 * its standard input and output. Connect builds the instance, sends the initialize request and
 * then the initialized notification, and shuts the process down if either step fails. ReadLoop
 * runs for the life of the process and sorts each incoming line into one of three kinds: a server
 * request, which it refuses, a reply that completes a pending Call, or an event written to the
 * Events channel. When output ends or fails, every pending call faults and the channel completes;
 * the channel carries an error unless DisposeAsync has begun.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
namespace Platzpruefer;

public sealed class CodexRpc : IAsyncDisposable
{
    /// <summary>
    /// Resolved once, when the type is first used; it can be set before the first instance is
    /// created.
    /// </summary>
    public static string Executable { get; set; } = FindCodex();
    /// <summary>
    /// Checks three places in order: a running process with the expected name whose path contains
    /// the install folder, then each PATH directory, then the per-user install folder. If none is
    /// found it returns the bare file name, so Process.Start searches for it.
    /// </summary>
    private static string FindCodex()
    {
        foreach (var p in Process.GetProcessesByName("codex"))
        {
            // Reading MainModule can throw for some processes, such as those of other users; those
            // processes are skipped, and every Process object is disposed.
            try { var f = p.MainModule?.FileName; if (f != null && f.Contains(@"OpenAI\Codex\bin", StringComparison.OrdinalIgnoreCase)) return f; }
            catch { } finally { p.Dispose(); }
        }
        // An empty PATH splits into one empty entry, and that entry checks the current directory.
        foreach (var d in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            if (File.Exists(Path.Combine(d, "codex.exe"))) return Path.Combine(d, "codex.exe");
        var user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "OpenAI", "Codex", "bin", "codex.exe");
        return File.Exists(user) ? user : "codex.exe";
    }

    private readonly Process process;
    private readonly Task reader, stderr;
    /// <summary>
    /// Maps each request id to the task its caller awaits. Entries are removed by ReadLoop when the
    /// reply arrives, or by the finally block in Call.
    /// </summary>
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> pending = new();
    private readonly SemaphoreSlim writeLock = new(1, 1);
    private readonly Channel<JsonElement> events = Channel.CreateUnbounded<JsonElement>();
    private int nextId;
    private bool disposing;
    public ChannelReader<JsonElement> Events => events.Reader;

    private CodexRpc(string logDir)
    {
        Directory.CreateDirectory(logDir);
        var start = new ProcessStartInfo(Executable)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = FilesStore.Home
        };
        // ArgumentList passes each item as its own argument, so the quoted config values need no
        // further escaping.
        foreach (var a in new[] { "app-server", "--stdio", "-c", "sandbox_mode=\"read-only\"", "-c", "approval_policy=\"never\"" }) start.ArgumentList.Add(a);
        process = Process.Start(start) ?? throw new IOException("Codex konnte nicht gestartet werden.");
        // Drains stderr into an appended log, flushing after every line, so the child never stalls
        // on a full error pipe.
        stderr = Task.Run(async () => { using var log = new StreamWriter(Path.Combine(logDir, "server-stderr.log"), true); while (await process.StandardError.ReadLineAsync() is { } l) { await log.WriteLineAsync(l); await log.FlushAsync(); } });
        // Starting the read loop here ensures the reply to the first Call is read.
        reader = ReadLoop();
    }

    public static async Task<CodexRpc> Connect(string dir, CancellationToken ct)
    {
        var rpc = new CodexRpc(dir);
        try
        {
            await rpc.Call("initialize", new { clientInfo = new { name = "platzpruefer", title = "Platzprüfer", version = "2.1.1" } }, ct);
            await rpc.Send(new { method = "initialized", @params = new { } }, ct);
            return rpc;
        }
        catch { await rpc.DisposeAsync(); throw; }
    }

    private async Task ReadLoop()
    {
        Exception? failure = null;
        try
        {
            while (await process.StandardOutput.ReadLineAsync() is { } line)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                // A line that is not valid JSON throws; the loop then ends and all pending calls
                // fail.
                using var doc = JsonDocument.Parse(line);
                // The message is cloned because the document is released at the end of each
                // iteration.
                var root = doc.RootElement.Clone();
                // A message with both an id and a method is a request from the server. It gets a
                // -32601 error, so the server is not left waiting.
                if (root.TryGetProperty("id", out var id) && root.TryGetProperty("method", out _))
                { await Send(new { id = id.Clone(), error = new { code = -32601, message = "Platzprüfer erlaubt keine externen Tools oder Freigaben." } }, CancellationToken.None); continue; }
                // Replies whose id is not an int, or whose call has already timed out and been
                // removed, go to Events instead.
                if (root.TryGetProperty("id", out id) && id.TryGetInt32(out var key) && pending.TryRemove(key, out var task))
                {
                    if (root.TryGetProperty("error", out var err)) task.TrySetException(new IOException(err.ToString()));
                    else task.TrySetResult(root.GetProperty("result").Clone()); continue;
                }
                await events.Writer.WriteAsync(root);
            }
        }
        catch (Exception ex) { failure = ex; }
        finally
        {
            var e = failure ?? new IOException("Codex-Verbindung beendet.");
            foreach (var p in pending.Values) p.TrySetException(e);
            // While disposing, the channel completes without an error, so readers of Events see a
            // normal end.
            events.Writer.TryComplete(disposing ? null : e);
        }
    }
    /// <summary>
    /// The lock keeps lines from concurrent Calls and from ReadLoop's refusals from interleaving on
    /// stdin.
    /// </summary>
    private async Task Send(object data, CancellationToken ct)
    { await writeLock.WaitAsync(ct); try { await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(data)); await process.StandardInput.FlushAsync(); } finally { writeLock.Release(); } }
    public async Task<JsonElement> Call(string method, object args, CancellationToken ct)
    {
        // Ids start at 1 and are unique across threads.
        int id = Interlocked.Increment(ref nextId);
        var task = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so even a very fast reply finds it.
        pending[id] = task;
        // After 90 seconds WaitAsync throws TimeoutException. Once the entry is gone, a late reply
        // is sent to Events.
        try { await Send(new { id, method, @params = args }, ct); return await task.Task.WaitAsync(TimeSpan.FromSeconds(90), ct); }
        finally { pending.TryRemove(id, out _); }
    }

    /// <summary>
    /// Fetches active threads first, then archived ones, 100 per page, and follows nextCursor until
    /// it is absent or null.
    /// </summary>
    public async Task<List<ChatInfo>> List(CancellationToken ct)
    {
        var result = new List<ChatInfo>();
        foreach (var archived in new[] { false, true })
        {
            string? cursor = null;
            do
            {
                var list = await Call("thread/list", new { cursor, limit = 100, archived, useStateDbOnly = true, sourceKinds = new[] { "cli", "vscode", "exec", "appServer", "unknown" } }, ct);
                foreach (var t in list.GetProperty("data").EnumerateArray())
                    result.Add(new ChatInfo(t.GetProperty("id").GetString()!, Str(t, "name", Str(t, "preview", "Ohne Titel")), Str(t, "cwd"),
                        t.TryGetProperty("status", out var s) ? Str(s, "type", "unknown") : "unknown", archived));
                cursor = list.TryGetProperty("nextCursor", out var nc) ? nc.GetString() : null;
            } while (cursor != null);
        }
        return result;
    }
    /// <summary>
    /// Returns the fallback when the key is missing or its value is not a string, which includes
    /// JSON null.
    /// </summary>
    public static string Str(JsonElement e, string key, string fallback = "") => e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? fallback : fallback;

    public async ValueTask DisposeAsync()
    {
        disposing = true;
        // Closing stdin asks the server to exit. If it has not exited within 4 seconds, the whole
        // process tree is killed.
        try { process.StandardInput.Close(); await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(4)); }
        catch { try { if (!process.HasExited) process.Kill(true); } catch { } }
        try { await Task.WhenAll(reader, stderr).WaitAsync(TimeSpan.FromSeconds(3)); } catch { }
        process.Dispose();
    }
}
