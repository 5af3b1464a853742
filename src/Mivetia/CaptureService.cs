using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Mivetia.Native;
using Mivetia.Services;

namespace Mivetia;

/// <summary>
/// A capture waiting for its upload; UploadedFile is set once the account holds it, so a retry only
/// makes the share. The request id stays the same across retries.
/// </summary>
public sealed record CaptureSubmission(byte[] Bytes, string Filename, CaptureIntent Intent, string? FolderId, string? OwnerId, RemoteFile? UploadedFile)
{
    public string RequestId { get; } = Guid.NewGuid().ToString("N");
}

public static class CaptureService
{
    /// <summary>Returns the captured image, or null when the region pick is cancelled.</summary>
    public static Bitmap? Capture(CaptureMode mode)
    {
        var screen = SystemInformation.VirtualScreen;
        var area = screen;
        if (mode == CaptureMode.Window)
        {
            if (Win32.DwmGetWindowAttribute(Win32.GetForegroundWindow(), Win32.ExtendedFrameBounds, out var frame, Marshal.SizeOf<Win32.Rect>()) != 0)
                throw new InvalidOperationException("Es ist kein Fenster im Vordergrund.");
            area = Rectangle.Intersect(screen, Rectangle.FromLTRB(frame.Left, frame.Top, frame.Right, frame.Bottom));
            if (area.IsEmpty) throw new InvalidOperationException("Das Fenster im Vordergrund ist nicht sichtbar.");
        }
        var still = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
        using (var graphics = Graphics.FromImage(still)) graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
        if (mode != CaptureMode.Region) return still;
        using (still)
        using (var overlay = new SelectionOverlay(still, screen))
            return overlay.ShowDialog() == DialogResult.OK ? still.Clone(overlay.Selection, PixelFormat.Format32bppArgb) : null;
    }

    public static byte[] Encode(Bitmap image)
    {
        using var output = new MemoryStream();
        image.Save(output, ImageFormat.Png);
        return output.ToArray();
    }
}

/// <summary>
/// Shows a still of all screens; the rectangle dragged over it is the region to keep, Escape cancels.
/// </summary>
public sealed class SelectionOverlay : Form
{
    private readonly Bitmap _still;
    private Point _start, _end;
    private bool _dragging;

    public Rectangle Selection => Normalize(_start, _end);

    public SelectionOverlay(Bitmap still, Rectangle screen)
    {
        _still = still;
        FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.Manual; Bounds = screen;
        TopMost = true; ShowInTaskbar = false; DoubleBuffered = true; KeyPreview = true; Cursor = Cursors.Cross;
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { _start = _end = e.Location; _dragging = true; } };
        MouseMove += (_, e) => { if (_dragging) { _end = e.Location; Invalidate(); } };
        MouseUp += (_, e) =>
        {
            if (!_dragging) return;
            _dragging = false; _end = e.Location;
            // A click without a real drag selects nothing and keeps the picker open.
            if (Selection.Width >= 2 && Selection.Height >= 2) { DialogResult = DialogResult.OK; Close(); } else Invalidate();
        };
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.DrawImage(_still, 0, 0);
        using var outside = new Region(ClientRectangle);
        if (_dragging) outside.Exclude(Selection);
        using var shade = new SolidBrush(Color.FromArgb(110, 0, 0, 0));
        e.Graphics.FillRegion(shade, outside);
        using var pen = new Pen(Color.FromArgb(245, 63, 165), 2);
        if (_dragging) e.Graphics.DrawRectangle(pen, Selection);
    }

    public static Rectangle Normalize(Point a, Point b) => Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
}
