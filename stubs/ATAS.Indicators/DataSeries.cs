// Stand-in for the trading platform's indicator API: the series an indicator draws, one value or
// one candle per bar. A bar never written reads as 0, or as a candle of zeros.
using System.Collections.Generic;
using System.Windows.Media;

namespace ATAS.Indicators
{
    public enum VisualMode
    {
        Hide,
        Line,
        Dash,
        Histogram
    }

    public interface IDataSeries
    {
        string Name { get; }
    }

    public class ValueDataSeries : IDataSeries
    {
        private readonly Dictionary<int, decimal> _values = new Dictionary<int, decimal>();

        public ValueDataSeries(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Color Color { get; set; }

        public VisualMode VisualType { get; set; } = VisualMode.Line;

        public bool ShowCurrentValue { get; set; } = true;

        public decimal this[int bar]
        {
            get => _values.TryGetValue(bar, out var value) ? value : 0;
            set => _values[bar] = value;
        }
    }

    public class CandleDataSeries : IDataSeries
    {
        private readonly Dictionary<int, IndicatorCandle> _candles = new Dictionary<int, IndicatorCandle>();

        public CandleDataSeries(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public Color UpCandleColor { get; set; }

        public Color DownCandleColor { get; set; }

        /// <summary>
        /// The bar's candle, whose Open, High, Low and Close the indicator sets in place.
        /// </summary>
        public IndicatorCandle this[int bar]
        {
            get
            {
                if (!_candles.TryGetValue(bar, out var candle))
                    _candles[bar] = candle = new IndicatorCandle();
                return candle;
            }
        }
    }
}
