/*
 * Provides the dialogs for choosing a target folder, entering a name or a link password and
 * managing a file's shares, plus a queue that uploads local files one at a time. The dialog
 * methods share _fileDialogOpen with the update and quit flags, so only one of these dialogs is
 * open at once; each returns a not-confirmed result when another is already open. Picked or
 * dropped paths go to UploadFilesAsync, which builds a TransferJob row per file and queues
 * RunTransfers. RunTransfers uploads Waiting jobs in list order, and SetState keeps each row's
 * buttons matched to its state.
 */
using System.Text.Json;
using System.IO.Compression;
using System.Threading.Channels;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using Microsoft.UI.Input;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Mivetia.Services;
using Windows.ApplicationModel.DataTransfer;
using AppWindow = Microsoft.UI.Windowing.AppWindow;
using Windows.Storage.FileProperties;
using Windows.Graphics;

namespace Mivetia;

public sealed partial class MainWindow
{
    sealed partial class TransferJob
    {
        /// <summary>
        /// Made once per job, as 32 hex digits without hyphens, and sent with every upload attempt
        /// of that job.
        /// </summary>
        public string RequestId = Guid.NewGuid().ToString("N");
        public TextBlock Status = new() { Text = "Wartet …", TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        /// <summary>
        /// Holds a percentage from 0 to 100, which RunTransfers computes from the bytes sent.
        /// </summary>
        public ProgressBar Progress = new() { Minimum = 0, Maximum = 100 };
        public Button Cancel = new() { Content = "Abbrechen" };
        /// <summary>
        /// Retry and Share start collapsed, which matches a Waiting job; SetState changes them from
        /// then on.
        /// </summary>
        public Button Retry = new() { Content = "Erneut versuchen", Visibility = Visibility.Collapsed };
        public Button Share = new() { Content = "Teilen …", Visibility = Visibility.Collapsed };
        /// <summary>
        /// This border is what goes into TransferItems; UploadFilesAsync sets its content.
        /// </summary>
        public Border Row = new();
    }

    void UploadAdditional(object _, RoutedEventArgs __) => Queue(() => Import(ChooseFiles));

    /// <summary>
    /// Returns (false, null) without showing anything if another dialog is open; a confirmed result
    /// with a null id means the root entry was picked.
    /// </summary>
    async Task<(bool Confirmed, string? FolderId)> ChooseTargetFolder(string? excludedFolder, string title)
    {
        if (_fileDialogOpen || _updateDialogOpen || _quitDialogOpen) return (false, null);
        _fileDialogOpen = true;
        try
        {
        // Also refreshes the cached _folders list as a side effect.
        var folders = (await _api.Folders()).Items;
        _folders = folders;

        // Do not let a folder be its own target or move it below one of its
        // descendants.  Excluding descendants is iterative so the rule also
        // works on deep folder trees.
        var excluded = new HashSet<string>();
        if (excludedFolder is not null) excluded.Add(excludedFolder);
        // Example: with A excluded and C (parent B) listed before B (parent A), the first pass
        // adds only B, the second adds C and the third changes nothing. The loop ends because each
        // repeated pass adds at least one new id.
        bool changed;
        do
        {
            changed = false;
            foreach (var child in folders)
                if (child.ParentId is not null && excluded.Contains(child.ParentId))
                    changed |= excluded.Add(child.Id);
        } while (changed);

        // The root entry has a null id and sits first, so confirming without changing the
        // selection targets the root.
        var choices = new List<FolderChoice> { new(null, "Meine Dateien (Start)") };
        choices.AddRange(folders.Where(f => !excluded.Contains(f.Id))
            .Select(Folder)
            .OrderBy(f => f.Label));
        var combo = new ComboBox { Header = "Zielordner", ItemsSource = choices, DisplayMemberPath = nameof(FolderChoice.Label), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The default button is Close, so pressing Enter cancels rather than moves.
        var dialog = new ContentDialog
        {
            XamlRoot = RootGrid.XamlRoot,
            Title = title,
            Content = combo,
            PrimaryButtonText = "Verschieben",
            CloseButtonText = "Abbrechen",
            DefaultButton = ContentDialogButton.Close
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary
            ? (true, ((FolderChoice)combo.SelectedItem).Id)
            : (false, null);
        }
        finally { _fileDialogOpen = false; }
    }

    /// <summary>
    /// Returns the trimmed name, or null when cancelled or when another dialog blocks it; max
    /// limits typing in the box.
    /// </summary>
    internal async Task<string?> AskForName(string title, string initial, int max, string? note = null)
    {
        if (_fileDialogOpen || _updateDialogOpen || _quitDialogOpen) return null;
        _fileDialogOpen = true;
        try
        {
        var name = new TextBox { Text = initial, Header = "Name", MaxLength = max };
        var error = new TextBlock { Foreground = new SolidColorBrush(Colors.Orange), TextWrapping = TextWrapping.Wrap };
        var panel = new StackPanel { Spacing = 12 };
        if (note is not null) panel.Children.Add(new TextBlock { Text = note, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(name);
        panel.Children.Add(error);
        var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = title, Content = panel, PrimaryButtonText = "Speichern", CloseButtonText = "Abbrechen", DefaultButton = ContentDialogButton.Primary };
        // Setting args.Cancel keeps the dialog open with the error shown. For example, "  a/b "
        // trims to "a/b" and is rejected, and spaces only trim to an empty name.
        dialog.PrimaryButtonClick += (_, args) =>
        {
            var value = name.Text.Trim();
            if (value.Length == 0 ||
                value.Any(c => c is '/' or '\\' || char.IsControl(c)))
            {
                args.Cancel = true;
                error.Text = "Bitte einen Namen ohne Schrägstriche oder Steuerzeichen eingeben.";
            }
        };
        // Trims again so the caller gets exactly the value that was checked.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? name.Text.Trim() : null;
        }
        finally { _fileDialogOpen = false; }
    }

    /// <summary>
    /// A confirmed empty password comes back as (true, "") and, as the field header says, means
    /// removing it; callers must tell this apart from (false, null).
    /// </summary>
    internal async Task<(bool Confirmed, string? Password)> AskForPassword()
    {
        if (_fileDialogOpen || _updateDialogOpen || _quitDialogOpen) return (false, null);
        _fileDialogOpen = true;
        try
        {
        var password = new PasswordBox { Header = "Neues Passwort (leer = entfernen)" };
        var error = new TextBlock { Foreground = new SolidColorBrush(Colors.Orange), TextWrapping = TextWrapping.Wrap };
        var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = "Link-Passwort", Content = new StackPanel { Spacing = 12, Children = { password, error } }, PrimaryButtonText = "Speichern", CloseButtonText = "Abbrechen", DefaultButton = ContentDialogButton.Primary };
        dialog.PrimaryButtonClick += (_, args) =>
        {
            int length = password.Password.Length;
            // Only lengths 1 to 3 are rejected, so an empty value or one of 4 or more characters
            // closes the dialog.
            if (length > 0 && length < 4)
            {
                args.Cancel = true;
                error.Text = "Ein Passwort benötigt mindestens 4 Zeichen.";
            }
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? (true, password.Password) : (false, null);
        }
        finally { _fileDialogOpen = false; }
    }

    /// <summary>
    /// Lists the file's shares whose Revoked value is null, each with copy, preview-edit and revoke
    /// controls; the primary button leads to a new share.
    /// </summary>
    async Task ManageShares(RemoteFile file)
    {
        if (_fileDialogOpen || _updateDialogOpen || _quitDialogOpen) return;
        _fileDialogOpen = true;
        // Declared outside the try so it can be read after the finally clears _fileDialogOpen.
        // AskForPassword refuses to open while that flag is set, so it must run after the flag is
        // cleared.
        bool create;
        try
        {
        var shares = (await _api.Shares(file.Id)).Items.Where(s => s.Revoked is null).ToList();
        // One shared text block shows both errors and success messages for every row.
        var error = new TextBlock { Foreground = new SolidColorBrush(Colors.OrangeRed), TextWrapping = TextWrapping.Wrap };
        var list = new StackPanel { Spacing = 10 };
        if (file.IsLegacyPublic) list.Children.Add(new TextBlock { Text = "Der alte öffentliche Bildlink bleibt gültig, bis du die Datei löschst. Hier verwaltest du zusätzlich erstellte Freigaben.", TextWrapping = TextWrapping.Wrap });
        if (shares.Count == 0) list.Children.Add(new TextBlock { Text = "Für diese Datei wurden noch keine zusätzlichen Freigaben erstellt.", TextWrapping = TextWrapping.Wrap });
        foreach (var share in shares)
        {
            var copy = new Button { Content = "Kopieren" };
            copy.Click += (_, _) => CopyText(share.Url);
            var edit = new Button { Content = "Vorschautext bearbeiten" };
            var title = new TextBox { Text = share.Title ?? "", PlaceholderText = "Titel der Vorschau", Header = "Titel (bis 120 Zeichen)", MaxLength = 120 };
            var note = new TextBox { Text = share.Description ?? "", PlaceholderText = "beschreibender Text der Vorschau", Header = "Beschreibung (bis 300 Zeichen)", MaxLength = 300, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 72 };
            var save = new Button { Content = "Speichern" };
            var revoke = new Button { Content = "Widerrufen" };
            var editor = new StackPanel { Spacing = 6, Visibility = Visibility.Collapsed, Children = { title, note, save } };
            var row = new StackPanel { Spacing = 4, Children = { new TextBlock { Text = share.Url, TextWrapping = TextWrapping.Wrap }, new TextBlock { Text = ShareDescription(share), TextWrapping = TextWrapping.Wrap }, new TextBlock { Text = $"{(share.HasPassword ? "geschützt" : "nicht geschützt")} · {(share.MaximumViews is null ? "unbegrenzt" : $"{share.MaximumViews} Aufrufe")}", FontSize = 12, Opacity = 0.7 } } };
            edit.Click += (_, _) => editor.Visibility = editor.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            save.Click += async (_, _) =>
            {
                // The counter goes up before the call and down in finally, so it stays balanced
                // when the update throws.
                title.IsEnabled = note.IsEnabled = save.IsEnabled = false; _activeOperations++;
                try
                {
                    var updated = await _api.UpdateShareEmbed(share.Id, OptionalText(title.Text), OptionalText(note.Text));
                    // The boxes show whatever the server returns, not what was typed.
                    title.Text = updated.Title ?? ""; note.Text = updated.Description ?? "";
                    editor.Visibility = Visibility.Collapsed;
                    error.Text = "Vorschautexte gespeichert. Bereits abgerufene Vorschauen können bei Discord oder WhatsApp noch zwischengespeichert sein.";
                }
                catch (Exception exception) { error.Text = exception.Message; }
                finally { title.IsEnabled = note.IsEnabled = save.IsEnabled = true; _activeOperations--; }
            };
            revoke.Click += async (_, _) =>
            {
                // The button is enabled again only on failure; on success its row is removed.
                revoke.IsEnabled = false; _activeOperations++;
                try
                {
                    await _api.RevokeShare(share.Id);
                    list.Children.Remove(row);
                    error.Text = "Freigabe widerrufen. Bereits gespeicherte Kopien bleiben bestehen.";
                    // If this file is the last stored one, the last-share panel stops showing a
                    // link that may just have been revoked and shows the filename instead.
                    if (_lastStoredFile?.Id == file.Id)
                    {
                        _lastCaptureShare = null;
                        _lastShareUncertain = true;
                        LastShareLink.Header = "Datei";
                        LastShareLink.Text = file.Filename;
                        LastStoredStatus.Text = "ZULETZT GESPEICHERT · FREIGABEN GEÄNDERT";
                        LastShareAction.Content = "Freigaben prüfen …";
                    }
                    // Refresh the gallery only while it is shown.
                    if (GalleryPage.Visibility == Visibility.Visible) await LoadGallery();
                }
                catch (Exception exception) { error.Text = exception.Message; revoke.IsEnabled = true; }
                finally { _activeOperations--; }
            };
            // The preview line shows only the title, so a share with just a description reads
            // "Vorschau: " with nothing after it.
            if (!string.IsNullOrWhiteSpace(share.Title) || !string.IsNullOrWhiteSpace(share.Description))
                row.Children.Add(new TextBlock { Text = $"Vorschau: {share.Title}", FontSize = 12, TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { copy, edit, revoke } });
            row.Children.Add(editor);
            list.Children.Add(row);
        }
        // MaxHeight plus the automatic scroll bar keeps long share lists inside the dialog.
        var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = $"Freigaben für {file.Filename}", Content = new ScrollViewer { Content = new StackPanel { Spacing = 12, Children = { list, error } }, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, PrimaryButtonText = "Neue Freigabe", CloseButtonText = "Schließen" };
        create = await dialog.ShowAsync() == ContentDialogResult.Primary;
        }
        finally { _fileDialogOpen = false; }
        // A new share is created only after this dialog has closed, and only when its primary
        // button was chosen; its password is asked first.
        if (!create) return;
        var (confirmed, password) = await AskForPassword();
        if (confirmed) await Share(file, password);
    }

    /// <summary>
    /// Converts times to local time in dd.MM.yyyy HH:mm; a share with no ExpiresAt reads "ohne
    /// Ablauf".
    /// </summary>
    static string ShareDescription(RemoteShare share)
        => $"Erstellt am {share.CreatedAt.ToLocalTime():dd.MM.yyyy HH:mm} · {(share.ExpiresAt is { } end ? $"gültig bis {end.ToLocalTime():dd.MM.yyyy HH:mm}" : "ohne Ablauf")}";

    /// <summary>
    /// Jobs stay here after finishing or cancelling; list order decides upload order.
    /// </summary>
    readonly List<TransferJob> _transfers = [];

    /// <summary>Transfers that are still waiting, running or failed keep the app from quitting silently.</summary>
    bool TransfersNeedAttention => _transfers.Any(job => job.State is TransferState.Waiting or TransferState.Uploading or TransferState.Failed);

    /// <summary>
    /// Shows a modal Windows Forms picker; only an OK result passes the chosen paths on.
    /// </summary>
    async Task ChooseFiles()
    {
        using System.Windows.Forms.OpenFileDialog dialog = new() { Title = "Dateien hochladen", Multiselect = true };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) await UploadFilesAsync(dialog.FileNames);
    }

    /// <summary>
    /// Only StorageFile items are passed on, so dropped folders are ignored.
    /// </summary>
    Task UploadStorageItems(IReadOnlyList<Windows.Storage.IStorageItem> items)
        => UploadFilesAsync(items.OfType<Windows.Storage.StorageFile>().Select(f => f.Path).ToArray());

    /// <summary>
    /// Each file gets a row on the transfers page; it keeps the account and folder of the moment
    /// it was added, and the uploads run one after another.
    /// </summary>
    Task UploadFilesAsync(IReadOnlyList<string?> files)
    {
        // Without a connected account no job is added and no worker is queued.
        if (_connectedUserId is null) { Notice("Nicht verbunden", "Verbinde dein Discord-Konto, um Dateien hochzuladen.", InfoBarSeverity.Warning); return Task.CompletedTask; }
        // OfType<string> drops null entries.
        foreach (var path in files.OfType<string>())
        {
            var info = new FileInfo(path);
            // Size and last write time are recorded now so RunTransfers can refuse a file that
            // changed while it waited.
            var job = new TransferJob { Path = path, Name = info.Name, OwnerId = _connectedUserId, Length = info.Length, LastWriteUtc = info.LastWriteTimeUtc, FolderId = _currentFolderId };
            // Cancelling a failed file takes it off the list of transfers that need attention.
            job.Cancel.Click += (_, _) => { if (job.State == TransferState.Uploading) job.Cancellation.Cancel(); else SetState(job, TransferState.Cancelled, "Abgebrochen"); };
            // A retry keeps the request id, so a file the server already took is not stored twice.
            job.Retry.Click += (_, _) => { SetState(job, TransferState.Waiting, "Wartet …"); Queue(RunTransfers); };
            // Share is visible only in the Done state, so job.Result has been set by then.
            job.Share.Click += (_, _) => Queue(() => Share(job.Result));
            job.Row.Child = new StackPanel { Spacing = 6, Children = { new TextBlock { Text = job.Name, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold }, job.Progress, job.Status, new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { job.Cancel, job.Retry, job.Share } } } };
            _transfers.Add(job);
            TransferItems.Children.Add(job.Row);
        }
        Notice("Upload gestartet", "Den Fortschritt siehst du unter „Übertragungen“.", InfoBarSeverity.Informational);
        Queue(RunTransfers);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The flag lets only one loop run at a time; a second call returns right away, and the running
    /// loop still reaches new Waiting jobs because it searches again after each upload.
    /// </summary>
    async Task RunTransfers()
    {
        if (_transferWorkerRunning) return;
        _transferWorkerRunning = true;
        try
        {
            // The list is searched anew on every pass, so jobs added or retried during an upload
            // are picked up in list order.
            while (_transfers.FirstOrDefault(job => job.State == TransferState.Waiting) is { } job)
            {
                // Linked to the app-wide lifetime, so either the row's Cancel button or
                // StopTransfers can stop this upload.
                job.Cancellation = CancellationTokenSource.CreateLinkedTokenSource(_transferLifetime.Token);
                SetState(job, TransferState.Uploading, "Wird hochgeladen …");
                try
                {
                    // A job keeps the account that was connected when it was added; if the account
                    // has changed, it fails instead of uploading there.
                    if (job.OwnerId != _connectedUserId) throw new ApiException("Inzwischen ist ein anderes Konto verbunden. Die Datei wurde nicht hochgeladen.");
                    var info = new FileInfo(job.Path);
                    if (!info.Exists || info.Length != job.Length || info.LastWriteTimeUtc != job.LastWriteUtc) throw new IOException("Die Datei wurde seit dem Hinzufügen verändert. Bitte erneut hinzufügen.");
                    await using var source = new FileStream(job.Path, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // Example: a 2,000,000-byte file with 500,000 sent shows 25; Math.Max makes an
                    // empty file divide by 1 and show 0.
                    job.Result = await _api.UploadFile(source, job.Length, job.Path, job.RequestId, job.FolderId, new Progress<long>(sent => job.Progress.Value = 100.0 * sent / Math.Max(job.Length, 1)), job.Cancellation.Token);
                    SetState(job, TransferState.Done, "Hochgeladen");
                }
                catch (OperationCanceledException) { SetState(job, TransferState.Cancelled, "Abgebrochen"); }
                catch (Exception error)
                {
                    SetState(job, TransferState.Failed, error.Message);
                    // The job stays Failed and can be retried once the account is reconnected.
                    if (error is ApiException { Status: System.Net.HttpStatusCode.Unauthorized }) ShowReconnect();
                }
            }
        }
        finally { _transferWorkerRunning = false; }
    }

    /// <summary>
    /// Button visibility by state: Waiting and Uploading show Cancel; Failed shows Cancel and
    /// Retry; Cancelled shows Retry; Done shows Share.
    /// </summary>
    static void SetState(TransferJob job, TransferState state, string status)
    {
        job.State = state;
        job.Status.Text = status;
        job.Cancel.Visibility = state is TransferState.Waiting or TransferState.Uploading or TransferState.Failed ? Visibility.Visible : Visibility.Collapsed;
        job.Retry.Visibility = state is TransferState.Failed or TransferState.Cancelled ? Visibility.Visible : Visibility.Collapsed;
        job.Share.Visibility = state == TransferState.Done ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Tokens linked to the lifetime after this call start out already cancelled.
    /// </summary>
    void StopTransfers() => _transferLifetime.Cancel();
}
