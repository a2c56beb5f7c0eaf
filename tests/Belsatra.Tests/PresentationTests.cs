/*
 * Pins the user-facing texts that Presentation builds: state captions, transfer rates, the
 * subscription line, the expiry decision, day plurals and error messages. The time-dependent
 * methods take the current moment as an argument, so every case here is measured against the fixed
 * Now and never against the real clock. Expected texts come from the shared string table, so
 * wording can change there without breaking these tests.
 */
using System.Globalization;
using Belsatra;
using Xunit;
using static App.Resources.StringTable;

namespace Belsatra.Tests;

public class PresentationTests
{
    static readonly DateTimeOffset Now = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// At(n) is a subscription end n seconds after Now; negative n lies in the past.
    /// </summary>
    static long At(long seconds) => Now.ToUnixTimeSeconds() + seconds;

    [Fact]
    public void CaptionNamesEachState()
    {
        Assert.Equal(StringResource171(), Presentation.Caption(PowerState.Off));
        Assert.Equal(StringResource167(), Presentation.Caption(PowerState.Connecting));
        Assert.Equal(StringResource168(), Presentation.Caption(PowerState.Connected));
        Assert.Equal(StringResource169(), Presentation.Caption(PowerState.Disconnecting));
        Assert.Equal(StringResource170(), Presentation.Caption(PowerState.StopFailed));
        Assert.Equal(StringResource113(), Presentation.Caption(PowerState.Expired));
    }

    [Fact]
    public void RateUsesTheFixedCultureWhateverTheCurrentOne()
    {
        var saved = CultureInfo.CurrentCulture;
        try
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            // The invariant culture would print a dot, so a comma here shows that Rate formats
            // with its own fixed culture.
            Assert.StartsWith("2,5", Presentation.Rate(2_500_000));
        }
        finally
        {
            CultureInfo.CurrentCulture = saved;
        }
    }

    [Fact]
    public void RateOfZeroOrLessIsTheFixedText()
    {
        Assert.Equal(StringResource173(), Presentation.Rate(0));
        Assert.Equal(StringResource173(), Presentation.Rate(-5));
    }

    [Fact]
    public void SubscriptionCoversSignedOutUnlimitedAndEnded()
    {
        // Signed out wins even over a future end; an active account with an end of 0 gets its own
        // text, while an end at Now, an inactive account or a null end all give the ended text.
        Assert.Equal(StringResource72(), Presentation.Subscription(false, true, At(86400), Now));
        Assert.Equal(StringResource174(), Presentation.Subscription(true, true, 0, Now));
        Assert.Equal(StringResource175(), Presentation.Subscription(true, true, At(0), Now));
        Assert.Equal(StringResource175(), Presentation.Subscription(true, false, At(86400), Now));
        Assert.Equal(StringResource175(), Presentation.Subscription(true, true, null, Now));
        // Inactive wins over an end of 0.
        Assert.Equal(StringResource175(), Presentation.Subscription(true, false, 0, Now));
    }

    [Fact]
    public void SubscriptionRoundsDaysUpAndNamesThem()
    {
        // Days round up: At(1) is one second, so 1; At(90_000) is about 1.04 days, so 2; exactly 5
        // × 86400 stays 5. The plural form comes from Days.
        Assert.Equal("1" + StringResource57() + StringResource178(), Presentation.Subscription(true, true, At(1), Now));
        Assert.Equal("2" + StringResource57() + StringResource179(), Presentation.Subscription(true, true, At(90_000), Now));
        Assert.Equal("5" + StringResource57() + StringResource177(), Presentation.Subscription(true, true, At(5 * 86400), Now));
    }

    [Fact]
    public void AccessExpiredBranches()
    {
        // Expiry needs the first two flags true, and a null end is never expired. With the third
        // flag false an end of 0 counts as expired; with it true 0 does not, but an end at or
        // before Now does.
        Assert.False(Presentation.AccessExpired(false, true, false, At(-1), Now));
        Assert.False(Presentation.AccessExpired(true, false, false, At(-1), Now));
        Assert.False(Presentation.AccessExpired(true, true, false, null, Now));
        Assert.True(Presentation.AccessExpired(true, true, false, 0, Now));
        Assert.False(Presentation.AccessExpired(true, true, true, 0, Now));
        Assert.True(Presentation.AccessExpired(true, true, true, At(0), Now));
        Assert.False(Presentation.AccessExpired(true, true, true, At(1), Now));
    }

    [Fact]
    public void DaysTakesTheRussianPluralForms()
    {
        // The form follows the last digit, except 11 to 14 (and 111), which take the form of 5; so
        // 21 matches 1.
        Assert.Equal(StringResource178(), Presentation.Days(1));
        Assert.Equal(StringResource179(), Presentation.Days(2));
        Assert.Equal(StringResource177(), Presentation.Days(5));
        foreach (int n in new[] { 11, 12, 13, 14, 111 })
            Assert.Equal(StringResource177(), Presentation.Days(n));
        Assert.Equal(StringResource178(), Presentation.Days(21));
        Assert.NotEqual(Presentation.Days(1), Presentation.Days(2));
        Assert.NotEqual(Presentation.Days(2), Presentation.Days(5));
    }

    [Fact]
    public void ErrorMapsCodesAndMarkers()
    {
        // An empty message and known codes map directly; a marker is still found in upper case and
        // inside longer text.
        Assert.Equal(StringResource205(), Presentation.Error(""));
        Assert.Equal(StringResource194(), Presentation.Error(StringResource183()));
        Assert.Equal(StringResource197(), Presentation.Error(StringResource181()));
        Assert.Equal(StringResource208(), Presentation.Error("ошибка: " + StringResource206().ToUpperInvariant() + " refused"));
        Assert.Equal(StringResource208(), Presentation.Error("ошибка " + StringResource207()));
    }

    [Fact]
    public void ErrorHidesTechnicalText()
    {
        // Exception type names, stack frames, text over 500 characters and an English phrase all
        // collapse to one generic text.
        Assert.Equal(StringResource211(), Presentation.Error("Ошибка System.IO.IO" + StringResource209()));
        Assert.Equal(StringResource211(), Presentation.Error("ошибка" + Environment.NewLine + StringResource210() + "Core.Request()"));
        Assert.Equal(StringResource211(), Presentation.Error(new string('я', 501)));
        Assert.Equal(StringResource211(), Presentation.Error("access denied"));
    }

    [Fact]
    public void ErrorCapitalisesAPlainRussianMessage()
    {
        // Any other message is returned with its first letter raised, including ё.
        Assert.Equal("Нет доступа", Presentation.Error("нет доступа"));
        Assert.Equal("Ёлка", Presentation.Error("ёлка"));
    }
}
