/*
 * Value converters for data binding that turn strings, flags and numbers into flag images,
 * visibility, brushes, initials, emoji and clock text, mostly by delegating to Brand, Countries
 * and ImageCache. Each converter is one-way: every ConvertBack throws NotSupportedException, so
 * these suit only bindings that flow from source to target.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using RaldaRex.Core;

namespace RaldaRex.UI;

public sealed class FlagConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        // Null, non-string and empty values give no image. A code for which FlagPath returns null
        // also gives none.
        if (value is not string iso || iso.Length == 0) return null;
        string? path = Countries.FlagPath(iso);
        return path != null ? ImageCache.FromFile(path, 160) : null;
    }
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class BoolToVisibility : IValueConverter
{
    public bool Inverse { get; set; }
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
    {
        // Anything that is not a boxed true counts as false, including null and non-bool values.
        bool on = value is bool b && b;
        // Inverse flips the result, so true becomes Collapsed and false or null becomes Visible.
        if (Inverse) on = !on;
        return on ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class NullToVisibility : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => value is not null && value is not string { Length: 0 } ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class MonogramBrushConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => Brand.Monogram(value as string ?? "?");
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class InitialsConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => Brand.Initials(value as string ?? "");
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class GenreEmojiConverter : IValueConverter
{
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => Brand.GenreEmoji(value as string ?? "");
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}

public sealed class ClockConverter : IValueConverter
{
    public static string Format(long ms)
    {
        // Integer division drops partial seconds, and negative inputs clamp to 0:00.
        long total = Math.Max(0, ms / 1000);
        long h = total / 3600, m = total % 3600 / 60, s = total % 60;
        // 3725000 ms is 3725 s: h=1, m=2, s=5, giving "1:02:05". 65000 ms has no hours and gives
        // "1:05".
        return h > 0 ? $"{h}:{m:00}:{s:00}" : $"{m}:{s:00}";
    }
    public object? Convert(object? value, Type t, object? p, CultureInfo c)
        => Format(value is long l ? l : 0);
    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => throw new NotSupportedException();
}
