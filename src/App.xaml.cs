/*
 * Runs one of several diagnostic modes, or else the normal interactive app. A diagnostic mode is
 * picked by the first command-line argument, writes its report or failure text to the path given
 * in the second, and exits with code 0 or 1. Every diagnostic branch returns before the named
 * mutex is taken, so checks can run while an interactive copy is open. The normal path takes the
 * single-instance mutex, installs a last-chance handler for dispatcher exceptions, creates the
 * main window and applies the optional fullscreen, setup and resume flags.
 */
using System.IO;
using System.Text.Json;
using System.Windows;

namespace PitchChanger;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Named mutex held for the life of an interactive instance; it stays null in diagnostic modes,
    /// so OnExit has nothing to release then.
    /// </summary>
    Mutex? instance;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length >= 2 && e.Args[0] == "--spotify-transport-check")
        {
            // The probe runs on a pool thread and is waited on synchronously, so its awaits never
            // try to resume on the blocked UI thread; a failure is appended, keeping whatever the
            // probe already wrote.
            try { Task.Run(() => MediaChecks.ProbeSpotifyTransport(e.Args[1])).GetAwaiter().GetResult(); Shutdown(0); }
            catch (Exception x) { File.AppendAllText(e.Args[1], "\nFAIL: " + x); Shutdown(1); }
            return;
        }
        if (e.Args.Length >= 2 && e.Args[0] == "--media-identity-check")
        {
            try
            {
                Task.Run(() => MediaChecks.ProbeSessionIdentity(e.Args[1])).GetAwaiter().GetResult();
                Shutdown(0);
            }
            catch (Exception x) { File.WriteAllText(e.Args[1], "FAIL: " + x); Shutdown(1); }
            return;
        }
        if (e.Args.Length >= 2 && e.Args[0] == "--player-window-check")
        {
            // Only explicit Shutdown calls end this mode, so closing the test window cannot end
            // the app before the 0 or 1 exit code is chosen.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var testWindow = new MainWindow(true)
            {
                ShowInTaskbar = false,
                ShowActivated = false
            };
            // The check waits for Loaded so the window exists before it is inspected, and the
            // async handler keeps the dispatcher running while it awaits.
            testWindow.Loaded += async (_, _) =>
            {
                try
                {
                    await testWindow.VerifyPlayerWindow(e.Args[1]);
                    testWindow.Close();
                    Shutdown(0);
                }
                catch (Exception x)
                {
                    File.WriteAllText(e.Args[1], "FAIL: " + x);
                    testWindow.Close();
                    Shutdown(1);
                }
            };
            testWindow.Show();
            // Returning leaves the app alive; it ends from the Loaded handler above.
            return;
        }
        if (e.Args.Length >= 2 && e.Args[0] == "--transport-check")
        {
            try
            {
                Task.Run(() => MediaChecks.RunTransport(e.Args[1])).GetAwaiter().GetResult();
                Shutdown(0);
            }
            catch (Exception x)
            {
                // Only the exception message is appended here, not the full exception text the
                // other modes write.
                File.AppendAllText(e.Args[1], "\nTransport check failed: " + x.Message);
                Shutdown(1);
            }
            return;
        }
        // Needs three arguments: the report path plus one more, passed unchanged to
        // RunFileTransport.
        if (e.Args.Length >= 3 && e.Args[0] == "--file-transport-check")
        {
            try
            {
                Task.Run(() => MediaChecks.RunFileTransport(e.Args[1], e.Args[2])).GetAwaiter().GetResult();
                Shutdown(0);
            }
            catch (Exception x)
            {
                File.WriteAllText(e.Args[1], "FAIL: " + x);
                Shutdown(1);
            }
            return;
        }
        if (e.Args.Length >= 2 && e.Args[0] == "--media-check")
        {
            try
            {
                // The media snapshot is read off the UI thread and saved as indented JSON.
                var snapshot = Task.Run(() => new WindowsMedia().ReadAsync()).GetAwaiter().GetResult();
                File.WriteAllText(
                    e.Args[1],
                    JsonSerializer.Serialize(snapshot, new JsonSerializerOptions { WriteIndented = true }));
                Shutdown(0);
            }
            catch (Exception x)
            {
                File.WriteAllText(e.Args[1], "FAIL: " + x);
                Shutdown(1);
            }
            return;
        }
        // Needs four arguments: the report path plus two more, passed unchanged to
        // RoutingProbe.Run.
        if (e.Args.Length >= 4 && e.Args[0] == "--route-check")
        {
            try
            {
                Task.Run(() => RoutingProbe.Run(e.Args[1], e.Args[2], e.Args[3])).GetAwaiter().GetResult();
                Shutdown(0);
            }
            catch (Exception x)
            {
                File.WriteAllText(e.Args[1], "FAIL: " + x);
                Shutdown(1);
            }
            return;
        }
        if (e.Args.Length >= 2 && e.Args[0] == "--playback-check")
        {
            try
            {
                Task.Run(() => SelfTest.ProbePlayback(e.Args[1])).GetAwaiter().GetResult();
                Shutdown(0);
            }
            catch (Exception x)
            {
                File.WriteAllText(e.Args[1], "FAIL: " + x);
                Shutdown(1);
            }
            return;
        }
        if (e.Args.Length >= 2 && e.Args[0] == "--output-check")
        {
            try
            {
                // Runs synchronously on the UI thread, unlike the probes above.
                SelfTest.ProbeOutput(e.Args[1]);
                Shutdown(0);
            }
            catch (Exception x)
            {
                File.WriteAllText(e.Args[1], "FAIL: " + x);
                Shutdown(1);
            }
            return;
        }
        if (e.Args.Length >= 2 && e.Args[0] == "--ui-check")
        {
            // Here the second argument is a directory, created first so the failure file can
            // always be written into it.
            Directory.CreateDirectory(e.Args[1]);
            try
            {
                // The window is built but never shown before its interface is checked.
                var window = new MainWindow(true);
                window.VerifyInterface(e.Args[1]);
                window.Close();
                Shutdown(0);
            }
            catch (Exception x)
            {
                File.WriteAllText(Path.Combine(e.Args[1], "UI-FAILED.txt"), x.ToString());
                Shutdown(1);
            }
            return;
        }
        if (e.Args.Length >= 2 && e.Args[0] == "--self-test")
        {
            try { SelfTest.Run(e.Args[1]); Shutdown(0); }
            catch (Exception x)
            {
                // The self-test also treats its argument as a directory and writes failures beside
                // its other output.
                File.WriteAllText(Path.Combine(e.Args[1], "FAILED.txt"), x.ToString());
                Shutdown(1);
            }
            return;
        }
        if (e.Args.Length >= 2 && e.Args[0] == "--devices")
        {
            // Device list goes out as indented JSON and the app exits with the default code.
            File.WriteAllText(e.Args[1], JsonSerializer.Serialize(AudioEngine.Devices(), new JsonSerializerOptions { WriteIndented = true }));
            Shutdown();
            return;
        }
        // The mutex is requested as initially owned, and first reports whether this call created
        // it; the Local prefix limits it to the current session.
        instance = new Mutex(true, "Local\\RottweilerPitchChangerPrototype", out var first);
        // A second instance only shows a notice and quits, without creating a window.
        if (!first)
        {
            System.Windows.MessageBox.Show("Rottweiler Sound is already open. Look for it in the system tray.", "Rottweiler Sound");
            Shutdown();
            return;
        }
        // Logs the error, tells the user, marks it handled so WPF does not tear the process down
        // itself, then closes the window and exits with code 1.
        DispatcherUnhandledException += (_, args) =>
        {
            Storage.Log("Unexpected interface error", args.Exception);
            System.Windows.MessageBox.Show(
                "Rottweiler Sound needs to close. Details were saved to data/diagnostics.log beside the app.\n\n"
                + args.Exception.Message,
                "Rottweiler Sound");
            args.Handled = true;
            MainWindow?.Close();
            Shutdown(1);
        };
        var appWindow = new MainWindow();
        MainWindow = appWindow;
        // Fullscreen is deferred until the window has loaded.
        if (Array.IndexOf(e.Args, "--fullscreen") >= 0)
            appWindow.Loaded += (_, _) => appWindow.EnterFullScreen();
        // Setup is applied before the window is shown.
        if (Array.IndexOf(e.Args, "--windows") >= 0)
            appWindow.ShowWindowsSetup();
        MainWindow.Show();
        // Queued on the dispatcher, so resuming runs after startup finishes and the window is up.
        if (Array.IndexOf(e.Args, "--resume-live") >= 0)
            Dispatcher.BeginInvoke(appWindow.ResumeLiveAfterUpdate);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Closing the mutex handle lets a later launch create the name again.
        instance?.Dispose();
        base.OnExit(e);
    }
}
