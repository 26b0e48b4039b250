using System.Drawing;
using RaceAbsLogging;
using Brush = System.Windows.Media.Brush;

namespace RaceAbsViewMvvm.UserControls
{
    /// <summary>
    /// A log entry that the information viewer shows in its own colour and font size, without
    /// the time, e.g. as a heading between the entries.
    /// </summary>
    public class FormattedLog : Log
    {
        public FormattedLog(string message, LogLevel level, Brush brush, Font font) : base(message, level)
        {
            Brush = brush;
            Font = font;
        }

        /// <summary>The colour of the text.</summary>
        public Brush Brush { get; }

        /// <summary>The font whose size the text takes.</summary>
        public Font Font { get; }
    }
}
