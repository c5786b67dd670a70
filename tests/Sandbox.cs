using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Platzpruefer;

/// <summary>
/// Gives a test its own FilesStore.Home and puts the old one back. With Codex it also gives the
/// test its own CODEX_HOME and a stand-in model service (stubs/model-server.js) on a free port.
/// </summary>
sealed class Sandbox : IDisposable
{
    static readonly string Repository = FilesStore.Home;
    readonly string oldHome = FilesStore.Home;
    readonly Process? server;
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "platzpruefer-tests", Guid.NewGuid().ToString("N"));

    public Sandbox(bool codex = false, int delaySeconds = 0)
    {
        FilesStore.Home = Path.Combine(Root, "home");
        Directory.CreateDirectory(FilesStore.Home);
        Environment.SetEnvironmentVariable("BROWSER", "true"); // xdg-open hands the report to no browser
        if (!codex) return;
        Environment.SetEnvironmentVariable("CODEX_HOME", Directory.CreateDirectory(Path.Combine(Root, "codex")).FullName);
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        Environment.SetEnvironmentVariable("PLATZPRUEFER_MODEL_PORT", port.ToString());
        CodexRpc.Executable = Path.Combine(Repository, "stubs", "codex.exe");
        var start = new ProcessStartInfo("node", $"\"{Path.Combine(Repository, "stubs", "model-server.js")}\"") { UseShellExecute = false, RedirectStandardOutput = true };
        start.EnvironmentVariables["PLATZPRUEFER_MODEL_DELAY"] = delaySeconds.ToString();
        server = Process.Start(start)!;
        server.StandardOutput.ReadLine(); // the service listens once it has said so
    }

    /// <summary>A work folder holding one file of the given size.</summary>
    public string Folder(string name, int bytes)
    {
        var folder = Directory.CreateDirectory(Path.Combine(Root, "work", name)).FullName;
        File.WriteAllBytes(Path.Combine(folder, "data.bin"), new byte[bytes]);
        return folder;
    }

    /// <summary>Makes a Codex task in the folder as a user does, and returns its thread id.</summary>
    public async Task<string> CodexTask(string folder)
    {
        using (var exec = Process.Start(new ProcessStartInfo(CodexRpc.Executable, $"exec --skip-git-repo-check \"Aufgabe {Path.GetFileName(folder)}\"") { UseShellExecute = false, WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true })!)
        { await Task.WhenAll(exec.StandardOutput.ReadToEndAsync(), exec.StandardError.ReadToEndAsync()); exec.WaitForExit(); }
        await using var rpc = await CodexRpc.Connect(Path.Combine(Root, "log"), CancellationToken.None);
        return (await rpc.List(CancellationToken.None)).Single(c => c.Cwd == folder).Id;
    }

    public void Dispose()
    {
        FilesStore.Home = oldHome;
        if (server != null) { server.Kill(); server.Dispose(); }
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
