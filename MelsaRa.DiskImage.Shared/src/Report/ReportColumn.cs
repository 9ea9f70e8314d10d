/*
 * Describes one summary row, either a label with a text value or a separator, plus a visibility
 * flag; GetClipboardText renders a multi-line value with the label on the first line and blank
 * padding of equal width on later lines.
 */
namespace MelsaRa.DiskImage.Shared.Report {
    public class ReportColumn {
        #region Properties

        public bool IsSeparator { get; set; }

        public bool IsVisible { get; set; }

        public string Info { get; set; }

        public string Label { get; set; } = string.Empty;

        #endregion

        #region Constructors

        public ReportColumn(bool isVisible, string label, string info) {
            IsVisible = isVisible;
            Label = label;
            Info = info;
        }

        /// <summary>
        /// Separators keep Info null, so GetClipboardText renders them as empty.
        /// </summary>
        public ReportColumn(bool isVisible = true) {
            IsSeparator = true;
            IsVisible = isVisible;
        }

        #endregion

        #region API

        public string GetClipboardText(int indent) {
            string clipboardText = string.Empty;
            if (Info != null) {
                string localLabel = Label;
                // Empty pieces are dropped, so CRLF pairs give no blank lines.
                var lines = Info.Split(new[] {'\r', '\n'}, StringSplitOptions.RemoveEmptyEntries).ToList();
                foreach (var line in lines) {
                    if (clipboardText.Length > 0)
                        clipboardText += Environment.NewLine;

                    clipboardText += $"{localLabel}{new string(' ', indent)} {line}";
                    localLabel = new string(' ', Label.Length); // for multi-lines
                }
            }

            return clipboardText;
        }

        #endregion
    }
}
