using System.Runtime.InteropServices;

namespace RaldaRex.Core;

/// <summary>
/// ICU through the copy Windows ships as icu.dll. The app has no ICU data of
/// its own. If the library or the export is not there, DisplayCountry returns
/// null and the caller falls back to another name.
/// </summary>
internal static class Icu
{
    /// <summary>
    /// Set only when the DLL or export is absent; other errors leave later calls free to try again.
    /// </summary>
    private static bool _missing;

    [DllImport("icu.dll", CharSet = CharSet.Unicode, ExactSpelling = true, EntryPoint = "uloc_getDisplayCountry")]
    private static extern int uloc_getDisplayCountry(
        [MarshalAs(UnmanagedType.LPStr)] string localeId,
        [MarshalAs(UnmanagedType.LPStr)] string displayLocale,
        [Out] char[] result,
        int capacity,
        ref int err);

    /// The country's name in one UI language, or null.
    public static string? DisplayCountry(string locale, string displayLocale)
    {
        if (_missing)
        {
            return null;
        }
        try
        {
            // 256 characters is more than any country name; a longer result counts as an error
            // through err or n.
            var buffer = new char[256];
            int err = 0;
            int n = uloc_getDisplayCountry(locale, displayLocale, buffer, buffer.Length, ref err);
            // A positive err is an ICU failure; zero or negative is success or a warning.
            if (err > 0 || n <= 0)
            {
                return null;
            }
            // n is the length written, so nothing past it is read from the buffer.
            var s = new string(buffer, 0, n).Trim();
            return s.Length == 0 ? null : s;
        }
        catch (DllNotFoundException)
        {
            _missing = true;
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            _missing = true;
            return null;
        }
        catch
        {
            return null;
        }
    }
}
