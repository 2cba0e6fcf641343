/*
 * Checks how the day-level indicators find the day's open among five bars around midnight, shifted
 * by TimeZone, and what they draw from it: Market_Expansion's ask and bid candles, scored from the
 * book and the trades, and the eleven level series of Market_Balanced_Fixed and
 * Market_Balanced_Floating. TwoDays lays down the bars, and LevelsAt reads the levels in the order
 * of Levels. The tests show that levels appear only after an order-book update and only on that
 * day's bars, and that changing Range or Max redraws them. They also show that a new day clears
 * the old day's levels and draws nothing until its own open is found.
 */
using ATAS.Indicators;
using static ATAS.Indicators.MarketDataType;
using static ATAS.Indicators.TradeDirection;

namespace GarvoTec.Tests;

public class DayLevelTests
{
    /// <summary>
    /// LevelsAt reads these series in this order, so each expected array of eleven values follows
    /// it.
    /// </summary>
    static readonly string[] Levels = { "MAX", "Уровень A", "Уровень B1", "Уровень B", "Уровень B2", "Цена открытия", "Уровень C2", "Уровень C", "Уровень C1", "Уровень D", "MIN" };

    /// <summary>
    /// Two bars in the evening of 5 January, three in the night of the 6th (00:00, 02:00, 03:00);
    /// the last one rises from its open by 2.
    /// </summary>
    static void TwoDays(Indicator indicator, params decimal[] opens)
    {
        var times = new[] { "2026-01-05 20:00", "2026-01-05 21:00", "2026-01-06 00:00", "2026-01-06 02:00", "2026-01-06 03:00" };
        for (var bar = 0; bar < 5; bar++)
        {
            // Bar takes open, high, low, close, so each bar is flat at its open except bar 4,
            // which runs from its open to open + 2; with opens ending in 104, bar 4's high and
            // close are 106.
            var close = bar == 4 ? opens[bar] + 2 : opens[bar];
            indicator.Bar(times[bar], opens[bar], close, opens[bar], close);
        }
    }

    static decimal[] LevelsAt(Indicator indicator, int bar) => Levels.Select(level => indicator.Value(level, bar)).ToArray();

    static Market_Expansion Expansion(int timeZone)
    {
        // The book holds bids 99×10 and 100×20 and asks 107×30 and 108×10; then come two buys at
        // 106, of 4 and 6, with zero previous volumes.
        var indicator = new Market_Expansion { TimeZone = timeZone };
        TwoDays(indicator, 94, 98, 100, 103, 104);
        indicator.Depth(Bid, 99, 10);
        indicator.Depth(Bid, 100, 20);
        indicator.Depth(Ask, 108, 10);
        indicator.Depth(Ask, 107, 30);
        indicator.Trade(Buy, 0, 0, (106, 4));
        indicator.Trade(Buy, 0, 0, (106, 6));
        return indicator;
    }

    /// <summary>
    /// The day's open is the bar at 00:00 for TimeZone 0, the 02:00 bar for 2, and the 21:00 bar of
    /// the day before for -3.
    /// </summary>
    [Theory]
    [InlineData(0, 100)]
    [InlineData(2, 103)]
    [InlineData(-3, 98)]
    public void Market_Expansion_scores_both_sides_against_the_days_open(int timeZone, int dayOpen)
    {
        var indicator = Expansion(timeZone);
        // 106 is bar 4's close; for time zone 0 the day opens at 100, so d = 2/6 and the ask close
        // is 0.12 × 1/3 = 0.04. Values are rounded to 12 places because 2/6 has no exact decimal.
        var d = 2m / (106 - dayOpen);

        // Trades on one side only: R 0.2, P 0.6, Q and W 1 draw the ask side; the bid side stays 0.
        Assert.Equal(Math.Round(0.12m * d, 12), Math.Round(indicator.Candle("Indicator Asks", 4).Close, 12));
        Assert.Equal(0, indicator.Candle("Indicator Bids", 4).Close);
        // The sell of 10 at 105 brings in the bid side and also moves the ask side from 0.12·d to
        // 0.135·d.
        indicator.Trade(Sell, 0, 0, (105, 10));

        // R 0.2 and 0.1, P 0.6 and 0.4, Q 0.5 each, W 2/3 and 1/3, D = 2 / (106 - day open).
        Assert.Equal(Math.Round(0.135m * d, 12), Math.Round(indicator.Candle("Indicator Asks", 4).Close, 12));
        Assert.Equal(Math.Round(-0.18m * d, 12), Math.Round(indicator.Candle("Indicator Bids", 4).Close, 12));
    }

    [Fact]
    public void Market_Expansion_new_day_finds_its_open_again()
    {
        var indicator = Expansion(0);
        // Bar 5 opens a new day at 110 and closes at 112, so D = 2 / (112 - 110) = 1 and the
        // expected closes are plain fractions.
        indicator.Bar("2026-01-07 00:00", 110, 112, 110, 112);
        // A bid added below the book and pulled once a lower one came was never counted.
        indicator.Depth(Bid, 98, 10);
        indicator.Depth(Bid, 97, 5);
        indicator.Depth(Bid, 98, 0);
        indicator.Trade(Buy, 0, 0, (112, 4));
        indicator.Trade(Sell, 0, 0, (111, 4));

        // The book carries over: P 40/70 and 30/70; R 0.25, Q and W 0.5 each, D = 2 / (112 - 110).
        Assert.Equal(Math.Round(2m / 7, 12), Math.Round(indicator.Candle("Indicator Asks", 5).Close, 12));
        Assert.Equal(Math.Round(-3m / 14, 12), Math.Round(indicator.Candle("Indicator Bids", 5).Close, 12));
    }

    [Fact]
    public void Market_Balanced_Fixed_draws_levels_around_the_days_open_once_depth_finds_it()
    {
        // Opens from 940 to 1040 make the day's open 1000 at the default time zone.
        var indicator = new Market_Balanced_Fixed { Range = 100 };
        TwoDays(indicator, 940, 980, 1000, 1030, 1040);
        // Before any order-book update, no level is drawn.
        Assert.Equal(0, indicator.Value("MAX", 4));

        indicator.Depth(Bid, 999, 5);
        // MAX and MIN sit Range / 2 = 50 from the open of 1000.
        decimal[] expected = { 1050, 1031, 1021, 1017, 1012, 1000, 988, 983, 979, 969, 950 };
        for (var bar = 2; bar < 5; bar++)
            Assert.Equal(expected, LevelsAt(indicator, bar));
        // Bar 1 belongs to the day before, so its levels stay 0.
        Assert.All(LevelsAt(indicator, 1), value => Assert.Equal(0, value));
    }

    [Theory]
    [InlineData(0, 1000)]
    [InlineData(2, 1030)]
    [InlineData(-3, 980)]
    public void Market_Balanced_Fixed_time_zone_picks_the_days_open(int timeZone, int dayOpen)
    {
        // Range keeps its default, and only the open level is checked.
        var indicator = new Market_Balanced_Fixed { TimeZone = timeZone };
        TwoDays(indicator, 940, 980, 1000, 1030, 1040);
        indicator.Depth(Bid, 999, 5);
        Assert.Equal(dayOpen, indicator.Value("Цена открытия", 4));
    }

    [Fact]
    public void Market_Balanced_Fixed_redraws_on_Range_and_rearms_on_a_new_day()
    {
        var indicator = new Market_Balanced_Fixed { Range = 100 };
        TwoDays(indicator, 940, 980, 1000, 1030, 1040);
        indicator.Depth(Bid, 999, 5);
        // Setting Range redraws without a new update: MAX and MIN move to 1000 ± 100.
        indicator.Range = 200;
        Assert.Equal((1100m, 900m), (indicator.Value("MAX", 2), indicator.Value("MIN", 4)));

        indicator.Bar("2027-01-01 00:00", 1200, 1200, 1200, 1200);
        indicator.Trade(Buy, 0, 0, (1200, 1));
        indicator.Depth(Bid, 1199, 5);
        // Bar 5's open level is 1200 while bar 4's is back to 0, so only the latest day keeps its
        // levels.
        Assert.Equal((1200m, 0m), (indicator.Value("Цена открытия", 5), indicator.Value("Цена открытия", 4)));
    }

    [Fact]
    public void Market_Balanced_Fixed_new_day_draws_nothing_until_its_session_opens()
    {
        // TimeZone 2 puts the day's open at the 02:00 bar, as in the time-zone test.
        var indicator = new Market_Balanced_Fixed { TimeZone = 2 };
        TwoDays(indicator, 940, 980, 1000, 1030, 1040);
        indicator.Depth(Bid, 999, 5);

        // Three days later, before 02:00: no open is found yet.
        indicator.Bar("2026-01-09 00:00", 1100, 1100, 1100, 1100);
        indicator.Trade(Buy, 0, 0, (1100, 1));
        indicator.Depth(Bid, 1099, 5);
        // 01:00 is still before that session opens.
        indicator.Bar("2026-01-09 01:00", 1100, 1100, 1100, 1100);
        Assert.Equal((0m, 0m), (indicator.Value("MAX", 5), indicator.Value("MAX", 6)));
    }

    [Fact]
    public void Market_Balanced_Floating_draws_levels_from_Max_and_Middle_for_the_latest_day_only()
    {
        var indicator = new Market_Balanced_Floating { Max = 110, Middle = 100 };
        TwoDays(indicator, 94, 98, 100, 103, 104);
        indicator.Depth(Bid, 99, 5);

        // MAX is Max, the open level is Middle, and MIN is 2 × Middle − Max = 90.
        decimal[] expected = { 110, 76.2m, 92, 85.2m, 94.2m, 100, 105.8m, 114.8m, 108, 123.8m, 90 };
        Assert.Equal(expected, LevelsAt(indicator, 4));
        Assert.All(LevelsAt(indicator, 1), value => Assert.Equal(0, value));

        indicator.Max = 120;
        // Raising Max redraws at once: MIN becomes 2 × 100 − 120 = 80, while bar 1 of the day
        // before stays 0.
        Assert.Equal((120m, 80m, 0m), (indicator.Value("MAX", 2), indicator.Value("MIN", 4), indicator.Value("MAX", 1)));

        indicator.Bar("2026-01-07 00:00", 110, 110, 110, 110);
        indicator.Trade(Buy, 0, 0, (110, 1));
        indicator.Depth(Bid, 109, 5);
        // The new day's bar is drawn from the same Max, while bar 4 of the old day now reads 0.
        Assert.Equal((120m, 0m), (indicator.Value("MAX", 5), indicator.Value("MAX", 4)));
    }
}
