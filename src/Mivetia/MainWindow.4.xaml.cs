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
    private async Task CheckUpdates(bool manual)
    {
        if (_availableUpdate is null || _installingUpdate || _checkingUpdate || _downloadingUpdate || _updatesStopped) return;
        if (!UpdateIdle)
        {
            if (manual)
                UpdateStatus.Text = "Bitte schließe offene Aufnahmen, Uploads und Dialoge zuerst ab und speichere geänderte Vorschautexte.";
            return;
        }

        if (manual)
        {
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
                // Any result other than the primary button, including closing the dialog, cancels
                // the manual update.
                if (await question.ShowAsync() != ContentDialogResult.Primary) return;
            }
            finally { _updateDialogOpen = false; }
        }

        if (_downloadedUpdate is null && !await DownloadUpdate(notify: !manual)) return;
        // An automatic update installs only while automatic updates are enabled and the window is
        // hidden; otherwise the downloaded file is kept for later.
        if (_updatesStopped || !UpdateIdle || (!manual && (!_settings.AutomaticUpdates || _shown)))
        {
            if (!_updatesStopped) UpdateStatus.Text = "Update bereit. Bitte zuerst offene Vorgänge abschließen und dann installieren.";
            return;
        }

        _installingUpdate = true;
        RootGrid.IsHitTestVisible = false;
        try
        {
            // The state is re-checked after verification because the app may have been opened or
            // got busy while the file was being checked; installation only proceeds when nothing
            // is pending.
            await UpdateClient.VerifyFile(_downloadedUpdate!, _availableUpdate, _updateLifetime.Token);
            if (_updatesStopped || !UpdateIdle || (!manual && (!_settings.AutomaticUpdates || _shown)))
            {
                _installingUpdate = false;
                RootGrid.IsHitTestVisible = true;
                if (!_updatesStopped) UpdateStatus.Text = "Update bereit. Wird installiert, sobald Mivetia wieder im Infobereich wartet.";
                return;
            }
            using var handoff = new UpdateHandoff();
            // The presence of unins000.exe beside the app marks an existing installation; in that
            // case its directory is passed to the installer, otherwise null.
            var installDirectory = File.Exists(System.IO.Path.Combine(AppContext.BaseDirectory, "unins000.exe")) ? AppContext.BaseDirectory : null;
            var startInfo = handoff.CreateStartInfo(_downloadedUpdate!, !manual, installDirectory);
            var started = Process.Start(startInfo) ?? throw new IOException("Der Installer konnte nicht gestartet werden.");
            using (started)
            {
                UpdateStatus.Text = "Der Installer prüft die Update-Anfrage …";
                await handoff.WaitUntilReady(started, _updateLifetime.Token);
                // Third re-check: the installer is already running and waiting, so throwing here
                // routes through the catch, which restores input and schedules the next attempt
                // instead of quitting.
                if (_updatesStopped || !UpdateIdle || (!manual && (!_settings.AutomaticUpdates || _shown)))
                    throw new OperationCanceledException("Die App wird weiterhin verwendet. Bitte das Update später erneut starten.");
                // _quit is set before Close so closing exits the app rather than being treated as
                // an ordinary window close; shutdown is approved to the installer only after that.
                _quit = true;
                Close();
                handoff.ApproveShutdown();
            }
        }
        catch (Exception error)
        {
            _installingUpdate = false;
            RootGrid.IsHitTestVisible = true;
            // A failed start blocks further installs for six hours, so a persistent installer
            // error does not retry on every check.
            _nextInstallAttempt = DateTime.UtcNow.AddHours(6);
            if (!_updatesStopped)
                UpdateStatus.Text = "Update konnte nicht gestartet werden: " + error.Message + " Deine aktuelle Version bleibt geöffnet.";
        }
    }

    private async Task LoadGalleryAsync(CancellationToken lifetime)
    {
        if (_disconnecting || _filesClosed) return;
        // Each load takes a new generation; after every await a newer load or a closed view makes
        // this one stop, so stale results never overwrite the list.
        var generation = ++_galleryGeneration;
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
        // A folder that no longer exists on the server resets the view to the root instead of
        // requesting a missing folder.
        if (requestedFolder is not null && !_folders.Any(f => f.Id == requestedFolder))
            _currentFolderId = requestedFolder = null;

        var page = await _api.Files(requestedFolder, _page, query, kindFilter, recursive);
        if (generation != _galleryGeneration || _filesClosed) return;

        GalleryItems.Children.Clear();
        FolderPathLabel.Text = recursive ? "Suche in allen Ordnern" : FolderPath(requestedFolder);
        ToolTipService.SetToolTip(FolderPathLabel, FolderPath(requestedFolder));
        UpFolderButton.IsEnabled = requestedFolder is not null;
        GallerySubtitle.Text = $"{page.Total} Dateien · Privat und geteilt im Überblick";
        PageLabel.Text = $"Seite {_page}";
        PreviousPage.IsEnabled = _page > 1;
        // Another page exists while the items up to this page are fewer than the total, e.g. page
        // 2 with limit 50 and total 120 gives 100 < 120.
        NextPage.IsEnabled = _page * page.Limit < page.Total;

        // Folders are listed only when browsing one folder unfiltered, since search and type
        // filters return files only.
        if (!recursive && kindFilter.Length == 0)
        {
            foreach (var folder in _folders.Where(f => requestedFolder is null ? f.ParentId is null : f.ParentId == requestedFolder).OrderBy(f => f.Name))
                GalleryItems.Children.Add(FolderRow(folder));
        }

        foreach (var file in page.Items)
            GalleryItems.Children.Add(FileRow(file, generation, thumbnailLifetime));

        if (GalleryItems.Children.Count == 0)
            GalleryItems.Children.Add(new TextBlock { Text = query.Length == 0 ? "Hier ist Platz für deine Dateien. Ziehe sie ins Fenster oder wähle „Hochladen“." : "Keine passenden Dateien gefunden.", Margin = new Thickness(0, 20, 0, 0), TextWrapping = TextWrapping.Wrap, Foreground = (Brush)Application.Current.Resources["MutedBrush"] });
    }

    private async Task Share(RemoteFile file)
    {
        try
        {
            var share = await _api.CreateShare(file.Id);
            // The server returns a relative path, so the normalized server address is prefixed to
            // form the full link.
            var link = AppSettings.Normalize(_settings.ServerUrl) + share!.Url;
            if (_clipboardAvailable) DataPackage.CreateFromText(link).SetClipboard();
            ShareCaption.Text = string.IsNullOrWhiteSpace(share.MediaCaption) ? "" : "Aktuelle Einbettung: „" + share.MediaCaption + "“";
            ShareLink.Text = link;
            await ShareDialog.ShowAsync();
        }
        catch (Exception error) { await Dialog("Freigabe nicht möglich", error.Message); }
    }
}
