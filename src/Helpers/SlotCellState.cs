using System.Windows.Media;

namespace Zensalix.Helpers
{
    /// <summary>
    /// How one cell of a custom slot grid looks and whether it takes clicks. Built by the caller's
    /// getState callback in TimeSlotGridBuilder.BuildCustom.
    /// </summary>
    public class SlotCellState
    {
        /// <summary>Text shown in the cell, e.g. a subject code or a check mark.</summary>
        public string Content { get; set; } = string.Empty;

        public Brush Background { get; set; } = Brushes.White;

        public Brush Foreground { get; set; } = new SolidColorBrush(Color.FromRgb(30, 41, 59));

        /// <summary>A disabled cell ignores clicks.</summary>
        public bool Enabled { get; set; } = true;

        public double FontSize { get; set; } = 12;

        /// <summary>Null or empty shows no tooltip.</summary>
        public string ToolTip { get; set; }

        /// <summary>
        /// A free, clickable cell with no text, sized for the large (wide) grid. Each read returns a
        /// new instance, so a caller that changes it never changes the next one.
        /// </summary>
        public static SlotCellState EmptyLarge
        {
            get
            {
                return new SlotCellState
                {
                    Content = string.Empty,
                    Background = Brushes.White,
                    Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139)),
                    Enabled = true,
                    FontSize = 16,
                    ToolTip = null
                };
            }
        }
    }
}
