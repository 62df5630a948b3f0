/*
 * Keeps a single running copy of the desktop app. The first process holds a named mutex, listens
 * on a named pipe and starts the Avalonia UI. Any later process sends its first argument, or
 * "show", over the pipe and exits. Commands that arrive on the pipe are posted to the UI thread
 * and passed to App.Current.HandleExternal.
 */
using System;
using Avalonia;

namespace QuareVik;

internal static class Program
{
    private const string InstancePipe = "quarevik-ui";

    [STAThread]
    public static void Main(string[] args)
    {
        // Одна копия приложения. Вторая при запуске передаёт команду открыть окно
        using var mutex = new System.Threading.Mutex(true, @"Global\QuareVik.UI", out var created);
        // created is false when another process already owns the mutex, so this copy only relays
        // its command and returns without opening a window.
        if (!created)
        {
            try
            {
                using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", InstancePipe, System.IO.Pipes.PipeDirection.Out);
                // Waits at most 1500 ms for the first copy's listener; a timeout or any pipe error
                // is ignored, and this copy still exits.
                pipe.Connect(1500);
                using var sw = new System.IO.StreamWriter(pipe);
                sw.WriteLine(args.Length > 0 ? args[0] : "show");
            }
            catch { }
            return;
        }
        // The listener must start first, because StartWithClassicDesktopLifetime blocks until the
        // app shuts down.
        ListenForInstances();
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    private static void ListenForInstances()
    {
        // IsBackground lets the process end when the UI closes, even though this loop never
        // returns.
        var t = new System.Threading.Thread(() =>
        {
            while (true)
            {
                try
                {
                    // Each pass creates one server, handles one client and disposes it; after any
                    // error the loop waits 500 ms and tries again.
                    using var pipe = new System.IO.Pipes.NamedPipeServerStream(InstancePipe, System.IO.Pipes.PipeDirection.In, 1);
                    pipe.WaitForConnection();
                    using var sr = new System.IO.StreamReader(pipe);
                    // A connection that sends no line is treated as "show".
                    var cmd = sr.ReadLine() ?? "show";
                    // Posted because this runs on the listener thread; if App.Current is null the
                    // command is dropped.
                    Avalonia.Threading.Dispatcher.UIThread.Post(() => App.Current?.HandleExternal(cmd));
                }
                catch { System.Threading.Thread.Sleep(500); }
            }
        }) { IsBackground = true };
        t.Start();
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();
}
