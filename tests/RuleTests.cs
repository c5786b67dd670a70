/*
 * Checks pieces that need no Codex: the chat-test self check, answer parsing, mapping suggestions,
 * loading absent jobs, argument errors and the refusal to start while a send is open. Parallel
 * tests are turned off for the assembly because each Sandbox swaps the static FilesStore.Home and
 * process environment variables.
 */
using Platzpruefer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class RuleTests
{
    [Fact]
    public async Task ChatTestSelfCheckPasses()
    {
        using var sandbox = new Sandbox();
        Assert.Equal(0, await ChatCommands.Run(["chat-test"]));
    }

    [Fact]
    public void ParseReadsFencedAnswersAndRejectsMissingKeysAndBadSizes()
    {
        // Every required key except TotalGb, so each case below varies only TotalGb.
        const string body = "\"SafeGb\":null,\"MaybeGb\":null,\"KeepGb\":null,\"SafeProposal\":\"\",\"MaybeProposal\":\"\",\"KeepProposal\":\"\",\"Caveats\":\"\"";
        Assert.Equal(2.5, ChatEngine.Parse("```json\n{\"TotalGb\":2.5," + body + "}\n```")?.TotalGb);
        Assert.Null(ChatEngine.Parse("{" + body + "}"));
        // A negative size and 1e999, beyond double range, are both refused.
        Assert.Null(ChatEngine.Parse("{\"TotalGb\":-1," + body + "}"));
        Assert.Null(ChatEngine.Parse("{\"TotalGb\":1e999," + body + "}"));
    }

    [Fact]
    public void SuggestRefusesInvalidFoldersAndFoldersWithoutName()
    {
        var catalog = new[] { new ChatInfo("a", "", "/", "idle", false) };
        Assert.Equal("Ungültiger Ordner", Mapping.Suggest(new ChatJob { Folder = "" }, catalog).Reason);
        // The last name here consists of punctuation only.
        Assert.Equal("Kein Projektname", Mapping.Suggest(new ChatJob { Folder = "/tmp/_-_" }, catalog).Reason);
    }

    [Fact]
    public void LoadJobsWithoutFileIsEmpty()
    {
        using var sandbox = new Sandbox();
        Assert.Empty(FilesStore.LoadJobs());
    }

    [Fact]
    public async Task WrongFormsGiveTheUsageError()
    {
        using var sandbox = new Sandbox();
        await Assert.ThrowsAsync<ArgumentException>(() => ChatCommands.Run(["map", "--bogus"]));
        await Assert.ThrowsAsync<ArgumentException>(() => ChatCommands.Run(["chats", "--bogus"]));
    }

    [Fact]
    public async Task RunRefusesWhileASendIsUnresolved()
    {
        using var sandbox = new Sandbox();
        var open = new ChatRun { Results = [new() { Status = "Wartet auf Antwort" }] };
        // A result still waiting for an answer blocks the run; once such a run is saved as
        // last-dispatch.json, even a new empty run is refused.
        await Assert.ThrowsAsync<IOException>(() => ChatEngine.Execute(open, _ => { }, CancellationToken.None));
        FilesStore.WriteJson(Path.Combine(FilesStore.Home, "data", "last-dispatch.json"), open);
        await Assert.ThrowsAsync<IOException>(() => ChatEngine.Execute(new ChatRun(), _ => { }, CancellationToken.None));
    }
}
