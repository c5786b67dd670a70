/*
 * Opens MainForm over a jobs file written into a sandbox home and pumps pending events so the grid
 * is filled, then checks the German column headers in order and that the second column holds the
 * folder.
 */
using System.Windows.Forms;
using Platzpruefer;
using Xunit;

public class WindowTests
{
    [Fact]
    public void MainWindowShowsTheJobsUnderGermanHeaders()
    {
        using var sandbox = new Sandbox();
        FilesStore.WriteJson(FilesStore.JobsPath, new[] { new ChatJob { Folder = "/work/alpha", Title = "alpha" } });
        using var form = new MainForm();
        form.Show(); Application.DoEvents();
        var grid = form.Controls.OfType<DataGridView>().Single();
        Assert.Equal(["Befragen", "Ordner", "Aufgabe", "Thread-ID", "Frühere GiB (Sortierung)", "Hinweis"], grid.Columns.Cast<DataGridViewColumn>().Select(c => c.HeaderText));
        Assert.Equal("/work/alpha", grid.Rows[0].Cells[1].Value);
    }
}
