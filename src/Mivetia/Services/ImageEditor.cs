/*
 * Shows a copy of a captured bitmap in a dark window where the user can crop, draw arrows, add
 * text or black out areas, and hands back the edited copy as Result. Mouse events on the canvas
 * turn screen points into image pixels through ImageBounds and ToImage. While a drag is running,
 * PaintCanvas shows a dashed preview, and Commit then draws the change onto _image. Each edit
 * first saves a snapshot through PushUndo, so Undo can restore it. The form disposes _image and
 * every snapshot, but not Result, which the caller receives as a separate bitmap.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Mivetia.Services;

public sealed class ImageEditor : Form
{
    private Bitmap _image;
    private enum Tool { Crop, Arrow, Text, Redact }
    private Tool _tool = Tool.Arrow;
    private Point _start;
    private Point _end;
    private bool _dragging;
    /// <summary>
    /// Snapshots run oldest to newest; PushUndo trims from the front and Undo takes from the back.
    /// </summary>
    private readonly List<Bitmap> _undo = [];
    private readonly EditorCanvas _canvas = new();
    private readonly ToolStripStatusLabel _status = new();
    private readonly List<ToolStripButton> _tools = [];
    private readonly Color _accent = Color.FromArgb(245, 63, 165);
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
    /// <summary>
    /// The DWM call needs a window handle, so it runs only once the handle exists and passes the
    /// value 1 as a 4-byte int.
    /// </summary>
    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        var dark = 1;
        DwmSetWindowAttribute(Handle, 20, ref dark, 4);
    }
    public Bitmap Result { get; private set; }

    public ImageEditor(Bitmap bitmap, CaptureIntent intent = CaptureIntent.Private)
    {
        // Edits go to a new bitmap, so the caller's bitmap stays unchanged and stays owned by the
        // caller.
        _image = new Bitmap(bitmap);
        Text = intent == CaptureIntent.PublicLink ? "Mivetia · Bearbeiten und öffentlich teilen" : "Mivetia · Private Aufnahme bearbeiten";
        BackColor = Color.FromArgb(18, 18, 23); ForeColor = Color.White; Font = new Font("Segoe UI", 10);
        // KeyPreview lets the form's KeyDown see Ctrl+Z and Esc even when a child control has
        // focus.
        MinimumSize = new Size(740, 520); Size = new Size(1120, 780); StartPosition = FormStartPosition.CenterScreen; KeyPreview = true;
        var iconPath = BrandAssetInfo.IconPath;
        if (File.Exists(iconPath)) Icon = new Icon(iconPath);
        var strip = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden, BackColor = Color.FromArgb(29, 29, 36), ForeColor = Color.White, Padding = new Padding(10, 8, 10, 8), AutoSize = true, Renderer = new DarkRenderer() };
        AddTool(strip, "Zuschneiden", Tool.Crop);
        AddTool(strip, "Pfeil", Tool.Arrow);
        AddTool(strip, "Text", Tool.Text);
        AddTool(strip, "Schwärzen", Tool.Redact);
        strip.Items.Add(new ToolStripSeparator());
        strip.Items.Add(new ToolStripButton("Rückgängig", null, (_, _) => Undo()) { ToolTipText = "Strg + Z" });
        // Result gets its own copy, so it survives when Dispose frees _image.
        strip.Items.Add(new ToolStripButton(intent == CaptureIntent.PublicLink ? "Teilen && Link kopieren" : "Privat speichern", null, (_, _) => { Result = new Bitmap(_image); DialogResult = DialogResult.OK; Close(); }) { Alignment = ToolStripItemAlignment.Right, BackColor = _accent, ForeColor = Color.White, Padding = new Padding(12, 5, 12, 5), Font = new Font(Font, FontStyle.Bold) });
        var status = new StatusStrip { BackColor = BackColor, ForeColor = Color.FromArgb(178, 178, 193), SizingGrip = false }; status.Items.Add(_status);
        _canvas.Dock = DockStyle.Fill; _canvas.BackColor = BackColor; _canvas.Cursor = Cursors.Cross;
        _canvas.Paint += PaintCanvas;
        // Only a left press inside the drawn image starts anything. The Text tool acts at once
        // without a drag. Capturing the mouse makes MouseUp arrive even when the button is
        // released outside the canvas.
        _canvas.MouseDown += (_, e) => { if (e.Button != MouseButtons.Left || !ImageBounds().Contains(e.Location)) return; _start = _end = ToImage(e.Location); if (_tool == Tool.Text) { AddText(_start); return; } _dragging = true; _canvas.Capture = true; };
        _canvas.MouseMove += (_, e) => { if (_dragging) { _end = ToImage(e.Location); _canvas.Invalidate(); } };
        // MouseUp takes the final point from the release position itself rather than the last
        // MouseMove.
        _canvas.MouseUp += (_, e) => { if (_dragging) { _dragging = false; _canvas.Capture = false; _end = ToImage(e.Location); Commit(); } };
        _canvas.Resize += (_, _) => _canvas.Invalidate();
        Controls.Add(_canvas); Controls.Add(strip); Controls.Add(status);
        KeyDown += (_, e) => { if (e.Control && e.KeyCode == Keys.Z) { Undo(); e.Handled = true; } if (e.KeyCode == Keys.Escape) { DialogResult = DialogResult.Cancel; Close(); } };
        UpdateStatus();
    }
    private void AddTool(ToolStrip strip, string label, Tool tool)
    {
        var button = new ToolStripButton(label) { Tag = tool, Checked = _tool == tool, Padding = new Padding(8, 5, 8, 5) };
        // Only one tool button is checked at a time, because every button in _tools is updated
        // against the chosen tool.
        button.Click += (_, _) => { _tool = tool; foreach (var other in _tools) other.Checked = (Tool)other.Tag! == tool; UpdateStatus(); };
        _tools.Add(button); strip.Items.Add(button);
    }
    /// <summary>
    /// Fits the image into the canvas with a 24 px margin on each side and centres it. The scale is
    /// never above 1, so small images are not enlarged, and never below 0.01. For example, a
    /// 1000×700 canvas and a 2000×1000 image give min(952/2000, 652/1000) = 0.476, which is a
    /// 952×476 rectangle at (24, 112).
    /// </summary>
    private RectangleF ImageBounds()
    {
        float scale = Math.Min((_canvas.Width - 48f) / _image.Width, (_canvas.Height - 48f) / _image.Height);
        scale = Math.Max(.01f, Math.Min(scale, 1f));
        return new RectangleF((_canvas.Width - _image.Width * scale) / 2, (_canvas.Height - _image.Height * scale) / 2, _image.Width * scale, _image.Height * scale);
    }
    /// <summary>
    /// Maps a canvas point to a pixel and clamps it into the image. With the bounds above, the
    /// point (500, 350) becomes ((500−24)·2000/952, (350−112)·1000/476) = (1000, 500).
    /// </summary>
    private Point ToImage(Point point)
    {
        var b = ImageBounds();
        return new Point(Math.Clamp((int)((point.X - b.X) * _image.Width / b.Width), 0, _image.Width - 1), Math.Clamp((int)((point.Y - b.Y) * _image.Height / b.Height), 0, _image.Height - 1));
    }
    private void PaintCanvas(object? sender, PaintEventArgs e)
    {
        var b = ImageBounds(); e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        e.Graphics.DrawImage(_image, b);
        if (!_dragging) return;
        // The transform lets the preview use the image-pixel points _start and _end directly. A
        // pen width of 2/scale keeps the dashes about 2 screen pixels wide at any zoom.
        var scale = b.Width / _image.Width; e.Graphics.TranslateTransform(b.X, b.Y); e.Graphics.ScaleTransform(scale, scale);
        using var pen = new Pen(_accent, 2 / scale) { DashStyle = DashStyle.Dash };
        if (_tool == Tool.Arrow) e.Graphics.DrawLine(pen, _start, _end); else e.Graphics.DrawRectangle(pen, SelectionOverlay.Normalize(_start, _end));
    }
    /// <summary>
    /// Keeps at most 8 snapshots, and also drops the oldest while their estimated size
    /// (width·height·4 bytes) exceeds 256,000,000, but the newest one is always kept. Two 8000×8000
    /// snapshots come to 512,000,000 bytes, so only one remains.
    /// </summary>
    private void PushUndo()
    {
        _undo.Add(new Bitmap(_image));
        while (_undo.Count > 8 || (_undo.Count > 1 && _undo.Sum(b => (long)b.Width * b.Height * 4) > 256_000_000L))
        {
            _undo[0].Dispose(); _undo.RemoveAt(0);
        }
    }
    private void Commit()
    {
        var area = SelectionOverlay.Normalize(_start, _end);
        // A click without a real drag (under 2 px in both directions) changes nothing, so no
        // snapshot is saved.
        if (area.Width < 2 && area.Height < 2) { _canvas.Invalidate(); return; }
        if (_tool == Tool.Crop)
        {
            // Cropping needs both sides to be at least 2 px, while an arrow or a redaction needs
            // only one.
            if (area.Width < 2 || area.Height < 2) { _canvas.Invalidate(); return; } PushUndo();
            var cropped = _image.Clone(area, PixelFormat.Format32bppArgb); _image.Dispose(); _image = cropped;
        }
        else
        {
            PushUndo(); using var g = Graphics.FromImage(_image);
            // SourceCopy writes the black fill straight over the pixels without blending with what
            // was there.
            if (_tool == Tool.Redact) { g.CompositingMode = CompositingMode.SourceCopy; g.FillRectangle(Brushes.Black, area); }
            else if (_tool == Tool.Arrow)
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // The line width grows with the image. The shorter side divided by 180 sets it,
                // with a floor of 4, so a 1920×1080 image gets 6.
                var width = Math.Max(4f, Math.Min(_image.Width, _image.Height) / 180f);
                using var cap = new AdjustableArrowCap(4, 5, true);
                using var pen = new Pen(_accent, width) { StartCap = LineCap.Round, CustomEndCap = cap };
                g.DrawLine(pen, _start, _end);
            }
        }
        UpdateStatus(); _canvas.Invalidate();
    }

    /// <summary>
    /// Asks for a caption and a pixel size from 12 to 160 in a modal dialog. It then stamps the
    /// text at the clicked pixel. An empty or cancelled entry saves no snapshot.
    /// </summary>
    private void AddText(Point position)
    {
        using var dialog = new Form { Text = "Text einfügen", Size = new Size(440, 235), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, StartPosition = FormStartPosition.CenterParent, BackColor = BackColor, ForeColor = ForeColor, Font = Font };
        using var input = new TextBox { Left = 20, Top = 48, Width = 380, BackColor = Color.FromArgb(35, 35, 44), ForeColor = Color.White };
        using var size = new NumericUpDown { Left = 20, Top = 90, Width = 80, Minimum = 12, Maximum = 160, Value = 32, BackColor = input.BackColor, ForeColor = Color.White };
        dialog.Controls.Add(new Label { Text = "Beschriftung", Left = 20, Top = 18, AutoSize = true }); dialog.Controls.Add(input);
        dialog.Controls.Add(size); dialog.Controls.Add(new Label { Text = "Schriftgröße (Pixel)", Left = 114, Top = 94, AutoSize = true });
        using var ok = new Button { Text = "Einfügen", DialogResult = DialogResult.OK, Left = 290, Top = 139, Width = 110, BackColor = _accent, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        dialog.Controls.Add(ok); dialog.AcceptButton = ok;
        if (dialog.ShowDialog(this) != DialogResult.OK || string.IsNullOrWhiteSpace(input.Text)) return;

        PushUndo();
        using var graphics = Graphics.FromImage(_image);
        graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using var font = new Font("Segoe UI", (float)size.Value, FontStyle.Bold, GraphicsUnit.Pixel);
        using var brush = new SolidBrush(_accent);
        // A black copy offset by 2 px is drawn first, so it sits behind the accent-coloured text
        // as a shadow.
        graphics.DrawString(input.Text, font, Brushes.Black, position.X + 2, position.Y + 2);
        graphics.DrawString(input.Text, font, brush, position);
        _canvas.Invalidate(); UpdateStatus();
    }

    private void Undo()
    {
        if (_undo.Count == 0) return;
        // The current bitmap is disposed and replaced by the newest snapshot, which leaves the
        // list. It is not copied.
        _image.Dispose(); _image = _undo[^1]; _undo.RemoveAt(_undo.Count - 1); _canvas.Invalidate(); UpdateStatus();
    }
    private void UpdateStatus() => _status.Text = $"{_image.Width} × {_image.Height} px   ·   {_tool switch { Tool.Crop => "Ausschnitt aufziehen", Tool.Arrow => "Pfeil aufziehen", Tool.Text => "Position für Text anklicken", _ => "Bereich deckend schwärzen" }}   ·   Strg + Z: Rückgängig   ·   Esc: Abbrechen";
    protected override void Dispose(bool disposing)
    {
        if (disposing) { _image.Dispose(); foreach (var item in _undo) item.Dispose(); }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Double buffering keeps the repeated Invalidate calls during a drag from flickering.
    /// </summary>
    private sealed class EditorCanvas : Panel { public EditorCanvas() { DoubleBuffered = true; ResizeRedraw = true; } }

    private sealed class DarkRenderer : ToolStripProfessionalRenderer
    {
        protected override void OnRenderButtonBackground(ToolStripItemRenderEventArgs e)
        {
            // A checked tool gets the dark pink fill and a hovered item gets grey. Anything else
            // uses its own BackColor, which is how the save button keeps its accent colour.
            var color = e.Item is ToolStripButton { Checked: true } ? Color.FromArgb(116, 30, 83) : e.Item.Selected ? Color.FromArgb(60, 55, 66) : e.Item.BackColor;
            using var brush = new SolidBrush(color); e.Graphics.FillRectangle(brush, new Rectangle(Point.Empty, e.Item.Size));
        }
    }
}
