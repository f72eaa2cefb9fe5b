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
            // A GUI-subsystem process started from a console gets no standard output unless it is
            // redirected, so the report then joins the caller's console.
            if (GetStdHandle(-11) == IntPtr.Zero) AttachConsole(-1);
            Console.WriteLine(SelfTestRunner.RunJson());
            return SelfTestRunner.AllPassed ? 0 : 1;
        }
        return new Application().Run(new MainWindow());
    }

    [DllImport("kernel32.dll")] private static extern bool AttachConsole(int processId);
    [DllImport("kernel32.dll")] private static extern IntPtr GetStdHandle(int standardHandle);
}
