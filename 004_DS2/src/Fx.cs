using System;
using System.Drawing;
using Microsoft.Win32;

/// <summary>
/// Единый шрифт интерфейса. «Bahnschrift» — шрифт Windows 10;
/// на Windows 7 его нет — падаем на Segoe UI, который есть везде начиная с Vista.
/// </summary>
static class Fx
{
    private static bool Installed(string fam)
    {
        // A missing family makes the FontFamily constructor throw, so the exception is the check;
        // the object is disposed right away.
        try { using (new FontFamily(fam)) { } return true; } catch { return false; }
    }

    private static int WinBuild()
    {
        try
        {
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
            {
                if (k != null)
                {
                    string b = k.GetValue("CurrentBuild") as string;
                    int v;
                    if (b != null && int.TryParse(b, out v))
                        return v;
                }
            }
        }
        catch { }
        // If the registry cannot be read, the build is taken as 10000, so the system counts as
        // modern rather than old.
        return 10000;
    }

    /// <summary>Семейство основного интерфейса.</summary>
    public static readonly string UI = Installed("Bahnschrift") ? "Bahnschrift" : "Segoe UI";

    /// <summary>Полужирный вариант того же семейства.</summary>
    public static readonly string UI_SB = Installed("Bahnschrift SemiBold") ? "Bahnschrift SemiBold"
        : (Installed("Bahnschrift") ? "Bahnschrift" : "Segoe UI Semibold");

    /// <summary>Семейство цветных эмодзи; если его нет — Segoe UI Symbol.</summary>
    public static readonly string EMOJI = Installed("Segoe UI Emoji") ? "Segoe UI Emoji" : "Segoe UI Symbol";

    /// <summary>Старая Windows (build &lt; 10000), например Windows 7.</summary>
    public static readonly bool OldWin = WinBuild() < 10000;

    /// <summary>Иконка-глиф: на современной Windows — <paramref name="emoji"/>,
    /// на старой — <paramref name="oldGlyph"/>.</summary>
    public static string Ico(string emoji, string oldGlyph)
    {
        return OldWin ? oldGlyph : emoji;
    }

    /// <summary>Пары для <see cref="Ico"/>: эмодзи и глиф для старой Windows.</summary>
    public const string IC_SEARCH = "🔍", IC_SEARCH_FB = "⌕";
    public const string IC_PLAY = "▶", IC_PLAY_FB = "►";
}

/// <summary>
/// Масштаб Windows «Размер текста и приложений» (100/125/150/200 %).
/// I(v) = round(v·S) — пиксельные координаты с учётом масштаба.
/// </summary>
static class Dpi
{
    /// <summary>
    /// 1 means 100%; S is not set here, so it must be assigned before the first layout, or pixel
    /// sizes stay unscaled.
    /// </summary>
    public static float S = 1f;

    public static int I(int v)
    {
        // Math.Round uses banker's rounding; for example 5 at S=1.5 is 7.5, which rounds to 8, and
        // 3 at S=1.5 is 4.5, which rounds to 4.
        return (int)Math.Round(v * S);
    }
}
