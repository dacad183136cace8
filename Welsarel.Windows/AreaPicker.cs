using System.Runtime.InteropServices;
using Welsarel.Core;

namespace Welsarel.Windows;

/// <summary>Lets the user rubber-band a rectangle somewhere on the virtual desktop.</summary>
public sealed class AreaPicker : Form
{
    readonly string _hint;
    readonly Size _minimum;
    readonly Rectangle? _current;
    Point? _start;
    Rectangle _drag;

    /// <param name="hint">What to tell the user they're choosing — it shows on the overlay itself.</param>
    /// <param name="minimum">Below this, no selection is accepted.</param>
    /// <param name="current">The area as it stands, so there's something to adjust and it doesn't read
    /// as though nothing's set.</param>
    public AreaPicker(string hint, Size minimum, Box? current)
    {
        _hint = hint;
        _minimum = minimum;

        // The form covers the whole virtual desktop, whose origin is negative when a monitor sits
        // left of or above the primary one. The stored area is shifted into form-local
        // coordinates: with the desktop starting at (-1920, 0), a box at X 0 is drawn at X 1920.
        Rectangle desktop = SystemInformation.VirtualScreen;
        if (current is Box c)
            _current = new Rectangle(c.X - desktop.X, c.Y - desktop.Y, c.Width, c.Height);

        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        Bounds = desktop;
        BackColor = Color.Black;

        // Render at a level that leaves whatever's underneath readable.
        Opacity = .45;

        TopMost = true;
        ShowInTaskbar = false;
        // Key preview lets the form's own KeyDown see Escape whatever has focus.
        KeyPreview = true;
        // The overlay repaints on every mouse move during a drag, and double buffering keeps those
        // repaints from flickering.
        DoubleBuffered = true;
        Cursor = Cursors.Cross;

        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Escape)
            {
                DialogResult = DialogResult.Cancel;
                Close();
            }
        };

        MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            _start = e.Location;
            // A fresh press clears the previous drag, so it isn't painted again before the pointer
            // moves.
            _drag = Rectangle.Empty;
        };

        MouseMove += (_, e) =>
        {
            if (_start is not Point start) return;
            // The rectangle is built from both corners, so dragging up or left still gives a
            // positive width and height.
            _drag = Rectangle.FromLTRB(Math.Min(start.X, e.X), Math.Min(start.Y, e.Y),
                                       Math.Max(start.X, e.X), Math.Max(start.Y, e.Y));
            Invalidate();
        };

        MouseUp += (_, e) =>
        {
            // Only a left-button drag that began on this form ends a selection.
            if (_start is null || e.Button != MouseButtons.Left) return;
            _start = null;

            // A drag that is too small in either direction is discarded, and the overlay stays
            // open for another try.
            if (_drag.Width < _minimum.Width || _drag.Height < _minimum.Height)
            {
                _drag = Rectangle.Empty;
                Invalidate();
                return;
            }

            // The desktop origin is added back, so the result is in the same coordinates the
            // caller passed in.
            Chosen = new Box(_drag.X + desktop.X, _drag.Y + desktop.Y, _drag.Width, _drag.Height);
            DialogResult = DialogResult.OK;
            Close();
        };
    }

    /// <summary>The chosen rectangle, in the same virtual-desktop coordinates the dock keeps — not
    /// form-local ones. Null if cancelled.</summary>
    public Box? Chosen { get; private set; }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;

        if (_current is Rectangle current)
        {
            using var keep = new Pen(Color.White, 2f) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
            g.DrawRectangle(keep, current);
        }

        if (_drag.Width > 0 && _drag.Height > 0)
        {
            using var fill = new SolidBrush(Color.FromArgb(120, 78, 154, 123));
            using var border = new Pen(Color.White, 3);
            g.FillRectangle(fill, _drag);
            g.DrawRectangle(border, _drag);
        }

        // The hint sits up top, where the pointer usually isn't when someone's aiming at a detail
        // lower down.
        var screen = Screen.PrimaryScreen!.Bounds;
        // The primary screen's bounds, moved into form-local coordinates, put the hint on that
        // monitor. It sits an eighth of the screen's height down and is 120 pixels tall.
        var hintArea = new Rectangle(screen.X - Bounds.X, screen.Y - Bounds.Y + screen.Height / 8,
                                     screen.Width, 120);

        using var hint = new Font(Font.FontFamily, 18, FontStyle.Bold);
        TextRenderer.DrawText(g, _hint, hint, hintArea, Color.White,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak);
    }
}
