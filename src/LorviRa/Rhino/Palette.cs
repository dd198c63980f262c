/*
 * Gives the panel its own colour set and a self-drawn button, so Rhino's theme cannot restyle it.
 * Palette decides once whether the host background is dark, and each colour property returns its
 * light or dark value based on that one flag. ActionButton keeps hover, pressed and enabled flags
 * from mouse and key events, repaints on each change, and picks its fill and text colours from
 * Palette when painting.
 */
using Eto.Drawing;
using Eto.Forms;

namespace LorviRa.Rhino
{
    /// <summary>
    /// LorviRa's own colours, never the host's theme. Surfaces and text follow
    /// night mode, while the gold accent keeps the brand in both.
    /// </summary>
    internal static class Palette
    {
        /// <summary>
        /// Weighted luma of the colour, with Eto's channels in the 0 to 1 range. For example, a
        /// grey background of 0.2 on every channel gives 0.2, which is below 0.5, so it counts as
        /// dark.
        /// </summary>
        static bool IsDark(Color c) => 0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 0.5;

        // The panel is docked, so its own chrome follows Rhino's UI theme. Only night mode
        // darkens SystemColors; with it off the ordinary light colours come through.
        static readonly bool Dark = IsDark(SystemColors.ControlBackground);

        public static Color Text => Dark ? Color.FromArgb(232, 232, 232) : Color.FromArgb(32, 32, 32); // #202020
        public static Color Muted => Dark ? Color.FromArgb(168, 168, 168) : Color.FromArgb(105, 105, 105); // #696969
        public static Color Faded => Dark ? Color.FromArgb(118, 118, 118) : Color.FromArgb(165, 165, 165); // #a5a5a5
        public static Color Gold => Dark ? Color.FromArgb(206, 166, 78) : Color.FromArgb(168, 128, 44);
        public static Color GoldHover => Dark ? Color.FromArgb(222, 182, 92) : Color.FromArgb(150, 112, 36);
        public static Color GoldDown => Dark ? Color.FromArgb(186, 146, 62) : Color.FromArgb(132, 98, 30);
        public static Color OnGold => Color.FromArgb(255, 255, 255); // #ffffff
        public static Color Card => Dark ? Color.FromArgb(50, 50, 53) : Color.FromArgb(248, 246, 241); // #f8f6f1
        public static Color CardHover => Dark ? Color.FromArgb(60, 60, 64) : Color.FromArgb(240, 236, 228);
        public static Color Border => Dark ? Color.FromArgb(78, 78, 82) : Color.FromArgb(222, 216, 204); // #ded8cc
        public static Color Disabled => Dark ? Color.FromArgb(70, 70, 74) : Color.FromArgb(226, 224, 220);
        public static Color OnDisabled => Dark ? Color.FromArgb(130, 130, 130) : Color.FromArgb(150, 150, 150);
        public static Color Danger => Dark ? Color.FromArgb(240, 110, 100) : Color.FromArgb(185, 45, 45);
        public static Color Success => Dark ? Color.FromArgb(120, 200, 130) : Color.FromArgb(40, 125, 60);
    }

    /// <summary>
    /// Eto's own Button lets Rhino restyle its backgrounds. This draws the control
    /// itself so the colours stay ours.
    /// </summary>
    internal class ActionButton : Drawable
    {
        /// <summary>
        /// Primary buttons are taller, use a bigger font and gold fills; secondary buttons use card
        /// fills with a border.
        /// </summary>
        readonly bool _primary;
        string _text;
        /// <summary>
        /// _down is set only by a press while enabled, and is cleared on leave and on release.
        /// </summary>
        bool _hover, _down;
        bool _enabled = true;

        public event System.EventHandler<System.EventArgs> Click;

        public ActionButton(string text, bool primary = true)
        {
            _text = text;
            _primary = primary;
            Height = primary ? 40 : 34;
            CanFocus = true;
            Cursor = Cursors.Pointer;

            // Leaving the control also drops the pressed state, so releasing outside never fires
            // Click.
            MouseEnter += (s, e) => { _hover = true; Invalidate(); };
            MouseLeave += (s, e) => { _hover = false; _down = false; Invalidate(); };
            MouseDown += (s, e) => { if (_enabled) { _down = true; Invalidate(); } };
            MouseUp += (s, e) =>
            {
                // Click fires only when both the press and the release happen on the button.
                bool inside = e.Location.X >= 0 && e.Location.Y >= 0
                    && e.Location.X <= Width && e.Location.Y <= Height;
                if (_down && _enabled && inside)
                    Click?.Invoke(this, System.EventArgs.Empty);
                _down = false;
                Invalidate();
            };
            KeyDown += (s, e) =>
            {
                if (_enabled && (e.Key == Keys.Space || e.Key == Keys.Enter))
                {
                    // Marks the key as used so it isn't also handled elsewhere.
                    e.Handled = true;
                    Click?.Invoke(this, System.EventArgs.Empty);
                }
            };
        }

        public string Text { get => _text; set { _text = value; Invalidate(); } }
        /// <summary>
        /// Hides the base Enabled, so this flag only gates Click and painting.
        /// </summary>
        public new bool Enabled { get => _enabled; set { _enabled = value; Invalidate(); } }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.AntiAlias = true;
            // The 0.5 inset puts the one-pixel border stroke on pixel centres inside the bounds.
            using var path = GraphicsPath.GetRoundRect(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 6);

            Color fill, text;
            // Disabled wins over pressed, and pressed wins over hover.
            if (!_enabled)
            {
                fill = Palette.Disabled; text = Palette.OnDisabled;
            }
            else if (_primary)
            {
                fill = _down ? Palette.GoldDown : (_hover ? Palette.GoldHover : Palette.Gold);
                text = Palette.OnGold;
            }
            else
            {
                fill = (_hover || _down) ? Palette.CardHover : Palette.Card;
                text = Palette.Text;
            }

            g.FillPath(fill, path);
            if (!_primary && _enabled)
                g.DrawPath(Palette.Border, path);

            using var font = SystemFonts.Bold(_primary ? 10 : 9);
            var size = g.MeasureString(font, _text ?? "");
            // Centres the text: with a width of 200 and a text width of 60, x is 70.
            g.DrawText(font, text, (Width - size.Width) / 2, (Height - size.Height) / 2, _text ?? "");
        }
    }
}
