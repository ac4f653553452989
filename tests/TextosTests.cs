/*
 * Checks the boundaries of Textos.Mb and Textos.Tempo under the invariant culture, and restores
 * the previous culture even if an assertion fails.
 */
using System.Globalization;
using TalismanClient;

namespace Launcher.Tests;

public sealed class TextosTests
{
    [Fact]
    public void MbETempoNosLimites()
    {
        var antes = CultureInfo.CurrentCulture;
        // This fixes "." as the decimal separator in "1.50 GB".
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("2 MB", Textos.Mb(1_572_864));
            // One byte short of 1 GiB still shows in MB, rounded up to "1024 MB".
            Assert.Equal("1024 MB", Textos.Mb((1L << 30) - 1));
            Assert.Equal("1.00 GB", Textos.Mb(1L << 30));
            Assert.Equal("1.50 GB", Textos.Mb(1_610_612_736));

            Assert.All([double.NaN, double.PositiveInfinity, -1], s => Assert.Equal("--", Textos.Tempo(s)));
            Assert.Equal("59s", Textos.Tempo(59));
            Assert.Equal("1min 00s", Textos.Tempo(60));
            Assert.Equal("1h 00min", Textos.Tempo(3_600));
            // 90,000 seconds stays in hours as "25h" and never rolls into days.
            Assert.Equal("25h 00min", Textos.Tempo(90_000));
        }
        finally
        {
            CultureInfo.CurrentCulture = antes;
        }
    }
}
