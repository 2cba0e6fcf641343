/*
 * Checks how the order-book indicators turn bid and ask updates into one candle per side, asks
 * drawn up and bids down. The rules the tests fix are these: a zero for an unknown level is
 * dropped, and the first level of a side is stored uncounted. A resize counts by its change, a new
 * bar restarts the totals while the book carries over, and the size filters apply to each change.
 * The cumulative variant also groups changes by time and resets a side that falls below zero.
 */
using ATAS.Indicators;
using static ATAS.Indicators.MarketDataType;

namespace GarvoTec.Tests;

public class OrderBookTests
{
    [Fact]
    public void Market_Risk_Limits_sums_the_resting_book_asks_up_bids_down()
    {
        var indicator = new Market_Risk_Limits { FilterMin = 10 };
        indicator.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);

        indicator.Depth(Bid, 99, 5);
        indicator.Depth(Bid, 98, 10);
        indicator.Depth(Bid, 97, 200);
        indicator.Depth(Ask, 101, 30);

        // FilterMin 10 drops the bid of 5, so asks read 30 and bids 10 + 200 = 210, drawn as -210.
        Assert.Equal(30, indicator.Candle("Asks", 0).Close);
        Assert.Equal(-210, indicator.Candle("Bids", 0).Close);

        // FilterMax 100 shows with the next update: the bid of 200 drops out, leaving -10, and the
        // ask resized to 40 reads 40.
        indicator.FilterMax = 100;
        indicator.Depth(Ask, 101, 40);
        Assert.Equal(-10, indicator.Candle("Bids", 0).Close);
        Assert.Equal(40, indicator.Candle("Asks", 0).Close);
    }

    [Fact]
    public void Market_Risk_Limits_Separate_charts_bids_added_and_pulled_behind_the_best()
    {
        var indicator = new Market_Risk_Limits_Separate();
        indicator.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);
        // The first bid, 98×5, is only stored; 50 at 100 and 20 at 99 then make -70.
        indicator.Depth(Bid, 98, 5);
        indicator.Depth(Bid, 100, 50);
        indicator.Depth(Bid, 99, 20);
        Assert.Equal(-70, indicator.Candle("Bids", 0).Close);

        // A new bar starts from 0; the book stays.
        indicator.Bar("2026-01-06 10:01:00", 100, 101, 99, 100);
        indicator.Depth(Bid, 101, 30);
        indicator.Depth(Bid, 100, 0);
        // Bar 1 starts from 0 and, after these two changes, still reads 0.
        Assert.Equal(0, indicator.Candle("Bids", 1).Close);
        indicator.Depth(Bid, 102, 30);
        indicator.Depth(Bid, 99, 0);
        Assert.Equal(-10, indicator.Candle("Bids", 1).Close);
        // A close of -10 with a low of -30 shows the bar dipped before the pull at 99, while bar 0
        // keeps its -70.
        Assert.Equal(-30, indicator.Candle("Bids", 1).Low);
        Assert.Equal(-70, indicator.Candle("Bids", 0).Close);
    }

    [Fact]
    public void Book_ignores_unknown_zeros_stores_first_levels_uncounted_and_counts_resizes_by_change()
    {
        var indicator = new Market_Risk_Limits_Separate();
        indicator.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);

        // The zero for a level never seen is dropped, so 10 at 97 is the side's first level and is
        // stored uncounted.
        indicator.Depth(Bid, 97, 0);
        indicator.Depth(Bid, 97, 10);
        Assert.Equal(0, indicator.Candle("Bids", 0).Close);
        indicator.Depth(Bid, 97, 40);
        // Resizing 97 from 10 to 40 counts the change of 30.
        Assert.Equal(-30, indicator.Candle("Bids", 0).Close);

        indicator.Depth(Ask, 105, 10);
        indicator.Depth(Ask, 104, 20);
        indicator.Depth(Ask, 104, 5);
        // 105×10 is stored uncounted, 104×20 adds 20, which becomes the High, and resizing 104 to
        // 5 takes off 15, closing at 5.
        Assert.Equal(5, indicator.Candle("Asks", 0).Close);
        Assert.Equal(20, indicator.Candle("Asks", 0).High);
    }

    [Fact]
    public void Market_Risk_Limits_Cumulative_sums_limit_changes_per_bar()
    {
        var indicator = new Market_Risk_Limits_Cumulative();
        indicator.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);
        indicator.Depth(Ask, 105, 50);
        // Counted in its time group, and so not again in its price level's group.
        indicator.Depth(Ask, 104, 20);
        indicator.Depth(Ask, 104, 30);
        indicator.Depth(Bid, 95, 50);
        indicator.Depth(Bid, 96, 20);
        // 105×50 and 95×50 are each side's first level and uncounted, so asks close at 30 and only
        // 96×20 counts for bids.
        Assert.Equal(30, indicator.Candle("Asks", 0).Close);
        Assert.Equal(-20, indicator.Candle("Bids", 0).Close);

        indicator.Bar("2026-01-06 10:01:00", 100, 101, 99, 100);
        indicator.Depth(Ask, 103, 5);
        // The new bar starts from 0, and bar 0 keeps its 30.
        Assert.Equal(5, indicator.Candle("Asks", 1).Close);
        Assert.Equal(30, indicator.Candle("Asks", 0).Close);

        // A pulled level is forgotten: a second zero takes nothing more, and a refill counts in full.
        indicator.Depth(Ask, 102, 20);
        indicator.Depth(Ask, 102, 0);
        indicator.Depth(Ask, 102, 0);
        indicator.Depth(Ask, 102, 15);
        // 5 + 20 − 20 + 0 + 15 = 20.
        Assert.Equal(20, indicator.Candle("Asks", 1).Close);
    }

    [Fact]
    public void Market_Risk_Limits_Cumulative_settings_keep_what_counted_and_bind_later_changes()
    {
        var indicator = new Market_Risk_Limits_Cumulative { FilterMin = 15 };
        indicator.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);
        indicator.Depth(Ask, 105, 50);
        // Two changes of 10 at the same moment pass the filter together.
        indicator.Depth(Ask, 104, 10);
        indicator.Depth(Ask, 103, 10);

        // Without time groups the two changes of 10 stay apart, each below the filter.
        indicator.UseTime = false;
        indicator.Depth(Ask, 102, 10);
        indicator.Depth(Ask, 101, 10);
        // Only the 20 grouped at one moment counted.
        Assert.Equal(20, indicator.Candle("Asks", 0).Close);

        // The lower FilterMin binds only the next change: 10 more makes 30, and the two earlier
        // 10s stay uncounted.
        indicator.FilterMin = 5;
        indicator.Depth(Ask, 100, 10);
        Assert.Equal(30, indicator.Candle("Asks", 0).Close);
    }

    [Fact]
    public void Market_Risk_Limits_Cumulative_side_below_zero_starts_again_from_zero()
    {
        var indicator = new Market_Risk_Limits_Cumulative();
        indicator.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);
        indicator.Depth(Ask, 106, 50);
        indicator.Depth(Ask, 105, 10);
        indicator.Depth(Ask, 106, 20);
        // After the first 50, 105×10 makes 10, and resizing 106 from 50 to 20 takes off 30; the
        // side drops below zero and reads 0.
        Assert.Equal(0, indicator.Candle("Asks", 0).Close);

        indicator.Depth(Ask, 104, 5);
        // Counting restarts from 0, so 5 more reads 5.
        Assert.Equal(5, indicator.Candle("Asks", 0).Close);
    }
}
