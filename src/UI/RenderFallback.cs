using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace RaldaRex.UI;

/// <summary>
/// Falls back to software rendering when the hardware pipeline presents a blank window. The decision is
/// taken from what actually reached the desktop, never from the hardware or driver in use.
/// </summary>
public static class RenderFallback
{
    #region Probe

    [DllImport("user32.dll")] static extern IntPtr GetDC(IntPtr hwnd);
    [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);
    [DllImport("gdi32.dll")] static extern uint GetPixel(IntPtr hdc, int x, int y);

    #endregion

    public static bool SoftwareForced => RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly;

    /// <summary>Renders the whole process in software from the next frame on. Once switched it stays.</summary>
    public static void ForceSoftware(string reason, Action<string> log)
    {
        if (SoftwareForced) { return; }
        log?.Invoke($"software rendering: {reason}");
        // Software mode is process-wide and never reset here, so one blank window moves every
        // later window too.
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;                 // windows created from now on
        foreach (Window existing in Application.Current.Windows)                  // windows that already exist
            if (PresentationSource.FromVisual(existing) is HwndSource source)
                source.CompositionTarget.RenderMode = RenderMode.SoftwareOnly;
    }

    /// <summary>
    /// Arms the probe on a window and, once, when it first renders. The whole purpose is the difference
    /// between the window's surface and what actually reached the desktop.
    /// </summary>
    public static void Watch(Window window, FrameworkElement darkAnchor, Action<string> log)
    {
        bool done = false;

        void probe()
        {
            // Nothing left to decide once this window has a verdict or the process is already in
            // software.
            if (done || SoftwareForced) { return; }
            // A hidden, minimized, inactive or unlaid-out window can have other windows over its
            // anchor, so the screen pixel would not be its own.
            if (!window.IsActive || !window.IsVisible || window.WindowState == WindowState.Minimized
                || darkAnchor.ActualWidth < 4) { return; }

            try
            {
                Point at = darkAnchor.PointToScreen(new Point(darkAnchor.ActualWidth / 2, darkAnchor.ActualHeight / 2));
                IntPtr dc = GetDC(IntPtr.Zero);
                try
                {
                    // GetPixel answers CLR_INVALID (all bits set) when the point lies outside the
                    // screen DC's clip, so that value means no reading rather than a white pixel.
                    uint pixel = GetPixel(dc, (int)at.X, (int)at.Y);
                    if (pixel == uint.MaxValue) { return; }                            // out of range: try again later
                    // Set before the colour test so a dark reading also ends probing: each window
                    // gets at most one verdict.
                    done = true;                                                       // one decision per window
                    // COLORREF keeps red in the low byte and blue in bits 16 to 23.
                    uint r = pixel & 0xFF, g = (pixel >> 8) & 0xFF, b = (pixel >> 16) & 0xFF;
                    if (r > 250 && g > 250 && b > 250)
                        ForceSoftware("the hardware pipeline presented a blank window", log);
                }
                finally { ReleaseDC(IntPtr.Zero, dc); }
            }
            catch (Exception ex)
            {
                // A failed probe counts as a decision too, so a repeating exception is logged only
                // once per window.
                done = true;
                log?.Invoke("render probe failed: " + ex.Message);
            }
        }

        void arm()
        {
            // ApplicationIdle plus the delay lets layout and at least one presented frame finish
            // before the desktop is sampled.
            var t = new DispatcherTimer(DispatcherPriority.ApplicationIdle, window.Dispatcher) { Interval = TimeSpan.FromMilliseconds(900) };
            t.Tick += (_, _) => { t.Stop(); probe(); };                            // second pass: a frame has definitely happened
            t.Start();
        }

        window.ContentRendered += (_, _) => arm();
        // Activation re-arms until a decision exists, covering a first render that happened while
        // the window was inactive.
        window.Activated += (_, _) => { if (!done) { arm(); } };
    }
}
