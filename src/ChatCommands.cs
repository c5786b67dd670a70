/*
 * Dispatches command-line verbs to self-tests, job-to-task mapping, catalog export, report
 * regeneration or a chat run, returning the process exit code. args[0] picks the verb; every verb
 * except "chat-test" shares one cancellation source tied to Ctrl+C. The map and catalog verbs
 * fetch tasks over CodexRpc; any other argument shape builds or loads a ChatRun and executes it.
 */
namespace Platzpruefer;
public static class ChatCommands
{
 public static async Task<int> Run(string[] args)
 {
  if (args[0] == "chat-test")
  {
   Mapping.Test();
   // Parse must return null for an empty object and for non-JSON text, and Interval must be at
   // least ten minutes.
   if (ChatEngine.Parse("{}") is not null || ChatEngine.Parse("unbekannt") is not null || ChatEngine.Interval < TimeSpan.FromMinutes(10)) throw new Exception("Test fehlgeschlagen");
   Console.WriteLine("OK: fehlende Zahlen bleiben unbekannt; Mindestabstand 10 Minuten.");
   var safe = ChatEngine.Parse("{\"TotalGb\":null,\"SafeGb\":1.2,\"MaybeGb\":null,\"KeepGb\":0,\"SafeProposal\":\"<script>\",\"MaybeProposal\":\"\",\"KeepProposal\":\"\",\"Caveats\":\"alt\"}");
   // A present number (1.2) must survive parsing while a JSON null stays null rather than becoming
   // zero.
   if (safe?.SafeGb != 1.2 || safe.MaybeGb is not null) throw new Exception("Parser-Test fehlgeschlagen");
   Console.WriteLine("OK: strukturierte Antwort, Nullwerte.");
   return 0;
  }
  using var cancel = new CancellationTokenSource();
  // Setting e.Cancel keeps the process alive, so Ctrl+C only signals the token and awaited calls
  // and finally blocks still run.
  Console.CancelKeyPress += (_, e) => {e.Cancel = true; cancel.Cancel();};
  if (args[0] == "map")
  {
   var jobs = FilesStore.LoadJobs(); bool apply = false; string? root = null;
   // --root consumes the following argument through ++i; any other token, or --root with nothing
   // after it, throws the usage text.
   for (int i = 1; i < args.Length; i++) if (args[i] == "--apply") apply = true;
   else if (args[i] == "--root" && i + 1 < args.Length) root = args[++i];
   else throw new ArgumentException("map [--root Ordner] [--apply]");
   if (root != null) Mapping.AddFolders(jobs, root);
   await using var rpc = await CodexRpc.Connect(Path.Combine(FilesStore.Home, "Internal", "catalog"), cancel.Token);
   var tasks = await rpc.List(cancel.Token);
   foreach (var j in jobs) { var m = Mapping.Suggest(j, tasks); Console.WriteLine($"{j.Folder} | {m.Match?.Title ?? "—"} | {m.Match?.Id ?? "—"} | {m.Reason}"); }
   // Without --apply nothing is saved; n is the count returned by ApplyUnique.
   if (apply) { var n = Mapping.ApplyUnique(jobs, tasks); Mapping.Save(jobs); Console.WriteLine($"{n} neue eindeutige Zuordnungen gespeichert; bestehende IDs unverändert."); }
   else Console.WriteLine("Nur Vorschau. --apply speichert eindeutige Treffer; keine Anfrage versendet.");
   return 0;
  }
  if (args[0] == "catalog")
  {
   await using var rpc = await CodexRpc.Connect(Path.Combine(FilesStore.Home, "Internal", "catalog"), cancel.Token);
   var tasks = await rpc.List(cancel.Token);
   FilesStore.WriteJson(Path.Combine(FilesStore.Home, "reports", "aufgaben-katalog.json"), tasks);
   Console.WriteLine($"{tasks.Count} Aufgaben im Katalog.");
   return 0;
  }
  if (args[0] == "report")
  {
   if (args.Length != 2) throw new ArgumentException("report <run.json>");
   await ChatEngine.Refresh(FilesStore.LoadRun(args[1]), cancel.Token);
   HtmlReport.Open();
   return 0;
  }
  ChatRun run;
  // With one argument, every job runs, largest PreviousGiB first.
  if (args.Length == 3 && args[1] == "--resume") run = FilesStore.LoadRun(args[2]);
  else if (args.Length == 3 && args[1] == "--only") run = new() { Results = FilesStore.LoadJobs().Where(j => j.ThreadId == args[2]).Select(j => new ChatResult { Job = j }).ToList() };
  else if (args.Length == 1) run = new() { Results = FilesStore.LoadJobs().OrderByDescending(j => j.PreviousGiB).Select(j => new ChatResult { Job = j }).ToList() };
  else throw new ArgumentException("chats [--resume <run.json> | --only <ThreadId>] | catalog | report <run.json> | gui");
  // The report opens even if Execute throws or is cancelled.
  try { await ChatEngine.Execute(run, Console.WriteLine, cancel.Token); }
  finally { HtmlReport.Open(); }
  // Exit code 2 marks a run whose State is not "Abgeschlossen".
  return run.State == "Abgeschlossen" ? 0 : 2;
 }
}
