/*
 * Registers the four media-key virtual-key codes as system-wide hotkeys on the window's handle and
 * forwards each matching hotkey message to the callback. The constructor hooks the window's
 * message loop, so the window must already have an HWND source by then. Enable turns registration
 * on or off, and Dispose unregisters before unhooking.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace RaldaRex.Playback;

/// <summary>
/// Media keys, off unless the user asks — registering them takes over system-wide
/// media control, which RaldaRex would rather not do unbidden.
/// </summary>
public sealed class MediaKeys : IDisposable
{
    private const int WmHotkey = 0x0312;
    public const int PlayPause = 0xB3;
    public const int Next = 0xB0;
    public const int Previous = 0xB1;
    public const int Stop = 0xB2;

    private static readonly int[] Keys = { PlayPause, Next, Previous, Stop };

    private readonly HwndSource _source;
    private readonly Action<int> _onKey;
    private bool _registered;

    public MediaKeys(Window window, Action<int> onKey)
    {
        _onKey = onKey;
        _source = (HwndSource)PresentationSource.FromVisual(window)!;
        _source.AddHook(Hook);
    }

    public void Enable(bool on)
    {
        // Repeating the current state does nothing, so keys are never registered twice.
        if (on == _registered)
            return;
        foreach (var key in Keys)
        {
            // Each key's virtual-key code doubles as its hotkey id, which is why Hook can match
            // wParam against Keys.
            if (on)
                RegisterHotKey(_source.Handle, key, 0, (uint)key);
            else
                UnregisterHotKey(_source.Handle, key);
        }
        _registered = on;
    }

    private nint Hook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        if (msg == WmHotkey)
        {
            var key = wParam.ToInt32();
            if (System.Array.IndexOf(Keys, key) >= 0)
            {
                _onKey(key);
                // Marking the message handled stops WPF passing it to later hooks.
                handled = true;
            }
        }
        return nint.Zero;
    }

    public void Dispose()
    {
        Enable(false);
        _source.RemoveHook(Hook);
    }

    [DllImport("user32.dll")]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(nint hWnd, int id);
}
