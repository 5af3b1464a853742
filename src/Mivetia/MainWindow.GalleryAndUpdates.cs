/*
 * Runs two parts of the main window: a background update cycle that finds, downloads, verifies and
 * hands a release to an external installer, and the file gallery that lists folders and a page of
 * files from the API. StartUpdates polls hourly and stores the release in _availableUpdate. While
 * the window is hidden and _nextInstallAttempt has passed, it calls CheckUpdates, which uses
 * DownloadUpdate and then UpdateHandoff to start the installer and close the window. The flags
 * _checkingUpdate, _downloadingUpdate, _installingUpdate and _updatesStopped, together with
 * UpdateIdle, keep these steps from overlapping with each other or with other work. Each gallery
 * load raises _galleryGeneration and renews the thumbnail token, so results from older loads are
 * dropped.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Shapes;
using WinRT.Interop;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics;
using Windows.Storage.Streams;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Composition;
using System.Numerics;
using WinDrawing = System.Drawing;
using WinDrawing2D = System.Drawing.Drawing2D;

using Mivetia.Services;
using Mivetia.Native;

namespace Mivetia;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Takes an update from download to installer start; manual is true for the button and false
    /// for the tray attempt. After each await it checks again for a stop, for idleness and, on the
    /// automatic path, for the setting and a hidden window, because the user may open the window or
    /// start work while a step runs.
    /// </summary>
    private async Task CheckUpdates(bool manual)
    {
        // Returns quietly when there is no release or another update step is already running, so a
        // second click cannot start a parallel run.
        if (_availableUpdate is null || _installingUpdate || _checkingUpdate || _downloadingUpdate || _updatesStopped) return;
        if (!UpdateIdle)
        {
            // Only the manual path explains why it waits; the automatic path simply tries again on
            // a later hourly pass.
            if (manual)
                UpdateStatus.Text = "Bitte schließe offene Aufnahmen, Uploads und Dialoge zuerst ab und speichere geänderte Vorschautexte.";
            return;
        }

        if (manual)
        {
            // _updateDialogOpen is part of UpdateIdle, so idle checks fail while the question is
            // shown; finally resets it even when ShowAsync throws.
            _updateDialogOpen = true;
            try
            {
                var question = new ContentDialog
                {
                    XamlRoot = RootGrid.XamlRoot,
                    Title = "Mivetia " + _availableUpdate.Version + " installieren?",
                    Content = "Mivetia lädt das Update, prüft die Datei und startet nach der Installation neu. Deine Einstellungen und Anmeldung bleiben erhalten.",
                    PrimaryButtonText = "Aktualisieren", CloseButtonText = "Abbrechen", DefaultButton = ContentDialogButton.Close
                };
                if (await question.ShowAsync() != ContentDialogResult.Primary) return;
            }
            finally { _updateDialogOpen = false; }
        }

        // A file already downloaded for this release is reused, because StartUpdates clears
        // _downloadedUpdate when the version changes. Only the automatic path asks for a notice.
        if (_downloadedUpdate is null && !await DownloadUpdate(notify: !manual)) return;
        // An automatic install also needs AutomaticUpdates switched on and a hidden window;
        // otherwise the downloaded file waits for a later attempt.
        if (_updatesStopped || !UpdateIdle || (!manual && (!_settings.AutomaticUpdates || _shown)))
        {
            if (!_updatesStopped) UpdateStatus.Text = "Update bereit. Bitte zuerst offene Vorgänge abschließen und dann installieren.";
            return;
        }

        // Turning off hit testing on the root grid blocks input during verification and handoff,
        // so no new work can start halfway through.
        _installingUpdate = true;
        RootGrid.IsHitTestVisible = false;
        try
        {
            // The stored file is checked against the release data right before installing;
            // StopUpdates cancels this through _updateLifetime, and any throw goes to the catch
            // below.
            await UpdateClient.VerifyFile(_downloadedUpdate!, _availableUpdate, _updateLifetime.Token);
            // This branch returns normally, so it restores the flag and input itself instead of
            // relying on the catch.
            if (_updatesStopped || !UpdateIdle || (!manual && (!_settings.AutomaticUpdates || _shown)))
            {
                _installingUpdate = false;
                RootGrid.IsHitTestVisible = true;
                if (!_updatesStopped) UpdateStatus.Text = "Update bereit. Wird installiert, sobald Mivetia wieder im Infobereich wartet.";
                return;
            }
            using var handoff = new UpdateHandoff();
            // A copy with unins000.exe in its base directory passes that directory to the handoff;
            // any other copy passes null.
            var installDirectory = File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "unins000.exe")) ? AppContext.BaseDirectory : null;
            var startInfo = handoff.CreateStartInfo(_downloadedUpdate!, !manual, installDirectory);
            // A null result from Process.Start becomes an exception so it follows the same failure
            // path as every other error.
            var started = Process.Start(startInfo) ?? throw new IOException("Der Installer konnte nicht gestartet werden.");
            using (started)
            {
                UpdateStatus.Text = "Der Installer prüft die Update-Anfrage …";
                // Waits for the started installer to report through the handoff; a cancellation or
                // failure throws into the catch.
                await handoff.WaitUntilReady(started, _updateLifetime.Token);
                // Last check before shutdown; throwing here reuses the catch to restore input and
                // schedule a retry.
                if (_updatesStopped || !UpdateIdle || (!manual && (!_settings.AutomaticUpdates || _shown)))
                    throw new OperationCanceledException("Die App wird weiterhin verwendet. Bitte das Update später erneut starten.");
                // The window is closed first, and only then is the handoff approved.
                _quit = true;
                Close();
                handoff.ApproveShutdown();
            }
        }
        catch (Exception error)
        {
            // Every failure pushes the next automatic attempt six hours out. For example, a
            // failure at 10:00 UTC means the next try is the first hourly pass at or after 16:00.
            // Manual attempts do not look at this time.
            _installingUpdate = false;
            RootGrid.IsHitTestVisible = true;
            _nextInstallAttempt = DateTime.UtcNow.AddHours(6);
            // After StopUpdates, no status text is written.
            if (!_updatesStopped)
                UpdateStatus.Text = "Update konnte nicht gestartet werden: " + error.Message + " Deine aktuelle Version bleibt geöffnet.";
        }
    }

    /// <summary>
    /// Rebuilds the list for the current folder, page, search text and kind filter. All inputs are
    /// read before the first await, so one load uses one consistent set of values. After each await
    /// the generation is compared, and a newer load makes this one return without touching the
    /// list.
    /// </summary>
    private async Task LoadGalleryAsync(CancellationToken lifetime)
    {
        if (_disconnecting || _filesClosed) return;
        // The counter is incremented before any await, so the latest call holds the highest
        // number. For example, if loads 5 and 6 overlap, load 5 sees 6 after its await and stops.
        var generation = ++_galleryGeneration;
        // The previous list's thumbnails are cancelled even when this load ends early.
        var thumbnailLifetime = BeginGalleryThumbnails();
        if (!_api.IsAuthenticated)
        {
            GalleryItems.Children.Clear();
            GalleryItems.Children.Add(new TextBlock { Text = "Verbinde dein Discord-Konto, um deine privaten Dateien zu sehen.", TextWrapping = TextWrapping.Wrap });
            return;
        }

        var requestedFolder = _currentFolderId;
        var query = SearchBox.Text.Trim();
        var recursive = AllFoldersSearch.IsChecked == true;
        var kindFilter = (FileKindFilter.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "";

        var folderPage = await _api.Folders();
        if (generation != _galleryGeneration || _filesClosed) return;
        _folders = folderPage.Items;
        // A folder that no longer exists sends the view back to the root before files are
        // requested.
        if (requestedFolder is not null && !_folders.Any(f => f.Id == requestedFolder))
            _currentFolderId = requestedFolder = null;

        var page = await _api.Files(requestedFolder, _page, query, kindFilter, recursive);
        if (generation != _galleryGeneration || _filesClosed) return;

        // The list is cleared only after both requests have succeeded, so a request that throws
        // leaves the previous rows in place.
        GalleryItems.Children.Clear();
        // A search across all folders shows a fixed label, while the tooltip still shows the
        // folder's full path.
        FolderPathLabel.Text = recursive ? "Suche in allen Ordnern" : FolderPath(requestedFolder);
        ToolTipService.SetToolTip(FolderPathLabel, FolderPath(requestedFolder));
        UpFolderButton.IsEnabled = requestedFolder is not null;
        GallerySubtitle.Text = $"{page.Total} Dateien · Privat und geteilt im Überblick";
        PageLabel.Text = $"Seite {_page}";
        PreviousPage.IsEnabled = _page > 1;
        // A next page exists while the rows up to this page are fewer than the total. With a limit
        // of 50 on page 2, a total of 120 enables it (100 < 120), and a total of 100 disables it.
        NextPage.IsEnabled = _page * page.Limit < page.Total;

        // Subfolders appear only in a plain folder view; an all-folders search or a kind filter
        // shows files alone.
        if (!recursive && kindFilter.Length == 0)
        {
            // At the root, folders without a parent are listed; inside a folder, its direct
            // children are listed, sorted by name.
            foreach (var folder in _folders.Where(f => requestedFolder is null ? f.ParentId is null : f.ParentId == requestedFolder).OrderBy(f => f.Name))
                GalleryItems.Children.Add(FolderRow(folder));
        }

        foreach (var file in page.Items)
            GalleryItems.Children.Add(FileRow(file, generation, thumbnailLifetime));

        // The placeholder depends only on the query: an empty query invites an upload, any other
        // query reports that nothing matched.
        if (GalleryItems.Children.Count == 0)
            GalleryItems.Children.Add(new TextBlock { Text = query.Length == 0 ? "Hier ist Platz für deine Dateien. Ziehe sie ins Fenster oder wähle „Hochladen“." : "Keine passenden Dateien gefunden.", Margin = new Thickness(0, 20, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.Resources["MutedBrush"] });
    }

    /// <summary>
    /// Creates a share, treating an empty password as none, and hands the URL to CopyText before
    /// the dialog opens. Errors are shown in a dialog instead of being thrown to the queue.
    /// </summary>
    private async Task Share(RemoteFile file, string? password = null)
    {
        try
        {
            var share = await _api.Share(file.Id, string.IsNullOrEmpty(password) ? null : password, null);
            CopyText(share.Url);
            ShareCaption.Text = string.IsNullOrWhiteSpace(share.Title) ? "" : "Aktuelle Einbettung: „" + share.Title + "“";
            ShareLink.Text = share.Url;
            await ShareDialog.ShowAsync();
        }
        catch (Exception error) { await Dialog("Freigabe nicht möglich", error.Message); }
    }

    /// <summary>
    /// Source for the current gallery's thumbnail downloads; each load replaces it.
    /// </summary>
    private CancellationTokenSource? _thumbnails;

    /// <summary>Cancels the thumbnails of the previous gallery load and starts a new lifetime.</summary>
    private CancellationToken BeginGalleryThumbnails()
    {
        StopThumbnails();
        _thumbnails = new();
        return _thumbnails.Token;
    }

    private void StopThumbnails() => _thumbnails?.Cancel();

    /// <summary>
    /// Climbs from the folder through ParentId in _folders and puts each name in front. For
    /// example, "Urlaub" inside the root folder "Bilder" gives "Meine Dateien / Bilder / Urlaub". A
    /// null or unknown id gives only "Meine Dateien".
    /// </summary>
    private string FolderPath(string? id)
    {
        var names = new List<string>();
        for (var folder = _folders.Find(f => f.Id == id); folder is not null; folder = _folders.Find(f => f.Id == folder.ParentId)) names.Insert(0, folder.Name);
        return string.Join(" / ", names.Prepend("Meine Dateien"));
    }

    /// <summary>
    /// Card layout: the content sits above a horizontal row of the given buttons.
    /// </summary>
    private static Border Row(UIElement content, params Button[] actions) => new()
    {
        Padding = new Thickness(12),
        CornerRadius = new CornerRadius(6),
        Background = (Brush)Application.Current.Resources["CardBackgroundFillColorDefaultBrush"],
        Child = new StackPanel { Spacing = 8, Children = { content, Buttons(actions) } }
    };

    private static StackPanel Buttons(Button[] actions)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var action in actions) panel.Children.Add(action);
        return panel;
    }

    /// <summary>
    /// Each button runs its work through Queue, and every change reloads the gallery afterwards so
    /// the rows match the server.
    /// </summary>
    private UIElement FolderRow(RemoteFolder folder)
    {
        var open = new Button { Content = "Öffnen" };
        // Opening resets the page to 1, because the old page number belonged to the previous
        // folder.
        open.Click += (_, _) => { _currentFolderId = folder.Id; _page = 1; Queue(LoadGallery); };
        var rename = new Button { Content = "Umbenennen" };
        rename.Click += (_, _) => Queue(async () =>
        {
            // A null name means the dialog was cancelled, and nothing is sent.
            if (await AskForName("Ordner umbenennen", folder.Name, 100) is not { } name) return;
            await _api.RenameFolder(folder.Id, name);
            await LoadGallery();
        });
        var move = new Button { Content = "Verschieben" };
        move.Click += (_, _) => Queue(async () =>
        {
            var (confirmed, target) = await ChooseTargetFolder(folder.Id, $"„{folder.Name}“ verschieben");
            if (!confirmed) return;
            await _api.MoveFolder(folder.Id, target);
            await LoadGallery();
        });
        var delete = new Button { Content = "Löschen" };
        delete.Click += (_, _) => Queue(async () =>
        {
            // The confirmation only asks; whether the folder is empty is decided by the API, and
            // its error reaches Queue.
            if (!await ConfirmFileAction($"„{folder.Name}“ löschen?", "Nur ein leerer Ordner kann gelöscht werden.", "Löschen")) return;
            await _api.DeleteFolder(folder.Id);
            await LoadGallery();
        });
        return Row(new TextBlock { Text = "Ordner · " + folder.Name, FontWeight = FontWeights.SemiBold }, open, rename, move, delete);
    }

    /// <summary>
    /// The row keeps the generation and token of the load that built it. Thumbnails are started
    /// only for image files and are not awaited, so rows appear at once.
    /// </summary>
    private UIElement FileRow(RemoteFile file, int generation, CancellationToken thumbnails)
    {
        var preview = new Image { Width = 64, Height = 64, Stretch = Stretch.UniformToFill };
        if (file.Kind == "image") _ = ShowThumbnail();
        // Example: a file with two active shares in the root reads "size · 05.03.2024 14:30 · 2
        // Freigaben · Meine Dateien". The time is shown in local time.
        var details = $"{FormatBytes(file.SizeBytes)} · {file.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm} · {(file.ActiveShares.Count == 0 ? "privat" : $"{file.ActiveShares.Count} Freigaben")} · {FolderPath(file.FolderId)}";
        var info = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { preview, new StackPanel { Children = { new TextBlock { Text = file.Filename, FontWeight = FontWeights.SemiBold }, new TextBlock { Text = details, FontSize = 12, Foreground = (Brush)Application.Current.Resources["MutedBrush"] } } } } };
        var share = new Button { Content = "Link kopieren" };
        share.Click += (_, _) => Queue(() => Share(file));
        var shares = new Button { Content = "Freigaben …" };
        shares.Click += (_, _) => Queue(() => ManageShares(file));
        var rename = new Button { Content = "Umbenennen" };
        rename.Click += (_, _) => Queue(async () =>
        {
            if (await AskForName("Datei umbenennen", file.Filename, 255) is not { } name) return;
            await _api.RenameFile(file.Id, name);
            await LoadGallery();
        });
        var move = new Button { Content = "Verschieben" };
        move.Click += (_, _) => Queue(async () =>
        {
            var (confirmed, target) = await ChooseTargetFolder(null, $"„{file.Filename}“ verschieben");
            if (!confirmed) return;
            await _api.MoveFile(file.Id, target!);
            await LoadGallery();
        });
        var delete = new Button { Content = "Löschen" };
        delete.Click += (_, _) => Queue(async () =>
        {
            if (!await ConfirmFileAction($"„{file.Filename}“ löschen?", "Die Datei und alle ihre Freigaben werden endgültig gelöscht.", "Löschen")) return;
            await _api.DeleteFile(file.Id);
            await LoadGallery();
        });
        return Row(info, share, shares, rename, move, delete);

        async Task ShowThumbnail()
        {
            // A file without a preview, or a gallery that moved on, simply keeps the empty picture.
            try
            {
                var bytes = await _api.Thumbnail(file.Id, thumbnails);
                using var stream = await PreviewImageData.Open(bytes, thumbnails);
                // Checked after download and opening, before decoding, so a row from a replaced
                // list never gets an image.
                if (generation != _galleryGeneration) return;
                var image = new BitmapImage();
                await image.SetSourceAsync(stream);
                preview.Source = image;
            }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Downloads are kept in an Updates folder under the data directory, which StartUpdates tidies
    /// before its first check.
    /// </summary>
    private string UpdateDirectory => System.IO.Path.Combine(Settings.DataDirectory, "Updates");

    /// <summary>
    /// Checks now and then for a release; while the window waits in the tray, it also tries the
    /// automatic install, at the earliest at _nextInstallAttempt.
    /// </summary>
    private async void StartUpdates()
    {
        UpdateClient.CleanupDownloads(UpdateDirectory);
        using var client = new UpdateClient();
        while (!_updatesStopped)
        {
            _checkingUpdate = true;
            try
            {
                var release = await client.Check(UpdateClient.CurrentVersion, _updateLifetime.Token);
                // When the version changes, including to no release, the old download is dropped
                // so CheckUpdates loads the new one.
                if (release?.Version != _availableUpdate?.Version) _downloadedUpdate = null;
                _availableUpdate = release;
                UpdateStatus.Text = release is null ? "Mivetia ist aktuell." : $"Mivetia {release.Version} ist verfügbar.";
                UpdateButton.Visibility = release is null ? Visibility.Collapsed : Visibility.Visible;
            }
            catch (Exception error) when (!_updatesStopped) { UpdateStatus.Text = "Die Update-Prüfung ist fehlgeschlagen: " + error.Message; }
            catch (Exception) { return; }
            finally { _checkingUpdate = false; }
            // Automatic installs are tried only while the window is hidden and the retry time has
            // passed.
            if (!_shown && DateTime.UtcNow >= _nextInstallAttempt) await Safe(() => CheckUpdates(false));
            // StopUpdates cancels this delay, which ends the loop at once.
            try { await Task.Delay(TimeSpan.FromHours(1), _updateLifetime.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    /// <summary>
    /// The flag is set before cancelling, so code resumed by the cancellation already sees the stop
    /// and skips its status text.
    /// </summary>
    private void StopUpdates()
    {
        _updatesStopped = true;
        _updateLifetime.Cancel();
    }

    /// <summary>
    /// Returns true once the file is stored in _downloadedUpdate. Progress is shown rounded; for
    /// example, 42.6 becomes "43 %". Progress&lt;T&gt; runs its callback on the context captured
    /// when it was created.
    /// </summary>
    private async Task<bool> DownloadUpdate(bool notify)
    {
        _downloadingUpdate = true;
        try
        {
            using var client = new UpdateClient();
            _downloadedUpdate = await client.Download(_availableUpdate!, UpdateDirectory, new Progress<double>(percent => UpdateStatus.Text = $"Update wird geladen … {percent:0} %"), _updateLifetime.Token);
            UpdateStatus.Text = $"Mivetia {_availableUpdate!.Version} ist geladen und geprüft.";
            if (notify) Notice("Update bereit", $"Mivetia {_availableUpdate.Version} wird installiert, sobald nichts mehr offen ist.", InfoBarSeverity.Informational);
            return true;
        }
        catch (Exception error) when (!_updatesStopped)
        {
            UpdateStatus.Text = "Das Update konnte nicht geladen werden: " + error.Message;
            return false;
        }
        finally { _downloadingUpdate = false; }
    }

    /// <summary>
    /// An update waits while a capture, upload, import, dialog or other operation runs, while a
    /// transfer needs attention and while preview texts are not saved.
    /// </summary>
    private bool UpdateIdle => !_busy && !_importing && _pending is null && !_fileDialogOpen && !_updateDialogOpen && !_quitDialogOpen
        && _activeOperations == 0 && _pairing is null && !_disconnecting && !TransfersNeedAttention && !EmbedChanged;
}
