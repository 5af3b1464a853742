/*
 * Keeps one instance per user session: the first launch owns a named mutex and waits on a named
 * event, and later launches signal that event and exit so the first instance's window runs
 * ShowMain. Unhandled exceptions are appended to errors.log in the data directory.
 */
using System;
using System.IO;
using System.Security.Principal;
using System.Threading;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Mivetia.Services;
using Windows.Foundation;

namespace Mivetia;

public partial class App : Application
{
    private MainWindow? _window;
    private Mutex? _instance;
    private EventWaitHandle? _activation;
    private RegisteredWaitHandle? _activationWait;

    public App()
    {
        InitializeComponent();
        UnhandledException += (_, e) =>
        {
            // Failures while logging are swallowed so the handler itself never throws.
            try
            {
                Directory.CreateDirectory(Settings.DataDirectory);
                File.AppendAllText(
                    Path.Combine(Settings.DataDirectory, "errors.log"),
                    $"{DateTime.UtcNow:O} {e.Exception.GetType().Name}: {e.Message}{Environment.NewLine}");
            }
            catch { }
        };
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Per-user name so two accounts on the same terminal server can both run.
        var sid = WindowsIdentity.GetCurrent().User?.Value ?? Environment.UserName;
        // isFirst is true only when this call created the mutex, so a second launch in the same
        // session sees false.
        _instance = new Mutex(initiallyOwned: true, $@"Local\Mivetia.Instance.{sid}", out var isFirst);
        _activation = new EventWaitHandle(false, EventResetMode.AutoReset, $@"Local\Mivetia.Activate.{sid}");

        if (!isFirst)
        {
            _activation.Set();
            _activation.Dispose();
            _instance.Dispose();
            Exit();
            return;
        }

        System.Windows.Forms.Application.EnableVisualStyles();

        _window = new MainWindow();

        // The wait runs on a thread-pool thread and repeats for every signal (infinite timeout,
        // not once-only), so ShowMain is queued onto the UI thread each time the event is set.
        _activationWait = ThreadPool.RegisterWaitForSingleObject(
            _activation, (_, _) => _window.DispatcherQueue.TryEnqueue(_window.ShowMain), null, -1, false);

        _window.Closed += (_, _) =>
        {
            _activationWait?.Unregister(null);
            _activation?.Dispose();
            // Release happens on the UI thread that acquired the mutex in OnLaunched, since a
            // mutex may only be released by its owning thread.
            _instance?.ReleaseMutex();
            _instance?.Dispose();
        };

        _window.Activate();
    }
}
