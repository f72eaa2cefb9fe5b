using System.Runtime.InteropServices;
using System.Windows;
using Simul.Core;

namespace Simul;

/// <summary>
/// Entry point: "--self-test" prints the self-test report and exits with its result; otherwise the
/// main window opens.
/// </summary>
public static class App
{
    [STAThread]
    public static int Main(string[] args)
    {
        if (args.Contains("--self-test"))
        {
            // A GUI-subsystem process has no console of its own, so the report joins the caller's.
            AttachConsole(-1);
            Console.WriteLine(SelfTestRunner.RunJson());
            return SelfTestRunner.AllPassed ? 0 : 1;
        }
        return new Application().Run(new MainWindow());
    }

    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);
}
