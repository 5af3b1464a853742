/*
 * Manages the main window's layout, its close and quit paths, and its teardown. Closing is
 * filtered in order: an open file, update or quit dialog blocks it, tray mode hides the window
 * instead, and a pending capture, busy state, import or unfinished transfers queue a confirmation
 * dialog. Only once _quit is set does a close pass these checks. Closed then stops the thumbnail,
 * transfer and update work and disposes the desktop and API helpers. Loaded registers hotkeys,
 * honours a --tray argument, refreshes the account when signed in and starts update checks.
 */
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Mivetia.Services;
using WinRT.Interop;

namespace Mivetia;

#pragma warning disable WINRT004

public sealed partial class MainWindow : Window
{
    private record FolderChoice(string Id, string Label);

    private enum TransferState { Waiting, Uploading, Done, Failed, Cancelled }

    private sealed partial class TransferJob
    {
        public required string Path;
        public required string Name;
        public required string OwnerId;
        public required long Length;
        public required DateTime LastWriteUtc;
        public string FolderId;
        public TransferState State;
        public CancellationTokenSource Cancellation;
        public RemoteFile Result;
    }

    void ResizeLayout(object sender, SizeChangedEventArgs args)
    {
        // For example, a width of 799 gives 16 px side padding and hides both hotkey hints, while
        // 800 or more gives 28 px and shows them.
        var compact = RootGrid.ActualWidth < 800;
        PageRoot.Padding = new Thickness(compact ? 16 : 28, 24, compact ? 16 : 28, 20);
        HotkeyHint.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        PrivateHotkeyHint.Visibility = compact ? Visibility.Collapsed : Visibility.Visible;
        CaptureCard.Padding = new Thickness(compact ? 18 : 28);
    }

    void Escape(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
    {
        // Focused text or password boxes keep the key for typing; otherwise the key is consumed
        // and a paste import is queued.
        if (FocusManager.GetFocusedElement(RootGrid.XamlRoot) is TextBox or PasswordBox) return;
        args.Handled = true;
        Queue(() => Import(CapturePaste));
    }

    void Closing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // The _quit flag bypasses every check below, which lets Quit and RequestQuit finish the
        // close they start.
        if (!_quit && (_fileDialogOpen || _updateDialogOpen || _quitDialogOpen)) { args.Cancel = true; return; }
        // This runs before the work check, so pending captures and transfers carry on in the tray,
        // and _shown records that the window is hidden.
        if (!_quit && _settings.MinimizeToTray)
        {
            args.Cancel = true;
            _shown = false;
            AppWindow.Hide();
            return;
        }
        // The close is cancelled and a confirmation is queued; RequestQuit calls Close again after
        // setting _quit.
        if (!_quit && (_pending is not null || _busy || _importing || TransfersNeedAttention)) { args.Cancel = true; Queue(RequestQuit); }
    }

    void Closed(object sender, WindowEventArgs args)
    {
        StopThumbnails();
        StopTransfers();
        StopUpdates();
        _pairing?.Cancel();
        _desktop.Dispose();
        _api.Dispose();
    }

    async void Loaded(object sender, RoutedEventArgs args)
    {
        _initialized = true;
        if (!_desktop.SetHotkeys(_settings.HotkeyModifiers, _settings.HotkeyKey, _settings.PrivateHotkeyModifiers, _settings.PrivateHotkeyKey))
            Notice("Tastenkombinationen prüfen", _desktop.HotkeyError + " Bitte in den Einstellungen ändern; die Aufnahmebuttons bleiben verfügbar.", InfoBarSeverity.Warning);
        // Starting with --tray hides the window right after loading, leaving only the tray.
        if (Environment.GetCommandLineArgs().Contains("--tray")) { _shown = false; AppWindow.Hide(); }
        if (_api.IsAuthenticated) await Safe(RefreshAccount);
        StartUpdates();
    }

    void HotkeyCapture() { Queue(() => Capture(CaptureMode.Region, false, CaptureIntent.PublicLink)); }
    void PrivateHotkeyCapture() { Queue(() => Capture(CaptureMode.Region, false, CaptureIntent.Private)); }
    void EditHotkeyCapture() { Queue(() => Capture(CaptureMode.Region, true, CaptureIntent.PublicLink)); }
    void OpenTray() { DispatcherQueue.TryEnqueue(ShowMain); }
    void ExitTray() { DispatcherQueue.TryEnqueue(Quit); }
    /// <summary>
    /// True when the item's uint Tag equals the saved hotkey key code.
    /// </summary>
    bool Saved(ComboBoxItem item) => (uint)item.Tag == _settings.HotkeyKey;
    bool PrivateSaved(ComboBoxItem item) => (uint)item.Tag == _settings.PrivateHotkeyKey;
    FolderChoice Folder(RemoteFolder folder) => new(folder.Id, FolderPath(folder.Id));
    Task ReloadEmbed() => LoadEmbedSettings(false);

    /// <summary>Brings the window back from the tray, also when a second launch hands over.</summary>
    internal void ShowMain()
    {
        _shown = true;
        AppWindow.Show();
        Activate();
    }

    /// <summary>
    /// Quitting from the tray asks first while work would be lost, as closing the window does.
    /// </summary>
    void Quit()
    {
        // Shows the window first so the confirmation dialog appears on a visible window, using the
        // same work check as Closing.
        if (_pending is not null || _busy || _importing || TransfersNeedAttention) { ShowMain(); Queue(RequestQuit); return; }
        _quit = true;
        Close();
    }

    async Task RequestQuit()
    {
        // WinUI allows only one ContentDialog at a time, so a second request while one is open
        // does nothing.
        if (_fileDialogOpen || _updateDialogOpen || _quitDialogOpen) return;
        // Closing refuses to close while this flag is set, and finally clears it even if showing
        // the dialog throws.
        _quitDialogOpen = true;
        try
        {
            var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = "Mivetia beenden?", Content = "Eine Aufnahme oder ein Upload ist noch offen und geht beim Beenden verloren.", PrimaryButtonText = "Beenden", CloseButtonText = "Abbrechen", DefaultButton = ContentDialogButton.Close };
            if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        }
        finally { _quitDialogOpen = false; }
        // Reached only when the primary button is chosen; _quit lets this Close pass Closing.
        _quit = true;
        Close();
    }
}
