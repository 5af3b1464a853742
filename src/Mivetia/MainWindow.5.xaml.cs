using Microsoft.UI.Dispatching;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Mivetia.Services;
using Windows.System;
using WinRT.Interop;
namespace Mivetia;

public sealed partial class MainWindow : Window
{
    private async Task UploadFile(RemoteFile file)
    {
        // WinUI allows only one open ContentDialog per XamlRoot, so any open file, update or quit
        // dialog makes this call a no-op.
        if (_fileDialogOpen || _updateDialogOpen || _quitDialogOpen) return;
        _fileDialogOpen = true;
        try
        {
        var shares = (await _api.Shares(file.Id)).Items;
        var list = new StackPanel { Spacing = 16 };
        var error = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Colors.Orange) };
        // This block serves as the shared status line for copy, save and revoke messages in every
        // row.
        list.Children.Add(error);
        if (file.IsLegacyPublic) list.Children.Add(new TextBlock { Text = "Der alte öffentliche Bildlink bleibt gültig, bis du die Datei löschst. Hier verwaltest du zusätzlich erstellte Freigaben.", TextWrapping = TextWrapping.Wrap });
        if (shares.Count == 0) list.Children.Add(new TextBlock { Text = "Für diese Datei wurden noch keine zusätzlichen Freigaben erstellt.", TextWrapping = TextWrapping.Wrap });
        foreach (var share in shares)
        {
            var row = new StackPanel { Spacing = 8 };
            row.Children.Add(new TextBlock { Text = ShareDescription(share), TextWrapping = TextWrapping.Wrap });
            row.Children.Add(new TextBox { Text = share.Url, IsReadOnly = true, Header = "Freigabelink" });
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            var copy = new Button { Content = "Link kopieren" };
            copy.Click += (_, _) => { CopyToClipboard(share.Url); error.Text = "Link in die Zwischenablage kopiert."; };
            var preview = new Button { Content = "Vorschau ändern" };
            var editor = new StackPanel { Spacing = 8, Visibility = Visibility.Collapsed };
            var bodyTitle = new TextBox { Header = "Titel (bis 120 Zeichen)", MaxLength = 120, Text = share.Title ?? "", PlaceholderText = "Kontovorgabe verwenden" };
            var bodyDescription = new TextBox { Header = "Beschreibung (bis 300 Zeichen)", MaxLength = 300, Text = share.Description ?? "", PlaceholderText = "Kontovorgabe verwenden", TextWrapping = TextWrapping.Wrap, AcceptsReturn = true, MinHeight = 80 };
            var save = new Button { Content = "Vorschautext speichern" };
            editor.Children.Add(bodyTitle);
            editor.Children.Add(bodyDescription);
            editor.Children.Add(new TextBlock { Text = "Leer = Kontovorgabe. Passwort und Ablauf bleiben erhalten.", TextWrapping = TextWrapping.Wrap, FontSize = 12 });
            editor.Children.Add(save);
            preview.Click += (_, _) => editor.Visibility = editor.Visibility == Visibility.Collapsed ? Visibility.Visible : Visibility.Collapsed;
            save.Click += async (_, _) =>
            {
                // The file URL and settings change only after the server accepts the new text.
                try { await _api.UpdateShareText(share.Id, bodyTitle.Text, bodyDescription.Text); error.Text = "Vorschau aktualisiert."; editor.Visibility = Visibility.Collapsed; file.Url = share.Url; Assets.Browser.Save(_settings); }
                catch (Exception ex) { error.Text = ex.Message; }
            };
            var revoke = new Button { Content = "Widerrufen" };
            revoke.Click += async (_, _) =>
            {
                await _api.RevokeShare(share.Id);
                // If the revoked link was the selected or current link, clear it from the file and
                // from settings so the dead URL is not offered again.
                if (share.Selected || file.Url == share.Url) { file.Url = ""; _settings.LastUrl = ""; Assets.Browser.Save(_settings); }
                error.Text = "Freigabe widerrufen. Er kann nicht mehr geöffnet werden.";
                list.Children.Remove(row);
            };
            actions.Children.Add(copy); actions.Children.Add(preview); actions.Children.Add(revoke);
            row.Children.Add(actions); row.Children.Add(editor); list.Children.Add(row);
        }
        var dialog = new ContentDialog { XamlRoot = RootGrid.XamlRoot, Title = "Freigaben verwalten", Content = new ScrollViewer { Content = list, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, CloseButtonText = "Schließen" };
        await dialog.ShowAsync();
        }
        finally { _fileDialogOpen = false; }
    }
    private async void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // SelectionChanged can fire before the named page elements are assigned. A null
        // CaptureScroll means there is nothing to switch yet.
        if (CaptureScroll == null) return;
        // The settings item carries no Tag. A missing item or Tag falls back to the capture page.
        var page = args.IsSettingsSelected ? "settings" : (args.SelectedItem as NavigationViewItem)?.Tag?.ToString() ?? "capture";
        CaptureScroll.Visibility = page == "capture" ? Visibility.Visible : Visibility.Collapsed;
        GalleryPage.Visibility = page == "gallery" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
        ProPage.Visibility = page == "pro" ? Visibility.Visible : Visibility.Collapsed;
        TransfersPage.Visibility = page == "transfers" ? Visibility.Visible : Visibility.Collapsed;
        if (_initialized && page == "gallery") await Safe(LoadGallery);
        if (_initialized && page == "settings") await Safe(LoadSettingsPage);
    }
    private async Task CapturePaste()
    {
        var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
        // Copied files take precedence over bitmap data when the clipboard holds both.
        if (content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            var items = await content.GetStorageItemsAsync();
            await UploadStorageItems(items);
            return;
        }
        if (!content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap)) { Notice("Kein Bild gefunden", "Kopiere zuerst ein Bild in die Zwischenablage.", InfoBarSeverity.Informational); return; }
        var reference = await content.GetBitmapAsync();
        using var source = await reference.OpenReadAsync();
        // Caps the clipboard image at 32 MiB (33,554,432 bytes) before any bytes are read, which
        // also keeps the uint cast and the int-sized buffer in range.
        if (source.Size > 32ul * 1024 * 1024) throw new ApiException("Das Bild in der Zwischenablage ist größer als 32 MB.", null);
        using var input = new Windows.Storage.Streams.DataReader(source);
        var loaded = await input.LoadAsync((uint)source.Size);
        // LoadAsync can return fewer bytes than requested, so the buffer is sized to what actually
        // loaded.
        var buffer = new byte[(int)loaded];
        input.ReadBytes(buffer);
        using var image = await DecodeBitmap(buffer);
        System.Drawing.Bitmap? edited = null;
        try
        {
            if (_settings.EditBeforeUpload)
            {
                using var editor = new ImageEditor(image, CaptureIntent.Private);
                // Cancelling the editor skips the upload. The finally block still runs and
                // disposes nothing.
                if (editor.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                edited = editor.Result;
            }
            // The name uses local time to the second, so two pastes within the same second get the
            // same name.
            _pending = new CaptureSubmission(CaptureService.Encode(edited ?? image), $"Bild-{DateTime.Now:yyyy-MM-dd-HHmmss}.png", CaptureIntent.Private, _currentFolderId, _connectedUserId, null);
        }
        finally { edited?.Dispose(); }
        // The upload runs after both bitmaps have been handed to the encoder and the edited one is
        // disposed.
        await UploadPending();
    }
}
