using System;
using System.Runtime.CompilerServices;
using System.Windows;

namespace ObmeTia
{
    /// <summary>
    /// The start. --self-test runs without WPF: the window's types are named only in the methods
    /// below, which are not compiled until they run.
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length > 0 && args[0] == "--self-test") return SelfTests.Run();
            if (args.Length > 1 && args[0] == "--render-check") return RenderCheck(args[1]);
            return RunWindow();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RenderCheck(string path) => MainWindow.RenderCheck(path);

        [MethodImpl(MethodImplOptions.NoInlining)]
        static int RunWindow() => new Application().Run(new MainWindow());
    }
}
