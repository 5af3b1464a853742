/*
 * Runs the window's capture flow: it switches the visible page on navigation, turns a screenshot
 * or clipboard image into a pending submission, and uploads it. Capture and CapturePaste each
 * store a CaptureSubmission in _pending, after the image editor when it is enabled, and then call
 * UploadPending. UploadPending uploads the capture, makes a share link for public captures and
 * refreshes the last-share panel. _busy stops work from overlapping, and a set _pending blocks new
 * captures until it is uploaded or dealt with.
 */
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
    private async void Nav_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        // Returns early if the event fires before the page elements exist.
        if (CaptureScroll == null) return;
        // The settings item carries no Tag, so it is matched by IsSettingsSelected; an item with
        // no Tag falls back to "capture". A Tag of "gallery", for example, leaves only GalleryPage
        // visible.
        var page = args.IsSettingsSelected ? "settings" : (args.SelectedItem as NavigationViewItem)?.Tag?.ToString() ?? "capture";
        CaptureScroll.Visibility = page == "capture" ? Visibility.Visible : Visibility.Collapsed;
        GalleryPage.Visibility = page == "gallery" ? Visibility.Visible : Visibility.Collapsed;
        SettingsPage.Visibility = page == "settings" ? Visibility.Visible : Visibility.Collapsed;
        ProPage.Visibility = page == "pro" ? Visibility.Visible : Visibility.Collapsed;
        TransfersPage.Visibility = page == "transfers" ? Visibility.Visible : Visibility.Collapsed;
        // Gallery and settings reload each time they are shown, but only after initialization.
        if (_initialized && page == "gallery") await Safe(LoadGallery);
        if (_initialized && page == "settings") await Safe(LoadSettingsPage);
    }
    private async Task CapturePaste()
    {
        var content = Windows.ApplicationModel.DataTransfer.Clipboard.GetContent();
        // Copied files win over a bitmap and go to the storage-item upload, with no editor step.
        if (content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.StorageItems))
        {
            var items = await content.GetStorageItemsAsync();
            await UploadStorageItems(items);
            return;
        }
        if (!content.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Bitmap)) { Notice("Kein Bild gefunden", "Kopiere zuerst ein Bild in die Zwischenablage.", InfoBarSeverity.Informational); return; }
        var reference = await content.GetBitmapAsync();
        using var source = await reference.OpenReadAsync();
        // The size is checked before any bytes are read; 32 MB here is 33,554,432 bytes.
        if (source.Size > 32ul * 1024 * 1024) throw new ApiException("Das Bild in der Zwischenablage ist größer als 32 MB.", null);
        using var input = new Windows.Storage.Streams.DataReader(source);
        // The buffer is sized by the count LoadAsync actually returned, not by the requested size.
        var loaded = await input.LoadAsync((uint)source.Size);
        var buffer = new byte[(int)loaded];
        input.ReadBytes(buffer);
        using var image = await DecodeBitmap(buffer);
        System.Drawing.Bitmap? edited = null;
        try
        {
            if (_settings.EditBeforeUpload)
            {
                using var editor = new ImageEditor(image, CaptureIntent.Private);
                // Closing the editor without OK leaves _pending unset, so nothing is uploaded.
                if (editor.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                edited = editor.Result;
            }
            // A pasted image is always private and is bound to the folder and account current at
            // this moment.
            _pending = new CaptureSubmission(CaptureService.Encode(edited ?? image), $"Bild-{DateTime.Now:yyyy-MM-dd-HHmmss}.png", CaptureIntent.Private, _currentFolderId, _connectedUserId, null);
        }
        finally { edited?.Dispose(); }
        await UploadPending();
    }

    /// <summary>
    /// The window leaves the screen while it captures, so it is not in the picture; a capture from
    /// the tray leaves it hidden.
    /// </summary>
    private async Task Capture(CaptureMode mode, bool editor = false, CaptureIntent intent = CaptureIntent.PublicLink)
    {
        // This also refuses while an earlier capture is still pending, so one unsent capture is
        // never overwritten.
        if (_busy || _importing || _pending is not null || _fileDialogOpen || _updateDialogOpen || _quitDialogOpen || _installingUpdate || _quit) { Notice("Vorgang noch offen", "Bitte schließe die Aufnahme oder den geöffneten Dialog zuerst ab.", InfoBarSeverity.Warning); return; }
        _busy = true;
        // The shown state is copied first so the finally block restores exactly that state. The
        // 300 ms delay gives the window time to leave the screen before the picture is taken.
        var shown = _shown;
        System.Drawing.Bitmap? image = null, edited = null;
        try
        {
            if (shown) { AppWindow.Hide(); await Task.Delay(300); }
            image = CaptureService.Capture(mode);
            // A null image means the capture was cancelled; the finally block still shows the
            // window again and clears _busy.
            if (image is null) return;
            if (editor || _settings.EditBeforeUpload)
            {
                using var form = new ImageEditor(image, intent);
                if (form.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
                edited = form.Result;
            }
            _pending = new CaptureSubmission(CaptureService.Encode(edited ?? image), $"Screenshot-{DateTime.Now:yyyy-MM-dd-HHmmss}.png", intent, _currentFolderId, _connectedUserId, null);
        }
        finally
        {
            image?.Dispose();
            edited?.Dispose();
            if (shown) AppWindow.Show();
            // This must be cleared before UploadPending runs, because UploadPending returns at
            // once while _busy is set.
            _busy = false;
        }
        await UploadPending();
    }

    /// <summary>
    /// Uploads the pending capture into the account it was made for and, for a public capture,
    /// copies a new share link. A failure keeps the capture for retry, local save or discard.
    /// </summary>
    private async Task UploadPending()
    {
        // Returns when nothing is pending or another operation holds _busy; the capture then stays
        // in _pending.
        if (_pending is not { } pending || _busy) return;
        // A capture made before any account was connected goes to the account connected now.
        if (_connectedUserId is null || (pending.OwnerId ?? _connectedUserId) != _connectedUserId)
        {
            // The capture stays in _pending, so the retry panel can offer a local save or a
            // discard.
            RetryPanel.Visibility = Visibility.Visible;
            Notice("Nicht hochgeladen", _connectedUserId is null ? "Verbinde dein Discord-Konto, um die Aufnahme hochzuladen, oder speichere sie lokal." : "Die Aufnahme gehört zu einem anderen Konto. Speichere sie lokal oder verwirf sie.", InfoBarSeverity.Warning);
            return;
        }
        _busy = true;
        // The cancel button uses this source to stop both the upload and the share request.
        _screenshotUpload = new CancellationTokenSource();
        RetryPanel.Visibility = Visibility.Collapsed;
        CancelScreenshotButton.Visibility = Visibility.Visible;
        try
        {
            if (pending.UploadedFile is null)
            {
                Notice("Wird hochgeladen …", pending.Filename, InfoBarSeverity.Informational);
                // Math.Max keeps an empty capture from dividing by zero. For example, 512 of 2048
                // bytes sent shows 25 %.
                var file = await _api.UploadFile(new MemoryStream(pending.Bytes), pending.Bytes.Length, pending.Filename, pending.RequestId, pending.FolderId, new Progress<long>(sent => StatusBar.Message = $"{pending.Filename} · {100 * sent / Math.Max(pending.Bytes.Length, 1)} %"), _screenshotUpload.Token);
                // Recording the uploaded file inside _pending means a retry after a failed share
                // skips the upload.
                _pending = pending = pending with { UploadedFile = file };
            }
            _lastStoredFile = pending.UploadedFile;
            _lastCaptureShare = null;
            _lastShareUncertain = false;
            if (pending.Intent == CaptureIntent.PublicLink)
            {
                // Until the server answers, a share may exist or not; the button then opens the
                // share manager instead of making a second link.
                _lastShareUncertain = true;
                // The share request id is derived from the capture's id, so a retry sends the same
                // id again.
                _lastCaptureShare = await _api.Share(_lastStoredFile!.Id, null, null, requestId: pending.RequestId + "-share", cancellation: _screenshotUpload.Token);
                _lastShareUncertain = false;
                CopyText(_lastCaptureShare.Url);
            }
            // _pending is cleared only after full success; any exception leaves it set for a
            // retry.
            _pending = null;
            Notice(_lastCaptureShare is null ? "Privat gespeichert" : "Link kopiert", _lastCaptureShare?.Url ?? pending.Filename, InfoBarSeverity.Success);
        }
        catch
        {
            // The error is still passed on to the caller after the retry option is shown.
            RetryPanel.Visibility = Visibility.Visible;
            throw;
        }
        finally
        {
            _busy = false;
            CancelScreenshotButton.Visibility = Visibility.Collapsed;
            _screenshotUpload.Dispose();
            _screenshotUpload = null;
            // The panel is refreshed even after a failure once a file is stored. If the share
            // threw, it then reports that the share state is unclear.
            if (_lastStoredFile is not null)
            {
                LastSharePanel.Visibility = Visibility.Visible;
                LastShareLink.Header = _lastCaptureShare is null ? "Datei" : "Link";
                LastShareLink.Text = _lastCaptureShare?.Url ?? _lastStoredFile.Filename;
                LastStoredStatus.Text = _lastCaptureShare is not null ? "ZULETZT GETEILT · LINK KOPIERT" : _lastShareUncertain ? "ZULETZT GESPEICHERT · FREIGABE UNKLAR" : "ZULETZT GESPEICHERT · PRIVAT";
                LastShareAction.Content = _lastCaptureShare is not null ? "Link kopieren" : _lastShareUncertain ? "Freigaben prüfen …" : "Link erstellen";
            }
        }
    }

    /// <summary>
    /// Decoding runs on the thread pool, which keeps the UI thread free.
    /// </summary>
    private static Task<System.Drawing.Bitmap> DecodeBitmap(byte[] bytes) => Task.Run(() =>
    {
        using var input = new MemoryStream(bytes);
        using var decoded = System.Drawing.Image.FromStream(input);
        // A copy does not depend on the stream staying open.
        return new System.Drawing.Bitmap(decoded);
    });
}
