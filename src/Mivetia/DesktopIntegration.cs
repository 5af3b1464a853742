/*
 * Ties the app to the desktop outside its main window. A message-only native window receives
 * WM_HOTKEY messages and routes them by hotkey id to the public or private capture callback. A
 * tray icon with a context menu passes open, edit-capture and exit on to callbacks the caller
 * supplies. Hotkey registration goes through a CaptureHotkeys object built with delegates that
 * call RegisterHotKey and UnregisterHotKey on this window's handle, so the handle has to exist
 * before that object is built. Autostart writes or deletes one value under the current user's Run
 * key.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Win32;
using Mivetia.Native;
using Mivetia.Services;

namespace Mivetia;

public static class BrandAssetInfo
{
    public static string IconPath => Path.Combine(AppContext.BaseDirectory, "Assets", "Mivetia.ico");
}

/// <summary>
/// What the app does outside its window: the global capture hotkeys, the tray icon with its menu,
/// notifications and the start with Windows. A hidden message window receives the hotkeys.
/// </summary>
internal sealed class DesktopIntegration : NativeWindow, IDisposable
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private readonly CaptureHotkeys _hotkeys;
    private readonly NotifyIcon _tray;
    private readonly Action _publicCapture, _privateCapture;

    public string HotkeyError => _hotkeys.Error;

    public DesktopIntegration(Action publicCapture, Action privateCapture, Action open, Action editCapture, Action exit)
    {
        _publicCapture = publicCapture;
        _privateCapture = privateCapture;
        // HWND_MESSAGE (-3) as parent makes a message-only window.
        CreateHandle(new CreateParams { Parent = -3 });
        // CreateHandle must already have run, because these delegates read Handle when they are
        // called. The hotkeys are then registered against this window, which is where WndProc
        // receives their messages.
        _hotkeys = new((id, modifiers, key) => Win32.RegisterHotKey(Handle, id, modifiers, key), id => Win32.UnregisterHotKey(Handle, id));
        var menu = new ContextMenuStrip();
        menu.Items.Add("Mivetia öffnen", null, (_, _) => open());
        menu.Items.Add("Aufnehmen und bearbeiten", null, (_, _) => editCapture());
        menu.Items.Add("Beenden", null, (_, _) => exit());
        // Uses the system application icon when the icon file is missing from the Assets folder
        // beside the program.
        _tray = new NotifyIcon { Text = "Mivetia", Icon = File.Exists(BrandAssetInfo.IconPath) ? new Icon(BrandAssetInfo.IconPath) : SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
        _tray.DoubleClick += (_, _) => open();
    }

    public bool SetHotkeys(uint modifiers, uint key, uint privateModifiers, uint privateKey)
        => _hotkeys.Set(new(modifiers, key), new(privateModifiers, privateKey));

    public void Notify(string title, string message) => _tray.ShowBalloonTip(5000, title, message, ToolTipIcon.Info);

    /// <summary>Started with Windows, the app waits in the tray (--tray).</summary>
    public static void SetAutostart(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        // The program path is quoted so that a path with spaces stays one argument, with --tray
        // following it.
        if (enabled) run.SetValue("Mivetia", $"\"{Environment.ProcessPath}\" --tray");
        else run.DeleteValue("Mivetia", false);
    }

    protected override void WndProc(ref Message message)
    {
        // A hotkey message carries the id it was registered with in WParam, so the two ids pick
        // the two captures. Every other message goes to the default handling.
        if (message.Msg == Win32.HotkeyMessage && (int)message.WParam == CaptureHotkeys.PublicId) _publicCapture();
        else if (message.Msg == Win32.HotkeyMessage && (int)message.WParam == CaptureHotkeys.PrivateId) _privateCapture();
        else base.WndProc(ref message);
    }

    public void Dispose()
    {
        // Both ids are unregistered on the handle before DestroyHandle, because the handle is what
        // they were registered against.
        Win32.UnregisterHotKey(Handle, CaptureHotkeys.PublicId);
        Win32.UnregisterHotKey(Handle, CaptureHotkeys.PrivateId);
        _tray.Dispose();
        DestroyHandle();
    }
}
