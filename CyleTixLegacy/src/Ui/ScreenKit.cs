using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace CyleTix.Legacy.Ui {
    /// <summary>Base of the shell's pages: a heading band and rows stacked top-down.</summary>
    internal abstract class ScreenBase : UserControl {
        private const int Gap = 12;

        protected ScreenBase() {
            Dock = DockStyle.Fill;
            BackColor = W7Theme.AppBackground;
            W7Theme.EnableDoubleBuffer(this);
            // The handle exists from the start, so a worker that a screen starts in its constructor
            // (the Explorer request's scan) can post its results before the screen is placed.
            CreateHandle();
        }

        protected Control Header(string title, string subtitle) {
            var band = new Panel { BackColor = W7Theme.AppBackground };
            band.Paint += (s, e) => {
                TextRenderer.DrawText(e.Graphics, title, W7Theme.Title, new Point(0, 12), W7Theme.TextDark, TextFormatFlags.NoPrefix);
                TextRenderer.DrawText(e.Graphics, subtitle, W7Theme.Body, new Point(2, 44), W7Theme.TextMuted, TextFormatFlags.NoPrefix);
            };
            return band;
        }

        /// <summary>
        /// Lays the rows out top-down at their heights, with a gap between them; a height of -1
        /// takes what the fixed rows leave.
        /// </summary>
        protected Control Stack((Control, int)[] rows) {
            var panel = new Panel { Dock = DockStyle.Fill, BackColor = W7Theme.AppBackground, Padding = new Padding(24, 6, 24, 18) };
            foreach (var row in rows) {
                row.Item1.Dock = DockStyle.None;
                row.Item1.Anchor = AnchorStyles.Top | AnchorStyles.Left;
                panel.Controls.Add(row.Item1);
            }
            panel.Layout += (s, e) => {
                Rectangle area = new Rectangle(panel.Padding.Left, panel.Padding.Top,
                    panel.ClientSize.Width - panel.Padding.Horizontal, panel.ClientSize.Height - panel.Padding.Vertical);
                int rest = Math.Max(40, area.Height - rows.Where(r => r.Item2 >= 0).Sum(r => r.Item2) - Gap * (rows.Length - 1));
                int y = area.Top;
                foreach (var row in rows) {
                    int h = row.Item2 >= 0 ? row.Item2 : rest;
                    row.Item1.SetBounds(area.Left, y, Math.Max(0, area.Width), h);
                    y += h + Gap;
                }
            };
            return panel;
        }
    }

    /// <summary>A rounded panel; children sit inside its padding so the corners stay visible.</summary>
    internal sealed class Card : Panel {
        private Color _fill = W7Theme.Card;
        private Color _border = W7Theme.CardBorder;

        public Card() {
            Dock = DockStyle.Fill;
            Padding = new Padding(4);
            BackColor = _fill;
            ResizeRedraw = true;
            W7Theme.EnableDoubleBuffer(this);
        }

        public Color Fill { get { return _fill; } set { _fill = value; BackColor = value; Invalidate(); } }
        public Color BorderColor { get { return _border; } set { _border = value; Invalidate(); } }

        protected override void OnPaintBackground(PaintEventArgs e) {
            e.Graphics.Clear(Parent != null ? Parent.BackColor : W7Theme.AppBackground);
            W7Theme.DrawCard(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), 10, _fill, _border);
        }
    }

    /// <summary>A flat rounded button: filled with Back, or outlined; greyed when disabled.</summary>
    internal sealed class FlatBtn : Control {
        private Color _back = W7Theme.Primary;
        private bool _outline;

        public FlatBtn() {
            Size = new Size(120, 34);
            Font = W7Theme.BodyBold;
            Cursor = Cursors.Hand;
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.ResizeRedraw, true);
            W7Theme.EnableDoubleBuffer(this);
        }

        public Color Back { get { return _back; } set { _back = value; Invalidate(); } }
        public bool Outline { get { return _outline; } set { _outline = value; Invalidate(); } }

        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Invalidate(); }
        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : W7Theme.AppBackground);
            var r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color text;
            if (!Enabled) {
                W7Theme.DrawCard(g, r, 6, W7Theme.C("#E6EAF0"), W7Theme.C("#D3D9E2"));
                text = W7Theme.C("#9AA5B1");
            } else if (_outline) {
                // On a dark card the outline and its text are light; on a light one they take the primary colour.
                bool dark = Parent != null && Parent.BackColor.GetBrightness() < 0.4f;
                text = dark ? W7Theme.TextOnDark : W7Theme.Primary;
                W7Theme.DrawCard(g, r, 6, Parent != null ? Parent.BackColor : W7Theme.Card, dark ? W7Theme.TextOnDarkDim : W7Theme.Primary);
            } else {
                W7Theme.DrawCard(g, r, 6, _back, _back);
                text = Color.White;
            }
            TextRenderer.DrawText(g, Text, Font, r, text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
        }
    }

    /// <summary>An on/off switch that flips when clicked and then raises Toggled.</summary>
    internal sealed class ToggleSwitch : Control {
        private bool _on;

        public ToggleSwitch() {
            Size = new Size(44, 24);
            Cursor = Cursors.Hand;
            W7Theme.EnableDoubleBuffer(this);
        }

        public event EventHandler Toggled;

        public bool On { get { return _on; } set { _on = value; Invalidate(); } }

        protected override void OnClick(EventArgs e) {
            base.OnClick(e);
            On = !_on;
            Toggled?.Invoke(this, EventArgs.Empty);
        }

        protected override void OnPaint(PaintEventArgs e) {
            var g = e.Graphics;
            g.Clear(Parent != null ? Parent.BackColor : W7Theme.Card);
            W7Theme.FillRound(g, new Rectangle(0, 0, Width - 1, Height - 1), Height / 2, _on ? W7Theme.Green : W7Theme.C("#C3CCD8"));
            int d = Height - 6;
            using (var knob = new SolidBrush(Color.White)) g.FillEllipse(knob, _on ? Width - d - 4 : 3, 3, d, d);
        }
    }
}
