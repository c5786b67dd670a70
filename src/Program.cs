using System.Windows.Forms;

namespace Platzpruefer;

public static class Program
{
    /// <summary>
    /// No argument or "gui" opens the main window; every other argument list is a command line job.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Length == 0 || args is ["gui"]) { Application.Run(new MainForm()); return 0; }
        return ChatCommands.Run(args).GetAwaiter().GetResult();
    }
}
