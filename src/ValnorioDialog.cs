/*
 * Builds a borderless, always-on-top message or confirmation dialog whose accent colour, badge
 * glyph and buttons depend on the kind string. The constructor sizes the window to fit the
 * word-wrapped message, then wires paint handlers for the frame and badge, mouse handlers that let
 * the user drag the window by its background, and hover colour swaps on the buttons. Only the
 * "confirm" kind gets a Cancel button. Results come back through the buttons' DialogResult values,
 * which a modal caller reads from ShowDialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalreRio {
    internal sealed class ValnorioDialog : Form {
        public ValnorioDialog(string title, string message, string kind, string okText, string cancelText, Icon appIcon, Form owner) {
            bool confirm = kind == "confirm";

            Color bg = Color.FromArgb(9, 11, 16);
            Color panel = Color.FromArgb(16, 20, 27);
            Color border = Color.FromArgb(34, 45, 61);
            Color teal = Color.FromArgb(45, 212, 191);
            Color tealHover = Color.FromArgb(94, 234, 212);
            Color good = Color.FromArgb(74, 222, 128);
            Color bad = Color.FromArgb(248, 113, 113);
            Color badHover = Color.FromArgb(252, 165, 165);
            Color warn = Color.FromArgb(251, 191, 36);
            Color text = Color.FromArgb(238, 242, 247);
            Color muted = Color.FromArgb(139, 151, 168);
            // Success is green, error red, warning and confirm amber; any other kind, including
            // null, falls through to teal.
            Color accent = kind == "success" ? good : kind == "error" ? bad : (kind == "warning" || kind == "confirm") ? warn : teal;
            // Warning and any unrecognised kind share the "!" glyph.
            string glyph = kind == "success" ? "✓" : kind == "error" ? "✕" : kind == "confirm" ? "?" : "!";

            Icon = appIcon;
            Text = title;
            FormBorderStyle = FormBorderStyle.None;
            BackColor = bg;
            TopMost = true;
            ShowInTaskbar = false;
            AutoScaleDimensions = new SizeF(96F, 96F);
            AutoScaleMode = AutoScaleMode.Dpi;
            // CenterParent is used only when the owner already has a window handle; otherwise the
            // dialog centres on the screen.
            StartPosition = (owner != null && owner.IsHandleCreated) ? FormStartPosition.CenterParent : FormStartPosition.CenterScreen;

            int width = 452;
            Font bodyFont = new Font("Segoe UI", 9.8f, FontStyle.Regular);
            // MeasureText works in device pixels, so this scale converts the wrap width into
            // pixels and the measured height back to 96-dpi units. If CreateGraphics throws or
            // reports zero DPI, the scale stays 1.
            float dpiScale = 1.0f;
            try {
                using (Graphics g = CreateGraphics()) {
                    if (g.DpiY > 0) dpiScale = g.DpiY / 96.0f;
                }
            } catch { }
            // At 144 dpi the scale is 1.5, giving a wrap width of round(334 × 1.5) = 501 pixels;
            // the measurement never wraps narrower than 160.
            int textWidthPx = (int)Math.Round((width - 118) * dpiScale);
            Size measured = TextRenderer.MeasureText(message, bodyFont, new Size(Math.Max(160, textWidthPx), 0), TextFormatFlags.WordBreak);
            // A 60-pixel height at scale 1.5 becomes ceil(40) + 14 = 54 logical units, and the
            // body is never shorter than 46.
            int measuredLogical = (int)Math.Ceiling(measured.Height / dpiScale) + 14;
            int bodyHeight = Math.Max(46, measuredLogical);
            // The fixed 82 covers the title area and the 74 covers the button strip, so a 54-unit
            // body gives a height of 210.
            int height = 82 + bodyHeight + 74;
            ClientSize = new Size(width, height);

            // border and accent stripe at top
            Paint += delegate(object sender, PaintEventArgs e) {
                using (Pen pen = new Pen(border, 1F)) {
                    // The minus one keeps the one-pixel pen inside the client area on the right
                    // and bottom edges.
                    e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
                }
                using (SolidBrush brush = new SolidBrush(accent)) {
                    e.Graphics.FillRectangle(brush, 0, 0, ClientSize.Width, 3);
                }
            };

            // drag
            Point dragOffset = Point.Empty;
            // Only the form's own mouse events reach these handlers, so presses on child controls
            // do not start a drag.
            bool dragging = false;
            MouseDown += delegate(object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) { dragging = true; dragOffset = e.Location; }
            };
            MouseMove += delegate(object sender, MouseEventArgs e) {
                // The window moves by the pointer's movement since the press: grabbed at (10,5)
                // and moved to (30,12), it shifts by (20,7).
                if (dragging) Location = new Point(Left + e.X - dragOffset.X, Top + e.Y - dragOffset.Y);
            };
            MouseUp += delegate(object sender, MouseEventArgs e) { dragging = false; };

            Panel badge = new Panel();
            badge.Location = new Point(24, 24);
            badge.Size = new Size(42, 42);
            badge.BackColor = bg;
            badge.Paint += delegate(object sender, PaintEventArgs e) {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using (SolidBrush brush = new SolidBrush(accent)) {
                    // The ellipse is inset so its antialiased edge is not clipped by the panel
                    // bounds.
                    e.Graphics.FillEllipse(brush, 1, 1, badge.Width - 3, badge.Height - 3);
                }
                using (Font glyphFont = new Font("Segoe UI", 14.5F, FontStyle.Bold)) {
                    SizeF s = e.Graphics.MeasureString(glyph, glyphFont);
                    // The glyph is centred using its measured string size rather than fixed
                    // offsets.
                    e.Graphics.DrawString(glyph, glyphFont, Brushes.White, (badge.Width - s.Width) / 2F, (badge.Height - s.Height) / 2F);
                }
            };

            Label titleLabel = new Label();
            titleLabel.Text = title;
            titleLabel.Location = new Point(80, 26);
            titleLabel.Size = new Size(width - 102, 26);
            titleLabel.ForeColor = text;
            titleLabel.BackColor = bg;
            titleLabel.Font = new Font("Segoe UI", 11F, FontStyle.Bold);

            Label bodyLabel = new Label();
            bodyLabel.Text = message;
            bodyLabel.Location = new Point(80, 56);
            bodyLabel.Size = new Size(width - 102, bodyHeight);
            bodyLabel.ForeColor = muted;
            bodyLabel.BackColor = bg;
            bodyLabel.Font = bodyFont;

            // The 40-unit-tall buttons leave an 18-unit margin at the bottom.
            int buttonY = height - 58;

            Button ok = new Button();
            ok.Text = okText;
            ok.Location = new Point(24, buttonY);
            ok.Size = new Size(138, 40);
            ok.FlatStyle = FlatStyle.Flat;
            // In confirm mode the OK button uses the error red with white text; otherwise it is
            // teal with dark text.
            ok.BackColor = confirm ? bad : teal;
            ok.ForeColor = confirm ? Color.White : Color.FromArgb(4, 47, 46);
            ok.Font = new Font("Segoe UI", 10F, FontStyle.Bold);
            ok.Cursor = Cursors.Hand;
            ok.DialogResult = DialogResult.OK;
            ok.FlatAppearance.BorderSize = 0;
            // The base colour is captured after the mode choice so MouseLeave restores the right
            // one.
            Color okBase = ok.BackColor;
            Color okHover = confirm ? badHover : tealHover;
            ok.MouseEnter += delegate(object sender, EventArgs e) { ok.BackColor = okHover; };
            ok.MouseLeave += delegate(object sender, EventArgs e) { ok.BackColor = okBase; };
            AcceptButton = ok;

            Controls.AddRange(new Control[] { badge, titleLabel, bodyLabel, ok });

            if (confirm) {
                Button cancel = new Button();
                cancel.Text = cancelText;
                // This sits 12 units to the right of the 138-unit-wide OK button that starts at
                // 24.
                cancel.Location = new Point(174, buttonY);
                cancel.Size = new Size(124, 40);
                cancel.FlatStyle = FlatStyle.Flat;
                cancel.BackColor = panel;
                cancel.ForeColor = text;
                cancel.Font = new Font("Segoe UI", 10F, FontStyle.Regular);
                cancel.Cursor = Cursors.Hand;
                cancel.DialogResult = DialogResult.Cancel;
                cancel.FlatAppearance.BorderSize = 0;
                cancel.MouseEnter += delegate(object sender, EventArgs e) { cancel.BackColor = border; };
                cancel.MouseLeave += delegate(object sender, EventArgs e) { cancel.BackColor = panel; };
                // Escape then closes the dialog with DialogResult.Cancel.
                CancelButton = cancel;
                Controls.Add(cancel);
            } else {
                // With no Cancel button, Escape also presses OK, so every close by Enter, Escape
                // or click returns OK.
                CancelButton = ok;
            }
        }
    }
}
