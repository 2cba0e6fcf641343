/*
 * Keeps a live copy of the order book by price and, in its own panel, plots per bar the summed
 * resting ask volume as a positive candle series and the summed bid volume as a negative one.
 * DepthChanged updates the two price-keyed maps, re-totals every level that passes the min/max
 * size filter, and writes the totals into the candles at CurrentBar - 1. The ask candle's High
 * only rises and the bid candle's Low only falls, so each bar keeps the deepest book size seen
 * during it. Changing a filter triggers a recalculation, and changing a colour repaints both
 * series.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;
using ATAS.Indicators;

namespace GarvoTec
{
    [DisplayName("Market Risk Limits")]
    [Category("Orderbook Tools")]
    [Description("Market Risk Limits")]
    public class Market_Risk_Limits : Indicator
    {
        private readonly CandleDataSeries _Indicator1 = new CandleDataSeries("Asks");
        private readonly CandleDataSeries _Indicator2 = new CandleDataSeries("Bids");
        /// <summary>
        /// Holds one entry per price level with positive volume; an update with zero volume removes
        /// the level rather than storing it.
        /// </summary>
        private Dictionary<decimal, MarketDataArg> _bids = new Dictionary<decimal, MarketDataArg>();
        private Dictionary<decimal, MarketDataArg> _asks = new Dictionary<decimal, MarketDataArg>();
        private Color _AskColor;
        private Color _BidColor;
        /// <summary>
        /// A value below 1 switches off the upper size limit entirely.
        /// </summary>
        private int _FilterMax;
        private int _FilterMin = 0;
        /// <summary>
        /// Index of the last bar whose candles were reset, so each new bar is zeroed once, on its
        /// first depth update.
        /// </summary>
        private int TotalBars;

        [Category("Цвет")]
        [DisplayName("Asks")]
        public Color AskColor
        {
            get
            {
                return _AskColor;
            }

            set
            {
                _AskColor = value;
                this.SetupColors();
            }
        }

        [DisplayName("Bids")]
        [Category("Цвет")]
        public Color BidColor
        {
            get
            {
                return _BidColor;
            }

            set
            {
                _BidColor = value;
                this.SetupColors();
            }
        }

        [Category("Фильтры")]
        [DisplayName("Максимальное количество лимитных ордеров")]
        public int FilterMax
        {
            get
            {
                return _FilterMax;
            }

            set
            {
                _FilterMax = value;
                this.RecalculateValues();
            }
        }

        [Category("Фильтры")]
        [DisplayName("Минимальное количество лимитных ордеров")]
        public int FilterMin
        {
            get
            {
                return _FilterMin;
            }

            set
            {
                _FilterMin = value;
                this.RecalculateValues();
            }
        }

        /// <summary>
        /// Both series share one palette: up candles take the ask colour and down candles take the
        /// bid colour.
        /// </summary>
        private void SetupColors()
        {
            _Indicator1.UpCandleColor = _AskColor;
            _Indicator1.DownCandleColor = _BidColor;
            _Indicator2.UpCandleColor = _AskColor;
            _Indicator2.DownCandleColor = _BidColor;
        }

        public Market_Risk_Limits()
            : base(false)
        {
            ((ValueDataSeries)DataSeries[0]).VisualType = VisualMode.Hide;
            DataSeries.Add(_Indicator1);
            DataSeries.Add(_Indicator2);
            AskColor = Color.FromRgb(255, 0, 0);
            BidColor = Color.FromRgb(0, 80, 0);
            this.SetupColors();
        TotalBars = 0;
        Panel = IndicatorDataProvider.NewPanel;
        FilterMax = 0;
        FilterMin = 0;
        }

        protected override void DepthChanged(MarketDataArg arg)
        {
            // Zeroing the new bar's candles gives the High and Low ratchets below a starting point
            // of 0 instead of leftover values.
            if (CurrentBar > TotalBars)
            {
                _Indicator1[CurrentBar - 1].Open = 0;
                _Indicator1[CurrentBar - 1].Close = 0;
                _Indicator1[CurrentBar - 1].High = 0;
                _Indicator1[CurrentBar - 1].Low = 0;
                _Indicator2[CurrentBar - 1].Open = 0;
                _Indicator2[CurrentBar - 1].Close = 0;
                _Indicator2[CurrentBar - 1].High = 0;
                _Indicator2[CurrentBar - 1].Low = 0;
                TotalBars = CurrentBar;
            }
            try
            {
                if (arg.DataType == MarketDataType.Bid)
                {
                    if (!_bids.ContainsKey(arg.Price))
                    {
                        // A new level is stored only if its volume is positive, so the maps never
                        // hold empty levels.
                        if (arg.Volume > 0)
                            _bids.Add(arg.Price, arg);
                    }
                    else
                    {
                        if (arg.Volume == 0)
                            _bids.Remove(arg.Price);
                        else
                            _bids[arg.Price] = arg;
                    }
                }
                if (arg.DataType == MarketDataType.Ask)
                {
                    if (!_asks.ContainsKey(arg.Price))
                    {
                        if (arg.Volume > 0)
                            _asks.Add(arg.Price, arg);
                    }
                    else
                    {
                        if (arg.Volume == 0)
                            _asks.Remove(arg.Price);
                        else
                            _asks[arg.Price] = arg;
                    }
                }
                decimal bidTotal = 0;
                foreach (KeyValuePair<decimal, MarketDataArg> kvp in _bids)
                {
                    // A level counts only if it is within both bounds. For example, with FilterMin
                    // 10 and FilterMax 0, levels of 5 are skipped and levels of 500 count; with
                    // FilterMax 100, a level of 150 is also skipped.
                    if ((_bids[kvp.Key].Volume <= _FilterMax || _FilterMax < 1) && (_bids[kvp.Key].Volume >= _FilterMin))
                    {
                        bidTotal += _bids[kvp.Key].Volume;
                    }
                }
                decimal askTotal = 0;
                foreach (KeyValuePair<decimal, MarketDataArg> kvp in _asks)
                {
                    if ((_asks[kvp.Key].Volume <= _FilterMax || _FilterMax < 1) && (_asks[kvp.Key].Volume >= _FilterMin))
                    {
                        askTotal += _asks[kvp.Key].Volume;
                    }
                }
                // Close shows the current total, while High keeps the largest ask total reached in
                // this bar.
                _Indicator1[CurrentBar - 1].Close = askTotal;
                if (_Indicator1[CurrentBar - 1].High < askTotal)
                {
                    _Indicator1[CurrentBar - 1].High = askTotal;
                }

                // Bid totals are negated so they plot below zero; Low then holds the largest bid
                // total as its most negative value.
                _Indicator2[CurrentBar - 1].Close = -bidTotal;
                if (_Indicator2[CurrentBar - 1].Low > -bidTotal)
                {
                    _Indicator2[CurrentBar - 1].Low = -bidTotal;
                }
            }
            catch (Exception)
            {
                }
        }

        /// <summary>
        /// Nothing is computed per bar here; all candle values come from depth updates in
        /// DepthChanged.
        /// </summary>
        protected override void OnCalculate(int bar, decimal value)
        {
        }
    }
}
