/*
 * Drives the main window: the settings page, account pairing and disconnecting, hotkey setup,
 * drag-and-drop, and the buttons for captures, imports and the gallery. Most click handlers pass
 * their work to Queue, which runs it on the UI thread through Safe, so cancellations, expired
 * sessions and other exceptions become status-bar notices. Operations check shared boolean flags
 * (busy, importing, disconnecting, dialog-open and others) at their start and refuse to overlap.
 * The two generation counters let an async load that finishes after an account change drop its
 * result. Settings are loaded once in the constructor and saved again when hotkeys or toggles
 * change.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Mivetia.Services;
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Windows.ApplicationModel.DataTransfer;
using Windows.Storage;

namespace Mivetia;

public sealed partial class MainWindow
{
    private readonly Settings _settings;
    private readonly ApiClient _api;
    private readonly DesktopIntegration _desktop;
    /// <summary>
    /// RefreshAccount() and LoadGallery() pass on the token of _transferLifetime, so cancelling it
    /// stops those calls.
    /// </summary>
    private readonly CancellationTokenSource _transferLifetime = new(), _updateLifetime = new();
    /// <summary>
    /// _pairing exists only while Connect runs, and its non-null value also serves as the "pairing
    /// in progress" guard; CancelScreenshot_Click cancels _screenshotUpload.
    /// </summary>
    private CancellationTokenSource? _pairing, _screenshotUpload;
    private bool _busy, _importing, _disconnecting, _transferWorkerRunning, _fileDialogOpen, _updateDialogOpen, _quitDialogOpen, _quit, _initialized, _filesClosed;
    private bool _installingUpdate, _checkingUpdate, _downloadingUpdate, _updatesStopped, _lastShareUncertain, _shown = true;
    /// <summary>
    /// Each account change increments both generation counters, and an async load that captured an
    /// older value discards its result. _page counts from 1 and is reset to 1 on search, folder and
    /// account changes.
    /// </summary>
    private int _galleryGeneration, _accountGeneration, _activeOperations, _page = 1;
    /// <summary>
    /// _currentFolderId is null after connect and disconnect, and also when UpFolder_Click finds no
    /// parent for the current folder in _folders.
    /// </summary>
    private string? _connectedUserId, _currentFolderId, _downloadedUpdate;
    private List<RemoteFolder> _folders = [];
    private RemoteFile? _lastStoredFile;
    private RemoteShare? _lastCaptureShare;
    /// <summary>
    /// While a capture is pending, imports, drops and disconnecting are refused.
    /// </summary>
    private CaptureSubmission? _pending;
    private UpdateRelease? _availableUpdate;
    private DateTime _nextInstallAttempt;
    /// <summary>
    /// Holds the last loaded or saved preview defaults; EmbedChanged compares the text boxes
    /// against it.
    /// </summary>
    private EmbedPreferences? _embed;

    public MainWindow()
    {
        InitializeComponent();
        _settings = Settings.Load();
        _api = new ApiClient(_settings.ServerUrl);
        // The DesktopIntegration receives the window's callbacks for the two capture hotkeys, the
        // editor hotkey and the tray open and exit actions.
        _desktop = new DesktopIntegration(HotkeyCapture, PrivateHotkeyCapture, OpenTray, EditHotkeyCapture, ExitTray);
        AppWindow.Closing += Closing;
        base.Closed += Closed;
        base.Closed += (_, _) => _filesClosed = true;
        // Offers 39 keys in both lists: 0x41 to 0x5A (shown by HotkeyText as A to Z), 0x70 to 0x7B
        // (F1 to F12) and 0x2C ("Druck"). Each item's Tag holds the uint that SaveHotkey_Click
        // reads back.
        foreach (uint key in Enumerable.Range(0x41, 26).Concat(Enumerable.Range(0x70, 12)).Append(0x2C))
        {
            HotkeyKey.Items.Add(new ComboBoxItem { Content = HotkeyText(0, key), Tag = key });
            PrivateHotkeyKey.Items.Add(new ComboBoxItem { Content = HotkeyText(0, key), Tag = key });
        }
        HotkeyKey.SelectedItem = HotkeyKey.Items.Cast<ComboBoxItem>().FirstOrDefault(Saved);
        PrivateHotkeyKey.SelectedItem = PrivateHotkeyKey.Items.Cast<ComboBoxItem>().FirstOrDefault(PrivateSaved);
        (ControlKey.IsChecked, ShiftKey.IsChecked, AltKey.IsChecked) = ((_settings.HotkeyModifiers & 2) != 0, (_settings.HotkeyModifiers & 4) != 0, (_settings.HotkeyModifiers & 1) != 0);
        (PrivateControlKey.IsChecked, PrivateShiftKey.IsChecked, PrivateAltKey.IsChecked) = ((_settings.PrivateHotkeyModifiers & 2) != 0, (_settings.PrivateHotkeyModifiers & 4) != 0, (_settings.PrivateHotkeyModifiers & 1) != 0);
        HotkeyHint.Text = HotkeyText();
        PrivateHotkeyHint.Text = HotkeyText(_settings.PrivateHotkeyModifiers, _settings.PrivateHotkeyKey);
        // While _initialized is still false, the Toggled handlers return early, so setting these
        // switches does not write the settings back.
        EditToggle.IsOn = _settings.EditBeforeUpload;
        AutostartToggle.IsOn = _settings.Autostart;
        TrayToggle.IsOn = _settings.MinimizeToTray;
        NotificationToggle.IsOn = _settings.Notify;
    }

    /// <summary>
    /// A new notice replaces the previous title and message, because the status bar shows only one
    /// at a time.
    /// </summary>
    private void Notice(string title, string message, InfoBarSeverity severity)
    {
        StatusBar.Title = title;
        StatusBar.Message = message;
        StatusBar.Severity = severity;
        StatusBar.IsOpen = true;
        // While the window waits in the tray, the notice also goes out as a system notification.
        if (!_shown && _settings.Notify) _desktop.Notify(title, message);
    }

    /// <summary>
    /// Runs the work on the UI thread in the order it was queued; the busy flags, not the queue,
    /// keep operations from overlapping.
    /// </summary>
    private void Queue(Func<Task> work) => DispatcherQueue.TryEnqueue(async () => await Safe(work));

    /// <summary>
    /// Catch order matters. Cancellation becomes an informational notice, and a 401 from the API
    /// also reopens the connect card. Any other exception is shown as an error, so queued work
    /// never throws back into the dispatcher.
    /// </summary>
    private async Task Safe(Func<Task> work)
    {
        try { await work(); }
        catch (OperationCanceledException) { Notice("Abgebrochen", "Der Vorgang wurde abgebrochen.", InfoBarSeverity.Informational); }
        catch (ApiException error) when (error.Status == HttpStatusCode.Unauthorized) { ShowReconnect(); Notice("Bitte erneut verbinden", error.Message, InfoBarSeverity.Warning); }
        catch (Exception error) { Notice("Das hat nicht geklappt", error.Message, InfoBarSeverity.Error); }
    }

    /// <summary>
    /// WinUI shows one dialog at a time, so while another is open the message goes to the status bar.
    /// </summary>
    private async Task Dialog(string title, string message)
    {
        if (_fileDialogOpen || _updateDialogOpen || _quitDialogOpen) { Notice(title, message, InfoBarSeverity.Error); return; }
        _fileDialogOpen = true;
        try { await new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = title, Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, CloseButtonText = "OK" }.ShowAsync(); }
        finally { _fileDialogOpen = false; }
    }

    /// <summary>
    /// When another dialog is already open, this returns false with no notice, so callers treat it
    /// as a cancel. The default button is Close, so pressing Enter does not confirm.
    /// </summary>
    private async Task<bool> ConfirmFileAction(string title, string message, string action)
    {
        if (_fileDialogOpen || _updateDialogOpen || _quitDialogOpen) return false;
        _fileDialogOpen = true;
        try
        {
            var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = title, Content = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap }, PrimaryButtonText = action, CloseButtonText = "Abbrechen", DefaultButton = ContentDialogButton.Close };
            return await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        finally { _fileDialogOpen = false; }
    }

    private void CopyText(string text)
    {
        var package = new DataPackage();
        package.SetText(text);
        Clipboard.SetContent(package);
    }

    /// <summary>
    /// Turns blank or whitespace-only input into null and trims anything else; for example "  Titel
    /// " becomes "Titel".
    /// </summary>
    private static string? OptionalText(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    /// <summary>
    /// The preview defaults are fetched only with a stored login; otherwise the page shows just the
    /// version.
    /// </summary>
    private async Task LoadSettingsPage()
    {
        VersionText.Text = "Version " + UpdateClient.DisplayVersion;
        if (_api.IsAuthenticated) await LoadEmbedSettings(true);
    }

    /// <summary>Preview texts typed on the settings page that are not saved yet.</summary>
    private bool EmbedChanged => _embed is not null && (EmbedTitle.Text != (_embed.Title ?? "") || EmbedDescription.Text != (_embed.Description ?? ""));

    /// <summary>
    /// Opening the page again keeps unsaved text; the reload button replaces it with the saved one.
    /// </summary>
    private async Task LoadEmbedSettings(bool keepChanges)
    {
        if (keepChanges && EmbedChanged) return;
        // If the account changes while the request runs, the loaded defaults belong to the old
        // account and are dropped.
        int generation = _accountGeneration;
        EmbedPreferences loaded = await _api.EmbedDefaults();
        if (generation == _accountGeneration) ResetEmbedSettings(loaded);
    }

    /// <summary>Shows the given account defaults, or empty fields when the account changes.</summary>
    private void ResetEmbedSettings(EmbedPreferences? preferences = null)
    {
        _embed = preferences;
        EmbedTitle.Text = preferences?.Title ?? "";
        EmbedDescription.Text = preferences?.Description ?? "";
    }

    private void SaveEmbed_Click(object sender, RoutedEventArgs e) => Queue(async () =>
    {
        // The counter goes back down in the finally block even when saving throws. The success
        // notice is reached only after a successful save; Safe reports failures.
        _activeOperations++;
        try { ResetEmbedSettings(await _api.SaveEmbedDefaults(EmbedTitle.Text, EmbedDescription.Text)); }
        finally { _activeOperations--; }
        Notice("Gespeichert", "Neue Freigaben ohne eigene Vorschautexte zeigen diese Texte.", InfoBarSeverity.Success);
    });

    private void ReloadEmbed_Click(object sender, RoutedEventArgs e) => Queue(ReloadEmbed);
    private void Update_Click(object sender, RoutedEventArgs e) => Queue(() => CheckUpdates(true));
    /// <summary>
    /// If the current folder is not in _folders, the lookup yields null and the view moves to the
    /// top level; the page resets to 1.
    /// </summary>
    private void UpFolder_Click(object sender, RoutedEventArgs e) { _currentFolderId = _folders.Find(f => f.Id == _currentFolderId)?.ParentId; _page = 1; Queue(LoadGallery); }

    private void NewFolder_Click(object sender, RoutedEventArgs e) => Queue(async () =>
    {
        // A null result from AskForName ends the work without creating anything.
        if (await AskForName("Neuer Ordner", "", 100) is not { } name) return;
        await _api.CreateFolder(name, _currentFolderId);
        await LoadGallery();
    });

    private async Task Connect()
    {
        if (_busy || _importing || _disconnecting || _transferWorkerRunning || _fileDialogOpen || _updateDialogOpen || _quitDialogOpen) { Notice("Vorgang läuft", "Bitte schließe den laufenden Vorgang zuerst ab.", InfoBarSeverity.Informational); return; }
        if (_pairing is not null) { Notice("Browser-Verbindung läuft", "Bestätige die Verbindung im Browser oder brich sie hier ab.", InfoBarSeverity.Informational); return; }
        // The source cancels itself after ten minutes, which bounds the whole pairing even if the
        // server sends a long expiry.
        _pairing = new(TimeSpan.FromMinutes(10));
        ConnectButton.IsEnabled = false;
        CancelPairingButton.Visibility = Visibility.Visible;
        try
        {
            DeviceStart device = await _api.StartPairing(_pairing.Token);
            // Stops before opening the browser if the user pressed cancel during StartPairing.
            _pairing.Token.ThrowIfCancellationRequested();
            Uri verification = new(device.VerificationUri);
            // The browser is only opened for an https address on the mivetia.com host; any other
            // address from the pairing response fails the connect instead of being launched
            // through the shell.
            if (verification.Scheme != Uri.UriSchemeHttps || verification.Host != new Uri("https://mivetia.com").Host) throw new ApiException("Ungültige Adresse für die Konto-Verbindung.");
            Process.Start(new ProcessStartInfo(verification.AbsoluteUri) { UseShellExecute = true });
            Notice("Bestätige Mivetia im Browser", "Melde dich mit Discord an und erlaube die Verbindung dieses Geräts.", InfoBarSeverity.Informational);
            // The expiry is capped at 600 s; ExpiresIn 900 still gives 600 s. The poll interval is
            // at least 3 s, so an Interval of 0 polls every 3 s.
            DateTime expires = DateTime.UtcNow.AddSeconds(Math.Min(device.ExpiresIn, 600));
            while (DateTime.UtcNow < expires)
            {
                await Task.Delay(TimeSpan.FromSeconds(Math.Max(device.Interval, 3)), _pairing.Token);
                DevicePoll poll = await _api.Poll(device, _pairing.Token);
                // Only an approved status with a non-empty token ends the loop; every other answer
                // keeps polling until the expiry.
                if (poll.Status == "approved" && !string.IsNullOrWhiteSpace(poll.Token))
                {
                    // Clears everything belonging to the previous account before storing the new
                    // token, and increments the generations so loads still running for the old
                    // account discard their results.
                    _galleryGeneration++;
                    _accountGeneration++;
                    _page = 1;
                    StopThumbnails();
                    GalleryItems.Children.Clear();
                    _connectedUserId = null;
                    _currentFolderId = null;
                    _folders.Clear();
                    _lastStoredFile = null;
                    LastSharePanel.Visibility = Visibility.Collapsed;
                    ResetEmbedSettings();
                    _api.RememberToken(poll.Token);
                    await RefreshAccount();
                    Notice("Verbunden", "Aufnehmen & teilen erstellt direkt einen Link. Privat aufnehmen und Datei-Uploads bleiben ohne automatische Freigabe.", InfoBarSeverity.Success);
                    return;
                }
            }
            // Reached only when the loop times out; Safe turns the exception into an error notice.
            throw new ApiException("Die Verbindung ist abgelaufen. Bitte starte sie erneut.");
        }
        finally { _pairing?.Dispose(); _pairing = null; ConnectButton.IsEnabled = true; CancelPairingButton.Visibility = Visibility.Collapsed; }
    }

    private async Task Import(Func<Task> operation)
    {
        // Also refuses once the app is quitting, and while a capture is still pending.
        if (_busy || _importing || _pending is not null || _fileDialogOpen || _updateDialogOpen || _quitDialogOpen || _quit) { Notice("Vorgang noch offen", "Bitte schließe die Aufnahme oder den geöffneten Dialog zuerst ab.", InfoBarSeverity.Warning); return; }
        _importing = true;
        try { await operation(); }
        finally { _importing = false; }
    }

    private void ShowReconnect()
    {
        ConnectCard.Visibility = Visibility.Visible;
        SidebarAccount.Text = "Bitte erneut verbinden";
        AccountDetail.Text = "Die Verbindung ist abgelaufen. Verbinde Discord erneut, um weiter hochzuladen.";
    }

    private Task RefreshAccount() => RefreshAccount(_transferLifetime.Token);

    private async Task RefreshAccount(CancellationToken cancellation)
    {
        if (_disconnecting) return;
        int generation = _accountGeneration;
        MeResponse me = await _api.Me(cancellation);
        // Fields are written only if no account change happened during the request.
        if (generation != _accountGeneration) return;
        UserInfo u = me.User;
        _connectedUserId = u.Id;
        SidebarAccount.Text = u.DisplayName ?? u.Username;
        // Without a quota from the server, 3_000_000_000 bytes is assumed. For example,
        // 750_000_000 used gives "750 MB von 3 GB" and a bar value of 25.
        string storage = u.IsUnlimited ? $"{FormatBytes(u.UsedBytes)} · unbegrenzt" : $"{FormatBytes(u.UsedBytes)} von {FormatBytes(u.QuotaBytes ?? 3_000_000_000L)}";
        SidebarStorage.Text = storage;
        SidebarQuota.Value = u.IsUnlimited ? 0 : Math.Clamp(100.0 * u.UsedBytes / (u.QuotaBytes ?? 3_000_000_000L), 0, 100);
        AccountDetail.Text = $"Verbunden als {u.DisplayName ?? u.Username} (@{u.Username})\n{storage}";
        ConnectCard.Visibility = Visibility.Collapsed;
        DisconnectButton.IsEnabled = true;
    }

    private async Task Disconnect()
    {
        // Refuses while any upload, import, pairing or pending capture exists, so nothing in
        // flight still uses the token being revoked.
        if (_busy || _importing || _pairing is not null || _disconnecting || _transferWorkerRunning || _pending is not null) { Notice("Vorgang noch offen", "Bitte beende laufende Uploads und sichere offene Aufnahmen zuerst.", InfoBarSeverity.Informational); return; }
        if (!await ConfirmFileAction("Dieses Gerät trennen?", "Deine Dateien bleiben im Konto gespeichert. Für weitere Uploads musst du Discord erneut verbinden.", "Verbindung trennen")) return;
        _disconnecting = true;
        // Increments the generations before revoking, so loads that started earlier discard their
        // results. StopThumbnails halts the image loading for the old gallery.
        _galleryGeneration++;
        _accountGeneration++;
        StopThumbnails();
        // If Revoke throws, the flag is reset and the local state below stays connected; Safe
        // shows the error.
        try { await _api.Revoke(); }
        finally { _disconnecting = false; }
        // A second increment covers any loads that started while the revoke was still running.
        _galleryGeneration++;
        _accountGeneration++;
        _connectedUserId = null;
        _currentFolderId = null;
        _lastStoredFile = null;
        LastSharePanel.Visibility = Visibility.Collapsed;
        ResetEmbedSettings();
        SidebarAccount.Text = "Noch nicht verbunden";
        SidebarStorage.Text = "3 GB kostenlos mit Discord";
        SidebarQuota.Value = 0;
        AccountDetail.Text = "Noch kein Konto verbunden.";
        ConnectCard.Visibility = Visibility.Visible;
        DisconnectButton.IsEnabled = false;
        GalleryItems.Children.Clear();
        Notice("Gerät getrennt", "Deine Dateien bleiben in deinem Konto gespeichert.", InfoBarSeverity.Informational);
    }

    private Task LoadGallery() => LoadGalleryAsync(_transferLifetime.Token);

    /// <summary>
    /// Uses decimal units, and the separator follows the current culture; 1_500_000 gives "1.5 MB"
    /// and 999 gives "1 KB".
    /// </summary>
    private static string FormatBytes(long bytes) => bytes >= 1_000_000_000 ? $"{bytes / 1_000_000_000.0:0.##} GB" : bytes >= 1_000_000 ? $"{bytes / 1_000_000.0:0.#} MB" : $"{bytes / 1000.0:0.#} KB";
    private string HotkeyText() => HotkeyText(_settings.HotkeyModifiers, _settings.HotkeyKey);
    /// <summary>
    /// Names follow the fixed order Strg, Umschalt, Alt, then the key. For example, modifiers 6
    /// with key 0x2C give "Strg + Umschalt + Druck", and key 0x7B gives "F12".
    /// </summary>
    private static string HotkeyText(uint modifiers, uint key) => string.Join(" + ", new[]
    {
        (modifiers & 2u) != 0 ? "Strg" : null,
        (modifiers & 4u) != 0 ? "Umschalt" : null,
        (modifiers & 1u) != 0 ? "Alt" : null,
        key == 0x2C ? "Druck" : key >= 0x70 ? $"F{key - 0x6F}" : ((char)key).ToString()
    }.Where(value => value is not null));

    private void SaveHotkey_Click(object sender, RoutedEventArgs e)
    {
        uint modifiers = (uint)((ControlKey.IsChecked == true ? 2 : 0) | (ShiftKey.IsChecked == true ? 4 : 0) | (AltKey.IsChecked == true ? 1 : 0));
        uint key = (uint)((ComboBoxItem)HotkeyKey.SelectedItem).Tag;
        uint privateModifiers = (uint)((PrivateControlKey.IsChecked == true ? 2 : 0) | (PrivateShiftKey.IsChecked == true ? 4 : 0) | (PrivateAltKey.IsChecked == true ? 1 : 0));
        uint privateKey = (uint)((ComboBoxItem)PrivateHotkeyKey.SelectedItem).Tag;
        // Both hotkeys are registered before anything is stored; if registration fails, the
        // settings and hints keep their old values.
        if (!_desktop.SetHotkeys(modifiers, key, privateModifiers, privateKey)) { Notice("Tastenkombinationen prüfen", _desktop.HotkeyError, InfoBarSeverity.Warning); return; }
        _settings.HotkeyModifiers = modifiers;
        _settings.HotkeyKey = key;
        _settings.PrivateHotkeyModifiers = privateModifiers;
        _settings.PrivateHotkeyKey = privateKey;
        HotkeyHint.Text = HotkeyText();
        PrivateHotkeyHint.Text = HotkeyText(privateModifiers, privateKey);
        // If saving fails, the new hotkeys are already registered and stay active for this session
        // only.
        try { _settings.Save(); } catch (Exception exception) { Notice("Nur für diese Sitzung geändert", $"Die neuen Kürzel sind aktiv, konnten aber nicht dauerhaft gespeichert werden: {exception.Message}", InfoBarSeverity.Warning); return; }
        Notice("Gespeichert", $"{HotkeyHint.Text} teilt öffentlich; {PrivateHotkeyHint.Text} speichert privat.", InfoBarSeverity.Success);
    }

    /// <summary>
    /// A failed save leaves the in-memory setting changed for this session.
    /// </summary>
    private void EditToggle_Toggled(object sender, RoutedEventArgs e) { if (!_initialized) return; _settings.EditBeforeUpload = EditToggle.IsOn; try { _settings.Save(); } catch (Exception exception) { Notice("Das hat nicht geklappt", exception.Message, InfoBarSeverity.Error); } }

    /// <summary>
    /// One handler serves three switches and always saves all three values.
    /// </summary>
    private async void Settings_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_initialized) return;
        await Safe(() =>
        {
            // Autostart is applied first, so if it throws, none of the three settings is changed
            // in memory.
            DesktopIntegration.SetAutostart(AutostartToggle.IsOn);
            _settings.Autostart = AutostartToggle.IsOn;
            _settings.MinimizeToTray = TrayToggle.IsOn;
            _settings.Notify = NotificationToggle.IsOn;
            _settings.Save();
            return Task.CompletedTask;
        });
    }

    /// <summary>
    /// Drops are accepted only for files, and only when no upload, import, dialog, update
    /// installation, quit or pending capture is in progress.
    /// </summary>
    private void Root_DragOver(object sender, DragEventArgs e) => e.AcceptedOperation = e.DataView.Contains(StandardDataFormats.StorageItems) && !_busy && !_importing && !_fileDialogOpen && !_updateDialogOpen && !_quitDialogOpen && !_installingUpdate && !_quit && _pending is null ? DataPackageOperation.Copy : DataPackageOperation.None;
    private async void Root_Drop(object sender, DragEventArgs e)
    {
        // The deferral keeps the drag operation open until the upload has finished and is
        // completed in every case.
        DragOperationDeferral deferral = e.GetDeferral();
        try
        {
            await Safe(async () =>
            {
                if (!e.DataView.Contains(StandardDataFormats.StorageItems)) return;
                // OfType keeps only files, so dropped folders are ignored, as are items without a
                // path.
                string?[] files = (await e.DataView.GetStorageItemsAsync()).OfType<StorageFile>().Select(f => f.Path).Where(p => !string.IsNullOrWhiteSpace(p)).ToArray();
                if (files.Length > 0) await UploadFilesAsync(files);
            });
        }
        finally { deferral.Complete(); }
    }

    private void Capture_Click(object sender, RoutedEventArgs e) => Queue(() => Capture(CaptureMode.Region));
    private void PrivateCapture_Click(object sender, RoutedEventArgs e) => Queue(() => Capture(CaptureMode.Region, intent: CaptureIntent.Private));
    private void FullScreen_Click(object sender, RoutedEventArgs e) => Queue(() => Capture(CaptureMode.FullScreen));
    private void Window_Click(object sender, RoutedEventArgs e) => Queue(() => Capture(CaptureMode.Window));
    private void EditCapture_Click(object sender, RoutedEventArgs e) => Queue(() => Capture(CaptureMode.Region, editor: true));
    private void ChooseFiles_Click(object sender, RoutedEventArgs e) => Queue(() => Import(ChooseFiles));
    private void Paste_Click(object sender, RoutedEventArgs e) => Queue(() => Import(CapturePaste));
    private void Connect_Click(object sender, RoutedEventArgs e) => Queue(Connect);
    /// <summary>
    /// Cancelling makes Connect's delay or poll throw, which Safe reports as cancelled; the finally
    /// block in Connect then resets the buttons.
    /// </summary>
    private void CancelPairing_Click(object sender, RoutedEventArgs e) => _pairing?.Cancel();
    private void Disconnect_Click(object sender, RoutedEventArgs e) => Queue(Disconnect);
    private void CopyLast_Click(object sender, RoutedEventArgs e)
    {
        // A link from the last capture is copied right away. Otherwise a stored file gets a new
        // share, or the share manager opens when the state of its last share is uncertain.
        if (_lastCaptureShare is not null) { CopyText(_lastCaptureShare.Url); return; }
        if (_lastStoredFile is not null) Queue(() => _lastShareUncertain ? ManageShares(_lastStoredFile) : Share(_lastStoredFile));
    }

    private void CancelScreenshot_Click(object sender, RoutedEventArgs e) => _screenshotUpload?.Cancel();
    private void Retry_Click(object sender, RoutedEventArgs e) => Queue(UploadPending);
    private void DiscardPending_Click(object sender, RoutedEventArgs e)
    {
        // Ignored while an upload runs, so the pending capture cannot vanish from under it.
        if (_busy) return;
        bool stored = _pending?.UploadedFile is not null;
        _pending = null;
        RetryPanel.Visibility = Visibility.Collapsed;
        // A file that already reached the account stays there, and the notice says so instead of
        // closing the status bar.
        if (stored)
        {
            Notice("Lokalen Versuch geschlossen", "Die Datei bleibt im Konto. Bereits angelegte Freigaben bleiben gültig und können dort geprüft oder widerrufen werden.", InfoBarSeverity.Informational);
            return;
        }
        StatusBar.IsOpen = false;
    }

    private void SavePending_Click(object sender, RoutedEventArgs e) => Queue(async () =>
    {
        if (_pending is null || _busy) return;
        using System.Windows.Forms.SaveFileDialog dialog = new() { Title = "Bild lokal speichern", FileName = _pending.Filename, Filter = $"Bild|*{Path.GetExtension(_pending.Filename)}" };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            // Writes the pending bytes locally without clearing _pending, so retrying or
            // discarding is still possible.
            await File.WriteAllBytesAsync(dialog.FileName, _pending.Bytes);
            Notice("Lokal gespeichert", "Dein Bild wurde gespeichert.", InfoBarSeverity.Success);
        }
    });

    /// <summary>
    /// The account is refreshed first; if that throws, the gallery is not reloaded.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) => Queue(async () => { await RefreshAccount(); await LoadGallery(); });
    private void Search_QuerySubmitted(AutoSuggestBox sender, AutoSuggestBoxQuerySubmittedEventArgs args) { _page = 1; Queue(LoadGallery); }
    /// <summary>
    /// The page never goes below 1. Next has no upper bound here.
    /// </summary>
    private void Previous_Click(object sender, RoutedEventArgs e) { if (_page > 1) _page--; Queue(LoadGallery); }
    private void Next_Click(object sender, RoutedEventArgs e) { _page++; Queue(LoadGallery); }
}
