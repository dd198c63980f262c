using Eto.Forms;

namespace LorviRa.Rhino
{
    /// <summary>
    /// A multiline prompt box with placeholder text: the hint shows greyed out
    /// until the box gets focus, and comes back when it is left empty.
    /// </summary>
    internal class HintTextArea : TextArea
    {
        readonly string _hint;
        bool _showingHint;

        public HintTextArea(string hint)
        {
            _hint = hint;
            Wrap = true;
            AcceptsTab = false;
            ShowHint();

            GotFocus += (s, e) =>
            {
                if (!_showingHint) return;
                _showingHint = false;
                // The box is cleared only while the hint is showing, so focusing never wipes real
                // text.
                Text = "";
                TextColor = Palette.Text;
            };
            LostFocus += (s, e) =>
            {
                // Whitespace-only input counts as empty and brings the hint back.
                if (string.IsNullOrWhiteSpace(Text)) ShowHint();
            };
        }

        void ShowHint()
        {
            _showingHint = true;
            Text = _hint;
            TextColor = Palette.Faded;
        }

        /// <summary>The real value, empty while the hint is the thing on screen.</summary>
        public string Value
        {
            // Returns "" while the hint is on screen, so the hint text is never taken as input.
            get => _showingHint ? "" : (Text ?? "");
            set
            {
                // A blank value while focused leaves an empty, editable box instead of putting the
                // hint under the cursor.
                if (string.IsNullOrWhiteSpace(value) && !HasFocus) { ShowHint(); return; }
                _showingHint = false;
                Text = value ?? "";
                TextColor = Palette.Text;
            }
        }
    }
}
