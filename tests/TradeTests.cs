/*
 * Checks the trade-based indicators. Market_Bid_Ask totals a candle's level volumes,
 * Market_Risk_Cumulative sums buys up and sells down per bar, and Market_Risk_Separate sums trades
 * by tick direction into PLUS and MINUS candles. The tests fix that FilterMin and FilterMax are
 * inclusive, that FilterMax below 1 removes the upper bound, that a new bar restarts the totals,
 * and that tick direction carries over between trades.
 */
using ATAS.Indicators;
using static ATAS.Indicators.TradeDirection;

namespace GarvoTec.Tests;

public class TradeTests
{
    [Fact]
    public void Market_Bid_Ask_totals_the_candles_levels_within_the_filters()
    {
        var indicator = new Market_Bid_Ask { FilterMin = 10, FilterMax = 100 };
        indicator.Bar("2026-01-06 10:00:00", 100, 102, 100, 101, (102, 5, 5), (101, 50, 50), (100, 200, 200));

        var asks = indicator.Candle("Indicator Asks", 0);
        var bids = indicator.Candle("Indicator Bids", 0);
        // Only the level of 50 lies within 10..100, so asks rise from 0 to 50 and bids fall from 0
        // to -50.
        Assert.Equal((0m, 50m, 50m), (asks.Low, asks.High, asks.Close));
        Assert.Equal((-50m, 0m, -50m), (bids.Low, bids.High, bids.Close));
    }

    [Fact]
    public void Size_filters_are_inclusive_and_FilterMax_below_1_is_no_upper_bound()
    {
        var bidAsk = new Market_Bid_Ask { FilterMin = 10, FilterMax = 100 };
        // The levels sit 0.5 apart, matching this TickSize.
        bidAsk.TickSize = 0.5m;
        bidAsk.Bar("2026-01-06 10:00:00", 100, 101.5m, 100, 101, (101.5m, 9, 0), (101, 10, 0), (100.5m, 100, 0), (100, 101, 0));
        // 9 falls below FilterMin and 101 above FilterMax, leaving 10 + 100 = 110, since both
        // bounds are inclusive.
        Assert.Equal(110, bidAsk.Candle("Indicator Asks", 0).Close);
        bidAsk.FilterMax = 0;
        // FilterMax 0 lifts the upper bound and redraws at once: 10 + 100 + 101 = 211.
        Assert.Equal(211, bidAsk.Candle("Indicator Asks", 0).Close);

        var cumulative = new Market_Risk_Cumulative { FilterMin = 10, FilterMax = 100 };
        var separate = new Market_Risk_Separate { FilterMin = 10, FilterMax = 100, Selection = TSelection2.BidMinusAskPlus };
        foreach (var indicator in new Indicator[] { cumulative, separate })
        {
            indicator.Bar("2026-01-06 10:00:00", 100, 104, 100, 104);
            // The first trade of 1 seeds the tick comparison for the separate indicator and is
            // below FilterMin for both.
            indicator.Trade(Buy, 0, 0, (100, 1));
            // Each price rises, so every trade is a plus tick, and the same inclusive filter
            // leaves 10 + 100 = 110.
            foreach (var (price, volume) in new[] { (101m, 9m), (102m, 10m), (103m, 100m), (104m, 101m) })
                indicator.Trade(Buy, 0, 0, (price, volume));
        }
        Assert.Equal(110, cumulative.Candle("Asks", 0).Close);
        Assert.Equal(110, separate.Candle("Indicator PLUS", 0).Close);

        var limits = new Market_Risk_Limits_Separate { FilterMin = 10, FilterMax = 100 };
        limits.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);
        // The first bid is only stored; each new level then counts in full within the filters, so
        // 10 + 100 is drawn as -110.
        limits.Depth(MarketDataType.Bid, 90, 1);
        foreach (var (price, volume) in new[] { (91m, 9m), (92m, 10m), (93m, 100m), (94m, 101m) })
            limits.Depth(MarketDataType.Bid, price, volume);
        Assert.Equal(-110, limits.Candle("Bids", 0).Close);
    }

    [Fact]
    public void Market_Risk_Cumulative_draws_buy_total_up_and_sell_total_down()
    {
        var indicator = new Market_Risk_Cumulative();
        indicator.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);
        indicator.Trade(Buy, 50, 50, (100, 4));
        indicator.Trade(Sell, 50, 50, (99, 5));
        indicator.Trade(Buy, 50, 50, (100, 6));

        // Buys of 4 + 6 make 10 up and the sell of 5 makes -5; in this mode a trade smaller than
        // the previous best volume still counts.
        Assert.Equal(10, indicator.Candle("Asks", 0).Close);
        Assert.Equal(-5, indicator.Candle("Bids", 0).Close);
    }

    [Fact]
    public void Market_Risk_Cumulative_in_spread_counts_trades_at_least_the_opposite_best_level()
    {
        var indicator = new Market_Risk_Cumulative { Selection = TSelectionC.CumulativeInSpread };
        indicator.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);
        indicator.Trade(Buy, 10, 0, (100, 5));
        indicator.Trade(Buy, 10, 0, (100, 10));
        indicator.Trade(Sell, 0, 7, (99, 7));
        indicator.Trade(Sell, 0, 7, (99, 2));

        // A buy counts only if it is at least the previous ask volume of 10, so 5 is left out and
        // 10 counts; a sell needs the previous bid of 7, so 7 counts and 2 does not.
        Assert.Equal(10, indicator.Candle("Asks", 0).Close);
        Assert.Equal(-7, indicator.Candle("Bids", 0).Close);
    }

    [Fact]
    public void Market_Risk_Separate_sums_buys_by_tick_direction()
    {
        var indicator = new Market_Risk_Separate { Selection = TSelection2.BidMinusAskPlus };
        indicator.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);
        // The first tick only seeds the comparison.
        indicator.Trade(Buy, 0, 0, (100.25m, 1), (100.50m, 3));
        // 100.25 seeds, and 100.50 is an up tick of 3.
        Assert.Equal(3, indicator.Candle("Indicator PLUS", 0).Close);

        indicator.Selection = TSelection2.BidPlusAskMinus;
        indicator.Trade(Buy, 0, 0, (100.00m, 3));
        // The lone tick at 100.00 counts as a down tick against 100.50 from the earlier trade, so
        // the last price carries over between trades.
        Assert.Equal(-3, indicator.Candle("Indicator MINUS", 0).Close);
    }

    [Fact]
    public void Market_Risk_Separate_unchanged_price_keeps_direction_and_delta_draws_net_by_sign()
    {
        var indicator = new Market_Risk_Separate { Selection = TSelection2.DeltaBidMinusAskPlus };
        indicator.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);
        indicator.Trade(Buy, 0, 0, (100, 1), (101, 5), (101, 2));
        // 100 seeds, 101 is up by 5, and 101 again keeps the up direction for 2, making PLUS 7.
        Assert.Equal((7m, 0m), (indicator.Candle("Indicator PLUS", 0).Close, indicator.Candle("Indicator MINUS", 0).Close));

        indicator.Trade(Sell, 0, 0, (100, 10));
        // The sell of 10 at 100 is a down tick; the net 7 − 10 = −3 is negative, so it shows on
        // MINUS and PLUS reads 0.
        Assert.Equal((0m, -3m), (indicator.Candle("Indicator PLUS", 0).Close, indicator.Candle("Indicator MINUS", 0).Close));
    }

    [Fact]
    public void New_bar_restarts_the_trade_totals()
    {
        var cumulative = new Market_Risk_Cumulative();
        var separate = new Market_Risk_Separate { Selection = TSelection2.BidMinusAskPlus };
        foreach (var indicator in new Indicator[] { cumulative, separate })
        {
            indicator.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);
            indicator.Trade(Buy, 0, 0, (100, 1), (101, 5));
            indicator.Bar("2026-01-06 10:01:00", 100, 101, 99, 100);
            indicator.Trade(Buy, 0, 0, (102, 2));
        }
        // Bar 0 totals 1 + 5 = 6 for the cumulative indicator but 5 for the separate one, whose
        // first tick only seeds. On bar 1 both restart and show 2, since the lone 102 is an up
        // tick against 101.
        Assert.Equal((6m, 2m), (cumulative.Candle("Asks", 0).Close, cumulative.Candle("Asks", 1).Close));
        Assert.Equal((5m, 2m), (separate.Candle("Indicator PLUS", 0).Close, separate.Candle("Indicator PLUS", 1).Close));
    }
}
