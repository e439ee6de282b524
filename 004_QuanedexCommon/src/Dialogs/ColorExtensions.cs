namespace Quanedex.Common.Dialogs
{
    using System.Windows.Media;
    using DrawingColor = System.Drawing.Color;
    using WindowsMediaColor = System.Windows.Media.Color;

    /// <summary>
    /// Provides conversion extensions that map from <see cref="DrawingColor"/> to <see cref="WindowsMediaColor"/>.
    /// </summary>
    public static class ColorExtensions
    {
        /// <summary>
        /// Converts the specified color to a brush instance.
        /// </summary>
        /// <param name="color">The source color.</param>
        /// <returns>The converted brush.</returns>
        public static Brush ToBrush(this WindowsMediaColor color)
        {
            // Returns a new brush on each call.
            return new SolidColorBrush(color);
        }

        /// <summary>
        /// Converts the specified color to a brush instance.
        /// </summary>
        /// <param name="color">The source color.</param>
        /// <returns>The converted brush.</returns>
        public static Brush ToBrush(this DrawingColor color)
        {
            return ToMediaColor(color).ToBrush();
        }

        /// <summary>
        /// Converts the specified color to a media color instance.
        /// </summary>
        /// <param name="color">The source color.</param>
        /// <returns>The converted color.</returns>
        public static WindowsMediaColor ToMediaColor(this DrawingColor color)
        {
            // Alpha is always 255, so a translucent source becomes opaque. For example, ARGB (128,
            // 10, 20, 30) becomes (255, 10, 20, 30).
            return WindowsMediaColor.FromArgb(255, color.R, color.G, color.B);
        }
    }
}
