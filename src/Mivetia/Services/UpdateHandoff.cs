/*
 * Coordinates an update between the running app and an installer through two named manual-reset
 * events in the session-local namespace. The name uses the process id plus a GUID, and the
 * constructor fails if either event already exists. The expected order is: construct, build the
 * launch arguments with CreateStartInfo, start the installer, wait in WaitUntilReady, then call
 * ApproveShutdown before Dispose. Only the ready event's name goes on the command line. Disposing
 * without approval sets the companion ".Cancel" event.
 */
using System.Diagnostics;
using System.Threading;
namespace Mivetia.Services;

internal sealed class UpdateHandoff : IDisposable
{
    private readonly EventWaitHandle _ready;
    private readonly EventWaitHandle _cancel;
    private bool _shutdownApproved;
    internal string EventName { get; }

    internal UpdateHandoff()
    {
        EventName = @$"Local\Mivetia.Update.{Environment.ProcessId}.{Guid.NewGuid():N}";
        _ready = new(false, EventResetMode.ManualReset, EventName, out bool createdReady);
        if (!createdReady)
        {
            _ready.Dispose();
            throw new IOException("Die Update-Bestätigung konnte nicht eindeutig vorbereitet werden.");
        }
        try
        {
            _cancel = new(false, EventResetMode.ManualReset, EventName + ".Cancel", out bool createdCancel);
            if (!createdCancel)
            {
                _cancel.Dispose();
                throw new IOException("Das Update-Abbruchsignal konnte nicht eindeutig vorbereitet werden.");
            }
        }
        catch
        {
            _ready.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Passes the app's pid, its executable path and the ready-event name to the installer.
    /// Trailing separators are stripped from the install directory.
    /// </summary>
    internal ProcessStartInfo CreateStartInfo(string installerPath, bool restartInTray,
        string? installDirectory)
    {
        var appPath = Environment.ProcessPath
            ?? throw new IOException("Der Pfad der laufenden Mivetia-App fehlt.");
        var startInfo = new ProcessStartInfo(installerPath) { UseShellExecute = true };
        startInfo.ArgumentList.Add("/SILENT");
        startInfo.ArgumentList.Add("/NORESTART");
        startInfo.ArgumentList.Add("/RESTARTAPP");
        startInfo.ArgumentList.Add("/UPDATEPID=" + Environment.ProcessId);
        startInfo.ArgumentList.Add("/UPDATEFROM=" + appPath);
        startInfo.ArgumentList.Add("/UPDATEREADY=" + EventName);
        if (restartInTray) startInfo.ArgumentList.Add("/RESTARTTRAY");
        if (installDirectory is not null)
            startInfo.ArgumentList.Add("/DIR=" + installDirectory.TrimEnd(Path.DirectorySeparatorChar));
        return startInfo;
    }

    /// <summary>
    /// Polls every 100 ms, for 45 s by default. It returns as soon as the ready event is set, and
    /// checks it before looking at exit or timeout. It throws if the installer exits first, if time
    /// runs out, or if the wait is cancelled.
    /// </summary>
    internal async Task WaitUntilReady(Process installer, CancellationToken cancellation,
        TimeSpan? timeout = null)
    {
        var timer = Stopwatch.StartNew();
        var limit = timeout ?? TimeSpan.FromSeconds(45);
        while (true)
        {
            cancellation.ThrowIfCancellationRequested();
            if (_ready.WaitOne(0)) return;
            if (installer.HasExited)
                throw new IOException("Der Installer hat das Update abgebrochen. Mivetia bleibt geöffnet.");
            if (timer.Elapsed >= limit)
                throw new TimeoutException("Der Installer hat die Update-Anfrage noch nicht bestätigt. Mivetia bleibt geöffnet.");
            await Task.Delay(100, cancellation);
        }
    }

    internal void ApproveShutdown() => _shutdownApproved = true;

    public void Dispose()
    {
        // If ApproveShutdown was never called, the cancel event is set before the handles close.
        if (!_shutdownApproved) _cancel.Set();
        _cancel.Dispose();
        _ready.Dispose();
    }
}
