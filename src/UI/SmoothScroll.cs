using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace RaldaRex.UI;

/// <summary>
/// Smooth wheel scrolling for a whole window. The wheel is taken at the window, before any ScrollViewer
/// turns it into a hard jump, and the nearest ScrollViewer that can move glides to its new offset.
/// </summary>
public static class SmoothScroll
{
    /// <summary>Distance per notch, following the system's wheel scroll lines setting.</summary>
    public static double StepPerNotch => Math.Clamp(SystemParameters.WheelScrollLines, 1, 10) * 34;

    /// <summary>Time constant of the glide. Small enough that a screen change reads as immediate.</summary>
    const double TimeConstant = 0.075;

    sealed class State
    {
        public double Target;
        public DispatcherTimer? Timer;
        public Stopwatch Clock = new();
    }

    static readonly ConditionalWeakTable<ScrollViewer, State> States = new();

    public static void Attach(Window window)
    {
        window.PreviewMouseWheel += OnWheel;
    }

    static void OnWheel(object? sender, MouseWheelEventArgs e)
    {
        // Any modifier, not only ctrl, leaves the wheel to the default handlers.
        if (Keyboard.Modifiers != ModifierKeys.None) { return; }                   // ctrl+wheel etc. are not scrolling
        ScrollViewer? viewer = FindScrollable(e.OriginalSource as DependencyObject, e.Delta);
        if (viewer is null) { return; }                                            // nothing to glide in this direction: let it bubble on

        e.Handled = true;
        State st = States.GetValue(viewer, _ => new State());
        // Only a new gesture restarts from the real offset; notches during a glide add to the
        // pending target so quick spins accumulate.
        if (st.Timer is null || !st.Timer.IsEnabled) { st.Target = viewer.VerticalOffset; }   // new gesture: start here
        // A delta of 120 is one notch; with three wheel lines, one notch down moves the target 3 ×
        // 34 = 102 units, kept within 0 and ScrollableHeight.
        st.Target = Math.Clamp(st.Target - e.Delta / 120.0 * StepPerNotch, 0, viewer.ScrollableHeight);
        Animate(viewer, st);
    }

    /// <summary>
    /// The nearest ScrollViewer above the source that can still move the wheel the asked way; null
    /// when that one scrolls by item (a TileList, whose offset counts rows), so WPF's own wheel moves it.
    /// </summary>
    static ScrollViewer? FindScrollable(DependencyObject? d, int delta)
    {
        while (d is not null)
        {
            // The half-unit margins treat an offset within 0.5 of an end as already there, so a
            // viewer at its limit passes the wheel to an outer one.
            if (d is ScrollViewer sv && sv.ScrollableHeight > 0 && sv.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled
                && (delta < 0 ? sv.VerticalOffset < sv.ScrollableHeight - 0.5 : sv.VerticalOffset > 0.5))
                return sv.CanContentScroll ? null : sv;                            // this one can scroll: it takes the wheel
            // Visual and Visual3D parents come from the visual tree; content elements such as a
            // Run have none, so the logical parent is used instead.
            d = d is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>
    /// Moves VerticalOffset towards Target. Each tick computes its fraction of the remaining distance from
    /// the wall clock, so the glide runs at the same pace however fast the wheel input arrives.
    /// </summary>
    static void Animate(ScrollViewer sv, State st)
    {
        if (st.Timer is null)
        {
            st.Timer = new DispatcherTimer(DispatcherPriority.Render, sv.Dispatcher) { Interval = TimeSpan.FromMilliseconds(1000.0 / 90) };
            st.Timer.Tick += (_, _) =>
            {
                // With the 0.05 cap, a frame after a long stall covers at most 1 − e^(−0.05/0.075)
                // ≈ 49% of the rest.
                double dt = Math.Min(0.05, st.Clock.Elapsed.TotalSeconds);         // cap a stalled frame so the jump never shows
                st.Clock.Restart();
                double current = sv.VerticalOffset;
                double remaining = st.Target - current;
                // Snaps the last half unit and stops, since the exponential approach never lands
                // on the target itself.
                if (Math.Abs(remaining) < 0.5) { sv.ScrollToVerticalOffset(st.Target); st.Timer.Stop(); return; }
                // At the 1/90 s interval, dt ≈ 0.011 gives ≈ 14% of the remaining distance per
                // tick.
                double fraction = 1 - Math.Exp(-dt / TimeConstant);                // independent of how often the wheel arrives
                sv.ScrollToVerticalOffset(current + remaining * fraction);
            };
        }
        // The clock restarts with the timer so the first dt measures from now, not from the end of
        // the last glide.
        if (!st.Timer.IsEnabled) { st.Clock.Restart(); st.Timer.Start(); }
    }
}
