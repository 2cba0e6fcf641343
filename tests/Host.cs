/*
 * Extension methods that turn plain numbers into candles, trades and order-book updates, hand them
 * to an indicator through AddCandle, DeliverTrade and DeliverDepth, and read back a drawn series
 * by its name.
 */
using System.Globalization;
using ATAS.Indicators;

// Market_Risk_Limits_Cumulative keeps its filters in static fields, shared by every copy.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GarvoTec.Tests;

/// <summary>
/// Does the platform's part in the tests: hands an indicator candles, trades and order-book
/// updates through the stand-in's host calls, and reads back what it draws.
/// </summary>
static class Host
{
    public static DateTime At(string time) => DateTime.Parse(time, CultureInfo.InvariantCulture);

    /// <summary>
    /// Each (price, ask, bid) tuple fills one entry of Levels; AddCandle then runs the indicator's
    /// calculation for the new bar at once.
    /// </summary>
    public static void Bar(this Indicator indicator, string time, decimal open, decimal high, decimal low, decimal close, params (decimal Price, decimal Ask, decimal Bid)[] levels)
    {
        var candle = new IndicatorCandle { Time = At(time), Open = open, High = high, Low = low, Close = close };
        foreach (var level in levels)
            candle.Levels[level.Price] = new PriceVolumeInfo { Ask = level.Ask, Bid = level.Bid };
        indicator.AddCandle(candle);
    }

    /// <summary>
    /// Without a time argument, every update carries the same moment, which the time-grouped
    /// counting of the cumulative limits indicator treats as one group.
    /// </summary>
    public static void Depth(this Indicator indicator, MarketDataType side, decimal price, decimal volume, string time = "2026-01-06 10:00:00")
        => indicator.DeliverDepth(new MarketDataArg { DataType = side, Price = price, Volume = volume, Time = At(time) });

    /// <summary>
    /// Only the volumes of the previous best ask and bid are set; Volume is the sum of the ticks,
    /// so (100, 4) and (101, 6) give 10.
    /// </summary>
    public static void Trade(this Indicator indicator, TradeDirection direction, decimal previousAsk, decimal previousBid, params (decimal Price, decimal Volume)[] ticks)
        => indicator.DeliverTrade(new CumulativeTrade
        {
            Direction = direction,
            PreviousAsk = new MarketDataArg { Volume = previousAsk },
            PreviousBid = new MarketDataArg { Volume = previousBid },
            Ticks = ticks.Select(t => new MarketDataArg { Price = t.Price, Volume = t.Volume }).ToList(),
            Volume = ticks.Sum(t => t.Volume),
        });

    /// <summary>
    /// Single throws unless exactly one candle series has that name; a bar never written comes back
    /// as a new candle of zeros.
    /// </summary>
    public static IndicatorCandle Candle(this Indicator indicator, string series, int bar)
        => indicator.DataSeries.OfType<CandleDataSeries>().Single(s => s.Name == series)[bar];

    /// <summary>
    /// A bar never written reads 0, so an expected 0 cannot tell an undrawn bar from a drawn zero.
    /// </summary>
    public static decimal Value(this Indicator indicator, string series, int bar)
        => indicator.DataSeries.OfType<ValueDataSeries>().Single(s => s.Name == series)[bar];
}
