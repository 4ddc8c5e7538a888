using System.Windows;

namespace WebLauncher.Shell
{
    /// <summary>
    /// Resizes the launcher window to fit the UI it shows.
    ///
    /// Works out the window that fits what wants to be shown: the requested
    /// content plus the non-client chrome, capped by the work area and kept at
    /// least at the minimum size.
    ///
    /// Kept apart from the window so the arithmetic can be checked without one.
    /// </summary>
    public static class WindowSizing
    {
        private const double MinimumWidth = 640;
        private const double MinimumHeight = 480;

        /// <summary>
        /// The window size that shows a <paramref name="contentWidth"/> by
        /// <paramref name="contentHeight"/> page inside the given chrome.
        ///
        /// A value that is not a usable number counts as zero.
        /// </summary>
        public static Size Fit(
            double contentWidth, double contentHeight,
            double chromeWidth, double chromeHeight,
            double workAreaWidth, double workAreaHeight)
        {
            // Content and chrome are added, so a 1000 by 700 page inside 16 by 39 of chrome asks
            // for 1016 by 739.
            double width = Sane(contentWidth) + Sane(chromeWidth);
            double height = Sane(contentHeight) + Sane(chromeHeight);

            double workW = Sane(workAreaWidth);
            double workH = Sane(workAreaHeight);
            // A work area of zero means it is unknown, and no cap is applied.
            if (workW > 0 && width > workW) width = workW;
            if (workH > 0 && height > workH) height = workH;

            // With a 500 by 300 page the window rises to 640 by 480. If the work area is only 600
            // wide, the width stops at 600 instead.
            width = AtLeast(width, MinimumWidth, workW);
            height = AtLeast(height, MinimumHeight, workH);

            return new Size(width, height);
        }

        // The minimum wins over the page, but never over the screen.
        private static double AtLeast(double value, double minimum, double available)
        {
            if (value >= minimum) return value;
            if (available > 0 && available < minimum) return available;
            return minimum;
        }

        private static double Sane(double value)
        {
            // NaN, infinity and negative inputs all count as zero, so a bad chrome measurement
            // cannot shrink the window.
            return double.IsNaN(value) || double.IsInfinity(value) || value < 0 ? 0 : value;
        }
    }
}
