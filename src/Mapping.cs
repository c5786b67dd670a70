/*
 * Matches configured work folders (jobs) to entries of a chat catalog and lets a user review,
 * change and save those assignments in a WinForms dialog. Suggest weighs the evidence in a fixed
 * order: a stored ID first, then an exact canonical folder match, then a unique normalized title
 * equal to the folder name. Only a unique path or title match may be applied automatically. The
 * dialog edits a copy made by Copy, so cancelling leaves the caller's jobs untouched. Save backs
 * up the previous file under an exclusive lock file, and Test checks these rules end to end.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Platzpruefer;
/// <summary>
/// Match can be set while CanApply is false, as with an existing assignment. CanApply is true only
/// for a unique path or title match.
/// </summary>
public sealed record MatchProposal(ChatInfo? Match, string Reason, bool CanApply);
public static class Mapping
{
 /// <summary>
 /// Lower-cases the text and removes runs of whitespace, underscores and hyphens, so "My_Project-X"
 /// and "my project x" both become "myprojectx".
 /// </summary>
 static string Normal(string text)=>Regex.Replace(text.ToLowerInvariant(),@"[\s_\-]+","").Trim();
 /// <summary>
 /// Trailing separators are removed so "E:\work\alpha\" equals "E:\work\alpha". Any exception from
 /// GetFullPath yields "", which never equals a valid folder.
 /// </summary>
 static string Canonical(string path){ try{return Path.GetFullPath(path).TrimEnd('\\','/');}catch{return "";}}
 public static MatchProposal Suggest(ChatJob job,IEnumerable<ChatInfo> catalog)
 {
  // Keeps the first entry per Id, so a catalog listing one task twice is not counted as two
  // candidates.
  var entries=catalog.GroupBy(c=>c.Id).Select(g=>g.First()).ToArray();
  // A job with a stored ThreadId always gets CanApply false, even when the ID is found. That is
  // what keeps ApplyUnique from overwriting existing assignments.
  if(job.ThreadId!=""){var existing=entries.FirstOrDefault(c=>c.Id==job.ThreadId);return new(existing,existing!=null?"Bestehende Zuordnung"+(existing.Archived?" (archiviert)":""):"Gespeicherte ID nicht im Katalog; bitte prüfen",false);}
  var folder=Canonical(job.Folder); if(folder=="") return new(null,"Ungültiger Ordner",false);
  // Compares canonical paths case-insensitively and includes archived entries.
  var byPath=entries.Where(c=>string.Equals(Canonical(c.Cwd),folder,StringComparison.OrdinalIgnoreCase)).ToArray();
  if(byPath.Length==1)return new(byPath[0],"Arbeitsordner stimmt exakt überein"+(byPath[0].Archived?" (archiviert)":""),true);
  // Several tasks sharing the folder end the search here without falling back to titles.
  if(byPath.Length>1)return new(null,$"{byPath.Length} Aufgaben für denselben Arbeitsordner – auswählen",false);
  // For "F:\projects\alpha" the name is "alpha". An empty name stops the search.
  var name=Normal(Path.GetFileName(folder)); if(name.Length==0)return new(null,"Kein Projektname",false);
  // Only exact equality after normalization counts, so a folder named "alp" does not match the
  // title "Alpha".
  var byTitle=entries.Where(c=>Normal(c.Title)==name).ToArray();
  return byTitle.Length==1?new(byTitle[0],"Eindeutiger Titel-Treffer; Ordnerbezug bitte prüfen"+(byTitle[0].Archived?" (archiviert)":""),true):new(null,byTitle.Length>1?$"{byTitle.Length} gleichnamige Aufgaben – auswählen":"Kein eindeutiger Treffer – manuell suchen",false);
 }
 /// <summary>
 /// Builds new ChatJob objects field by field, so edits in the dialog never reach the caller's
 /// instances. Any property not listed here keeps its ChatJob default.
 /// </summary>
 public static List<ChatJob> Copy(IEnumerable<ChatJob> rows)=>rows.Select(j=>new ChatJob{Enabled=j.Enabled,Folder=j.Folder,Title=j.Title,ThreadId=j.ThreadId,PreviousGiB=j.PreviousGiB,Note=j.Note}).ToList();
 public static int AddFolders(ICollection<ChatJob> jobs,string root)
 {
  // A root that is itself a junction or symbolic link is refused. GetAttributes throws if the root
  // does not exist.
  root=Path.GetFullPath(root); if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0) throw new IOException("Verknüpfte Prüfwurzel wird nicht verfolgt.");
  // Takes only immediate children in case-insensitive order. It skips linked children and any
  // child whose canonical path already belongs to a job, so a second call with the same root adds
  // nothing. The title defaults to the folder name.
  var added=Directory.GetDirectories(root).OrderBy(x=>x,StringComparer.OrdinalIgnoreCase).Where(path=>(File.GetAttributes(path)&FileAttributes.ReparsePoint)==0 && !jobs.Any(j=>string.Equals(Canonical(j.Folder),Canonical(path),StringComparison.OrdinalIgnoreCase))).Select(path=>new ChatJob{Folder=path,Title=Path.GetFileName(path)}).ToList();
  foreach(var j in added)jobs.Add(j); return added.Count;
 }
 public static int ApplyUnique(IEnumerable<ChatJob> jobs,IEnumerable<ChatInfo> catalog)
 {
  // Each job is judged on its own against the whole catalog. Only applicable proposals overwrite
  // ThreadId, Title and Note, and the reason text becomes the note.
  int n=0; foreach(var job in jobs){var proposal=Suggest(job,catalog); if(proposal.CanApply&&proposal.Match!=null){job.ThreadId=proposal.Match.Id;job.Title=proposal.Match.Title;job.Note=proposal.Reason;n++;}}
  return n;
 }
 public static void Save(IEnumerable<ChatJob> jobs)
 {
  // FileShare.None makes a concurrent open of queue.lock fail while this save runs. The lock is
  // released when gate is disposed at method end.
  Directory.CreateDirectory(Path.Combine(FilesStore.Home,"data")); using var gate=new FileStream(Path.Combine(FilesStore.Home,"data","queue.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None);
  // The backup name carries a UTC timestamp down to 100-nanosecond units, so consecutive saves get
  // distinct names. File.Copy without overwrite would throw on a clash. The backup is taken before
  // writing, so the previous content survives a failed write.
  if(File.Exists(FilesStore.JobsPath))File.Copy(FilesStore.JobsPath,FilesStore.JobsPath+".backup-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff"));FilesStore.WriteJson(FilesStore.JobsPath,jobs);
 }
 /// <summary>
 /// Self-check that throws an Exception naming the first broken rule and prints two OK lines when
 /// every check passes.
 /// </summary>
 public static void Test()
 {
  // Trace: a matches by path and wins over b, which shares only the title. Two entries with one
  // cwd are ambiguous. At F:\projects\alpha both "Alpha" titles clash, while archived b alone
  // applies. A stored "missing" ID blocks applying, and "alp" finds no title match.
  var a=new ChatInfo("a","Alpha","E:\\work\\alpha","idle",false);var b=new ChatInfo("b","Alpha","E:\\elsewhere","idle",true);var j=new ChatJob{Folder="E:\\work\\alpha"};if(Suggest(j,new[]{a,b}).Match?.Id!="a")throw new Exception("Pfadpriorität");if(Suggest(j,new[]{a,a with{Id="c"}}).CanApply)throw new Exception("Mehrdeutiger Pfad");j.Folder="F:\\projects\\alpha";if(Suggest(j,new[]{a,b}).CanApply)throw new Exception("Mehrdeutiger Titel");if(!Suggest(j,new[]{b}).CanApply)throw new Exception("Archivierter Titel");j.ThreadId="missing";if(Suggest(j,new[]{a}).CanApply)throw new Exception("Bestehende ID überschrieben");j.ThreadId="";j.Folder="F:\\projects\\alp";if(Suggest(j,new[]{a}).CanApply)throw new Exception("Unscharfer Treffer automatisch");
  var copy=Copy(new[]{j});copy[0].ThreadId="changed";if(j.ThreadId!="")throw new Exception("Abbrechen verändert Original");
  // Build the assistant and dispose it without saving.
  using (var form=new MappingForm(new[]{j},new List<ChatInfo>{a,b})){form.CreateControl(); if (form.Jobs.Count!=1) throw new Exception("Assistent konnte nicht aufgebaut werden");}
  // Test the save/backup path in an isolated home rather than
  // writing test data to the user's installation.
  var oldHome=FilesStore.Home;
  try
  {
   // Redirects Home to a fresh GUID folder. The finally block restores it even when a check
   // throws.
   FilesStore.Home=Path.Combine(oldHome,"Internal","mapping-tests",Guid.NewGuid().ToString("N"));
   // The first Save has no file to back up, so the second Save leaves exactly one backup. Single
   // throws otherwise, and that backup must equal the first content.
   Save(new[]{j}); var before=File.ReadAllText(FilesStore.JobsPath); Save(copy);
   var backup=Directory.GetFiles(Path.GetDirectoryName(FilesStore.JobsPath)!,"chat-jobs.json.backup-*").Single();
   if(File.ReadAllText(backup)!=before||FilesStore.LoadJobs()[0].ThreadId!="changed") throw new Exception("Konfigurationssicherung");
   // Adding a parent folder creates one job per new immediate child
   // and ignores duplicates.
   var parent=Path.Combine(FilesStore.Home,"folders");Directory.CreateDirectory(Path.Combine(parent,"first"));Directory.CreateDirectory(Path.Combine(parent,"second"));
   // Two children give 2 on the first call and 0 on the second, because both are then in group.
   var group=new List<ChatJob>();if(AddFolders(group,parent)!=2||AddFolders(group,parent)!=0)throw new Exception("Ordner-Deduplizierung");
  }
  finally
  {
   FilesStore.Home=oldHome;
  }
  Console.WriteLine("OK: Zuordnung Pfad/Titel, Mehrdeutigkeit, Archiv, Bestandsschutz, keine unscharfe Automatik, isolierte Bearbeitung.");
  Console.WriteLine("OK: Dialogaufbau, Konfigurationssicherung, Ordneraufnahme ohne Duplikate.");
 }
}
/// <summary>
/// The left grid shows the copied jobs and the right side shows a searchable catalog list.
/// Selecting a row runs Suggest and preselects the proposed task. The buttons change Jobs in
/// memory, and only "Speichern" persists them.
/// </summary>
public sealed class MappingForm:Form
{
 /// <summary>
 /// catalog is the caller's list instance. ReloadCatalog refills it in place, so the caller sees
 /// reloaded entries.
 /// </summary>
 readonly BindingList<ChatJob>binding;readonly List<ChatInfo>catalog;public List<ChatJob>Jobs{get;}
 ChatJob? Current=>projects.CurrentRow?.DataBoundItem as ChatJob;
 readonly DataGridView projects=new(){Dock=DockStyle.Fill,ReadOnly=true,AutoGenerateColumns=false,AllowUserToAddRows=false,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false};
 readonly ListBox tasks=new(){Dock=DockStyle.Fill,HorizontalScrollbar=true};readonly TextBox search=new(){Dock=DockStyle.Top};
 readonly Label explanation=new(){Dock=DockStyle.Top,Height=70,Padding=new(8)};readonly Label source=new(){Dock=DockStyle.Top,Height=65,Padding=new(8)};
 /// <summary>
 /// binding wraps Jobs itself, so changes made directly to Jobs need ResetBindings to show. split
 /// is added before source and bar, so under WinForms docking order those two claim their edges
 /// before the Fill split takes the rest.
 /// </summary>
 public MappingForm(IEnumerable<ChatJob>jobs,List<ChatInfo>entries){Jobs=Mapping.Copy(jobs);binding=new(Jobs);catalog=entries;Text="Platzprüfer 2.1.1 – Zuordnungsassistent";Width=1280;Height=760;StartPosition=FormStartPosition.CenterParent;Font=new("Segoe UI",10);Icon=Logo.Create();var split=new SplitContainer{Dock=DockStyle.Fill,Width=1200,SplitterDistance=570};projects.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName=nameof(ChatJob.Folder),HeaderText="Ordner",Width=270});projects.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName=nameof(ChatJob.Title),HeaderText="Aufgabe",Width=200});projects.Columns.Add(new DataGridViewTextBoxColumn{DataPropertyName=nameof(ChatJob.ThreadId),HeaderText="Gespeicherte ID",Width=290});projects.DataSource=binding;split.Panel1.Controls.Add(projects);split.Panel2.Controls.Add(tasks);split.Panel2.Controls.Add(search);split.Panel2.Controls.Add(explanation);var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=130};Add(bar,"Arbeitsordner wählen",ChooseRoot);Add(bar,"Eindeutige übernehmen",ApplyAll);Add(bar,"Ausgewählte Aufgabe zuordnen",Assign);Add(bar,"Zuordnung entfernen",Clear);Add(bar,"Keine passende Aufgabe?",MissingHelp);Add(bar,"Katalog neu laden",ReloadCatalog);Add(bar,"Speichern",()=>{Mapping.Save(Jobs);DialogResult=DialogResult.OK;Close();});Add(bar,"Abbrechen",()=>{DialogResult=DialogResult.Cancel;Close();});UpdateSource();Controls.Add(split);Controls.Add(source);Controls.Add(bar);search.TextChanged+=(_,_)=>Filter();projects.SelectionChanged+=(_,_)=>SelectProject();Shown+=(_,_)=>SelectProject();Filter();}
 /// <summary>
 /// Every button action is wrapped, so an exception appears as a message box. For Save this also
 /// means DialogResult stays unset and the dialog stays open.
 /// </summary>
 void Add(FlowLayoutPanel bar,string label,Action action){var b=new Button{Text=label,AutoSize=true};b.Click+=(_,_)=>{try{action();}catch(Exception ex){MessageBox.Show(this,ex.Message,"Zuordnung");}};bar.Controls.Add(b);}
 /// <summary>
 /// The query is a case-insensitive substring test against title, folder and ID together. An empty
 /// query lists the whole catalog, sorted by title in the current culture.
 /// </summary>
 void Filter()
 {var query=search.Text.Trim();tasks.BeginUpdate();try{tasks.Items.Clear();foreach(var c in catalog.OrderBy(c=>c.Title,StringComparer.CurrentCultureIgnoreCase)){if(query!=""&&!$"{c.Title} {c.Cwd} {c.Id}".Contains(query,StringComparison.OrdinalIgnoreCase))continue;tasks.Items.Add(new Choice(c));}}finally{tasks.EndUpdate();}}
 /// <summary>
 /// Clearing the search makes sure the proposed entry is in the list before it is selected by Id.
 /// </summary>
 void SelectProject(){var job=Current;if(job==null)return;var proposal=Mapping.Suggest(job,catalog);explanation.Text=proposal.Reason+(proposal.Match!=null?"\nVorschlag: "+proposal.Match.Title:"");search.Text="";Filter();
  if(proposal.Match!=null)for(int i=0;i<tasks.Items.Count;i++) if(((Choice)tasks.Items[i]).Info.Id==proposal.Match.Id){tasks.SelectedIndex=i;break;}
 }
 /// <summary>
 /// New folders join the copied Jobs only. Nothing is written until Save.
 /// </summary>
 void ChooseRoot(){using var dialog=new FolderBrowserDialog{Description="Übergeordneten Arbeitsordner wählen – direkte Unterordner aufnehmen, ohne Größenmessung."};if(dialog.ShowDialog(this)!=DialogResult.OK)return;int added=Mapping.AddFolders(Jobs,dialog.SelectedPath);binding.ResetBindings();MessageBox.Show(this,$"{added} neue Ordner aufgenommen. Verknüpfte Ordner werden nicht verfolgt.");SelectProject();}
 /// <summary>
 /// Candidates are counted first for the confirmation. ApplyUnique then recomputes them against the
 /// same catalog and overwrites only jobs without a stored ID.
 /// </summary>
 void ApplyAll(){var unique=Jobs.Select(j=>(j,m:Mapping.Suggest(j,catalog))).Where(x=>x.m.CanApply).ToArray();if(unique.Length==0){MessageBox.Show(this,"Keine neuen eindeutigen Treffer. Bestehende IDs bleiben unverändert.");return;}if(MessageBox.Show(this,$"{unique.Length} eindeutige Pfad- oder Titel-Treffer übernehmen?\nTitelgleichheit ist kein Nachweis desselben Projektinhalts. Bitte anschließend kontrollieren.\nBestehende Zuordnungen bleiben unverändert.","Vorschläge übernehmen",MessageBoxButtons.YesNo)!=DialogResult.Yes)return;Mapping.ApplyUnique(Jobs,catalog);binding.ResetBindings();SelectProject();}
 /// <summary>
 /// An explicit choice replaces any stored ThreadId, which ApplyUnique never does.
 /// </summary>
 void Assign(){var job=Current;if(job==null||tasks.SelectedItem is not Choice c)return;job.ThreadId=c.Info.Id;job.Title=c.Info.Title;job.Note="Im Zuordnungsassistenten ausdrücklich ausgewählt"+(c.Info.Archived?" (archiviert)":"");binding.ResetBindings();SelectProject();}
 /// <summary>
 /// Only the ID is cleared and the title stays, so Suggest searches again for this job.
 /// </summary>
 void Clear(){var job=Current;if(job==null)return;job.ThreadId="";job.Note="Zuordnung manuell entfernt";binding.ResetBindings();SelectProject();}
 void UpdateSource(){source.Text=$"{catalog.Count} Aufgaben aus dem lokalen Codex-Katalog (einschließlich archivierter). Keine Anfrage wird versendet.\nLinks Projekt wählen; rechts suchen und zuordnen. Fehlt die Aufgabe? „Keine passende Aufgabe?“ erklärt die Schritte.";}
 void MissingHelp()
 {var folder=Current?.Folder;var name=string.IsNullOrWhiteSpace(folder)?"Ordnername":Path.GetFileName(folder.TrimEnd('\\','/'));
  MessageBox.Show(this,"1. Eröffnen Sie in der ChatGPT/Codex-App einen neuen lokalen Codex-Chat für diesen Ordner. Ein reiner Cloud-Chat ohne lokalen Workdir wird hier nicht erfasst.\n\n2. Geben Sie den vollständigen Ordnerpfad als Arbeitsverzeichnis (Workdir) an"+(string.IsNullOrWhiteSpace(folder)?".":":\n"+folder)+"\n\n3. Benennen Sie den Chat. Empfehlung: genau der Ordnername, hier „"+name+"“. Dadurch kann der Assistent einen passenden Titel leichter erkennen.\n\n4. Kehren Sie hierher zurück und klicken Sie auf „Katalog neu laden“. Wählen Sie die Aufgabe aus oder übernehmen Sie den eindeutigen Vorschlag. Danach „Speichern“.\n\nDer Platzprüfer erstellt selbst keine Chats und verschickt bei der Zuordnung keine Prüfaufträge.","Keine passende Aufgabe gefunden");
 }
 /// <summary>
 /// The form is disabled during loading so nothing is edited meanwhile. The catalog is replaced
 /// only after List succeeds, so a failure keeps the old entries. Exceptions are caught here
 /// because async void cannot pass them to a caller.
 /// </summary>
 async void ReloadCatalog(){Enabled=false;try{await using var rpc=await CodexRpc.Connect(Path.Combine(FilesStore.Home,"Internal","catalog"),CancellationToken.None);var loaded=await rpc.List(CancellationToken.None);catalog.Clear();catalog.AddRange(loaded);UpdateSource();Filter();SelectProject();}catch(Exception ex){MessageBox.Show(this,"Katalog konnte nicht geladen werden. Bestehende Auswahl bleibt erhalten.\n"+ex.Message,"Aufgaben-Katalog");}finally{Enabled=true;}}
 /// <summary>
 /// The ListBox shows ToString. Info keeps the entry for Id comparison and assignment.
 /// </summary>
 sealed record Choice(ChatInfo Info){public override string ToString()=>$"{Info.Title}{(Info.Archived?" [archiviert]":"")} | {Info.Cwd} | {Info.Id}";}
}
