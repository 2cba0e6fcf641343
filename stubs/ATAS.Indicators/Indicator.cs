// Stand-in for the trading platform's indicator API, which is part of a host program that is not
// on these machines. It holds only what the indicators of src/ call, and the few public calls by
// which a host hands an indicator its candles, trades and order-book updates.
using System.Collections.Generic;

namespace ATAS.Indicators
{
    /// <summary>
    /// Base of every indicator: the chart's candles, the series the indicator draws, and the hooks
    /// the host calls.
    /// </summary>
    public abstract class Indicator
    {
        private readonly List<IndicatorCandle> _candles = new List<IndicatorCandle>();

        /// <param name="flag">Every indicator of the pack passes false; the stand-in does not use it.</param>
        protected Indicator(bool flag)
        {
            DataSeries.Add(new ValueDataSeries("Value"));
        }

        /// <summary>
        /// Item 0 is the indicator's own value series; constructors add theirs after it.
        /// </summary>
        public List<IDataSeries> DataSeries { get; } = new List<IDataSeries>();

        public string Panel { get; set; }

        /// <summary>
        /// How many candles the chart holds, so the latest is GetCandle(CurrentBar - 1).
        /// </summary>
        public int CurrentBar => _candles.Count;

        /// <summary>
        /// The instrument's price step, set by the host. Never 0.
        /// </summary>
        public decimal TickSize { get; set; } = 1;

        public IndicatorCandle GetCandle(int bar) => _candles[bar];

        /// <summary>
        /// Runs OnCalculate for every candle held, oldest first.
        /// </summary>
        protected void RecalculateValues()
        {
            for (var bar = 0; bar < _candles.Count; bar++)
                OnCalculate(bar, _candles[bar].Close);
        }

        protected abstract void OnCalculate(int bar, decimal value);

        protected virtual void CumulativeTrade(CumulativeTrade trade)
        {
        }

        protected virtual void DepthChanged(MarketDataArg depth)
        {
        }

        /// <summary>
        /// Host: a new candle joins the chart, then OnCalculate runs for it.
        /// </summary>
        public void AddCandle(IndicatorCandle candle)
        {
            _candles.Add(candle);
            OnCalculate(_candles.Count - 1, candle.Close);
        }

        /// <summary>
        /// Host: a trade on the latest candle.
        /// </summary>
        public void DeliverTrade(CumulativeTrade trade) => CumulativeTrade(trade);

        /// <summary>
        /// Host: an order-book update.
        /// </summary>
        public void DeliverDepth(MarketDataArg depth) => DepthChanged(depth);
    }

    /// <summary>
    /// Names of the panels an indicator can draw in.
    /// </summary>
    public static class IndicatorDataProvider
    {
        public const string NewPanel = "NewPanel";

        public const string CandlesPanel = "Chart";
    }
}
