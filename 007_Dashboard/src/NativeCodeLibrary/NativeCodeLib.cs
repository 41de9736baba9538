/*
 * Reads display metrics from GDI: each public method asks the screen's device context for one
 * capability index through GetScreenCaps.
 */
using System;
using System.Runtime.InteropServices;

namespace NativeCodeLibrary
{
    /// <summary>
    /// The display's DPI and physical size, from the screen's device context.
    /// </summary>
    public static class NativeCodeLib
    {
        /// <summary>
        /// GetDeviceCaps indices: LOGPIXELSX is horizontal logical pixels per inch, for example 96
        /// at 100% scaling; the DESKTOP values are the screen's physical pixel size.
        /// </summary>
        private const int LOGPIXELSX = 88;
        private const int DESKTOPVERTRES = 117;
        private const int DESKTOPHORZRES = 118;

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int index);

        private static int GetScreenCaps(int index)
        {
            // A null window handle gives the whole screen's device context; the finally block
            // releases it even if the query throws.
            IntPtr hdc = GetDC(IntPtr.Zero);
            try
            {
                return GetDeviceCaps(hdc, index);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
        }

        public static int GetSystemDPI()
        {
            return GetScreenCaps(LOGPIXELSX);
        }

        public static int GetPhysicalScreenResolutionWidth()
        {
            return GetScreenCaps(DESKTOPHORZRES);
        }

        public static int GetPhysicalScreenResolutionHeight()
        {
            return GetScreenCaps(DESKTOPVERTRES);
        }
    }
}
