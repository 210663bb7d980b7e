using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace Talmemex;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // A first argument starting with "--" takes the command-line path before the
        // single-instance check, so it runs even while the tray copy is open.
        if (args.Length > 0 && args[0].StartsWith("--"))
            return Cli.Run(args);

        using var mutex = new Mutex(true, @"Talmemex.App.SingleInstance", out bool first);
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, @"Talmemex.App.Show");
        if (!first)
        {
            // A second copy means the user asked for the icon again: hand it
            // to the running one instead of competing with it.
            show.Set();
            return 0;
        }

        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var controller = new Controller(app);

        app.Startup += (_, _) => controller.Start();
        // The wait stays registered after each signal, so every later launch reaches this copy;
        // Invoke moves the call onto the UI thread.
        ThreadPool.RegisterWaitForSingleObject(show, (_, _) => app.Dispatcher.Invoke(controller.ShowIconAgain),
            null, Timeout.Infinite, false);

        return app.Run();
    }
}
