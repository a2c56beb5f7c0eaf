/*
 * Turns connection state, traffic counts, subscription timing and raw error strings into display
 * text taken from the string table. Every member is a static function with no shared state. The
 * subscription members receive the current time as a parameter instead of reading the clock, and
 * compare it with an end time in Unix seconds, where an end of zero is handled separately from a
 * real date.
 */
using System;
using System.Globalization;
using System.Linq;
using App.Resources;

namespace Belsatra;

/// <summary>
/// Тексты для отображения состояния подключения, скорости, подписки и ошибок.
/// </summary>
public static class Presentation
{
    /// <summary>
    /// Any state not listed here gets the default caption.
    /// </summary>
    public static string Caption(PowerState state) => state switch
    {
        PowerState.Expired => StringTable.StringResource113(),
        PowerState.Connecting => StringTable.StringResource167(),
        PowerState.Connected => StringTable.StringResource168(),
        PowerState.Disconnecting => StringTable.StringResource169(),
        PowerState.StopFailed => StringTable.StringResource170(),
        _ => StringTable.StringResource171(),
    };

    /// <summary>
    /// Divides by 1e6 and formats with a fixed culture, so the output does not follow the user's
    /// locale; for example, 2,500,000 becomes 2.5 before formatting. Zero and negative values get a
    /// fixed text instead.
    /// </summary>
    public static string Rate(long bits)
    {
        if (bits > 0)
        {
            return (bits / 1e6).ToString(StringTable.StringResource172(), CultureInfo.GetCultureInfo(StringTable.StringResource24()));
        }

        return StringTable.StringResource173();
    }

    /// <summary>
    /// Checks run in order: not signed in, then active with end 0, then inactive, unknown or
    /// already passed end, each returning a fixed text. Otherwise the remaining time is rounded up
    /// to whole days, so 90,000 seconds left gives 1.04 and then 2. Days then picks the matching
    /// word form.
    /// </summary>
    public static string Subscription(bool signedIn, bool active, long? end, DateTimeOffset now)
    {
        if (!signedIn) return StringTable.StringResource72();
        if (end == 0 && active) return StringTable.StringResource174();
        if (!active || end is null || end <= now.ToUnixTimeSeconds()) return StringTable.StringResource175();

        var days = Math.Max(1, (int)Math.Ceiling((end.Value - now.ToUnixTimeSeconds()) / 86400d));
        return days.ToString() + StringTable.StringResource57() + Days(days);
    }

    /// <summary>
    /// Unlike Subscription, a null end or a missing profile counts as not expired here. Inactive
    /// wins over end 0, so inactive with end 0 returns true while active with end 0 returns false,
    /// and an end equal to now already counts as expired.
    /// </summary>
    public static bool AccessExpired(bool signedIn, bool hasProfile, bool active, long? end, DateTimeOffset now)
    {
        if (!signedIn || !hasProfile || end is null) return false;
        if (!active) return true;
        if (end == 0) return false;

        return end <= now.ToUnixTimeSeconds();
    }

    public static string PurchaseTitle(string planId) => StringTable.StringResource176();

    /// <summary>
    /// Форма слова «день» для заданного числа.
    /// </summary>
    public static string Days(int n)
    {
        // The last two digits are checked first, so 11–14 take the default form even though their
        // last digit is 1–4. For example, 21 takes the last-digit-1 form, 12 the default and 23
        // the 2–4 form. Negative n gives negative remainders and falls to the default.
        var lastTwo = n % 100;
        if (lastTwo >= 11 && lastTwo <= 14) return StringTable.StringResource177();

        return (n % 10) switch
        {
            1 => StringTable.StringResource178(),
            2 or 3 or 4 => StringTable.StringResource179(),
            _ => StringTable.StringResource177(),
        };
    }

    /// <summary>
    /// Arms are tried top to bottom, so the empty check protects value[0] in the last arm and exact
    /// matches win over the substring tests. Texts over 500 characters, texts containing the listed
    /// markers and texts with no Cyrillic letter are replaced by a generic message. Any other text
    /// is shown with its first character upper-cased.
    /// </summary>
    public static string Error(string value) => value switch
    {
        { Length: 0 } => StringTable.StringResource205(),
        _ when value == StringTable.StringResource183() || value == StringTable.StringResource180() => StringTable.StringResource194(),
        _ when value == StringTable.StringResource184() => StringTable.StringResource195(),
        _ when value == StringTable.StringResource187() => StringTable.StringResource196(),
        _ when value == StringTable.StringResource188() || value == StringTable.StringResource189() || value == StringTable.StringResource181() => StringTable.StringResource197(),
        _ when value == StringTable.StringResource182() => StringTable.StringResource198(),
        _ when value == StringTable.StringResource185() => StringTable.StringResource199(),
        _ when value == StringTable.StringResource190() => StringTable.StringResource200(),
        _ when value == StringTable.StringResource191() => StringTable.StringResource201(),
        _ when value == StringTable.StringResource186() => StringTable.StringResource202(),
        _ when value == StringTable.StringResource192() => StringTable.StringResource203(),
        _ when value == StringTable.StringResource193() => StringTable.StringResource204(),
        _ when value.Contains(StringTable.StringResource206(), StringComparison.OrdinalIgnoreCase)
            || value.Contains(StringTable.StringResource207(), StringComparison.OrdinalIgnoreCase) => StringTable.StringResource208(),
        _ when value.Length > 500
            || value.Contains(StringTable.StringResource209())
            || value.Contains(StringTable.StringResource210(), StringComparison.OrdinalIgnoreCase)
            || !value.Any(IsCyrillicLetter) => StringTable.StringResource211(),
        _ => char.ToUpper(value[0]) + value.Substring(1),
    };

    /// <summary>
    /// Covers U+0410–U+044F, the basic Russian capital and small letters, plus Ё and ё, which lie
    /// outside that range.
    /// </summary>
    static bool IsCyrillicLetter(char c) =>
        (c >= '\u0410' && c <= '\u044F') || c == '\u0451' || c == '\u0401';
}
