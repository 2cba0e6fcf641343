// Stand-in for the trading platform's indicator API: the candles, trades and order-book updates
// that the host hands an indicator.
using System;
using System.Collections.Generic;

namespace ATAS.Indicators
{
    public class IndicatorCandle
    {
        public DateTime Time { get; set; }

        public decimal Open { get; set; }

        public decimal High { get; set; }

        public decimal Low { get; set; }

        public decimal Close { get; set; }

        /// <summary>
        /// Volumes traded at each price level of the candle, filled by the host.
        /// </summary>
        public Dictionary<decimal, PriceVolumeInfo> Levels { get; } = new Dictionary<decimal, PriceVolumeInfo>();

        /// <summary>
        /// The level's volumes, or null where the candle traded nothing at that price.
        /// </summary>
        public PriceVolumeInfo GetPriceVolumeInfo(decimal price) => Levels.TryGetValue(price, out var info) ? info : null;
    }

    public class PriceVolumeInfo
    {
        public decimal Ask { get; set; }

        public decimal Bid { get; set; }
    }

    public enum MarketDataType
    {
        Bid,
        Ask
    }

    /// <summary>
    /// One price level of the order book, or one tick of a trade. Volume 0 removes a book level.
    /// </summary>
    public class MarketDataArg
    {
        public decimal Price { get; set; }

        public decimal Volume { get; set; }

        public DateTime Time { get; set; }

        public MarketDataType DataType { get; set; }
    }

    public enum TradeDirection
    {
        Buy,
        Sell
    }

    public class CumulativeTrade
    {
        public decimal Volume { get; set; }

        public TradeDirection Direction { get; set; }

        /// <summary>
        /// Best ask and best bid that stood before the trade.
        /// </summary>
        public MarketDataArg PreviousAsk { get; set; }

        public MarketDataArg PreviousBid { get; set; }

        public List<MarketDataArg> Ticks { get; set; } = new List<MarketDataArg>();
    }
}
