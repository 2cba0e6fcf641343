/*
 * Turns order-book depth updates into two per-bar candle series in a separate panel, one for
 * ask-side limit volume and one for bid-side limit volume. DepthChanged keeps the last known
 * MarketDataArg for each bid and ask price in two dictionaries. On each update it works out how
 * much volume that level gained or lost since it was last seen. Changes that pass the
 * FilterMin/FilterMax size filter move the current bar's Close, upward for asks and downward for
 * bids, and new extremes are pushed into High or Low. The dictionaries persist across bars, while
 * the candles are zeroed when a new bar is first touched.
 */
namespace GarvoTec
{
    using System;
    using System.ComponentModel;
    using System.Windows.Media;

    using ATAS.Indicators;

    using Color = System.Windows.Media.Color;

    /// <summary>
    /// Both candle series share one color pair. OnCalculate is empty, so every plotted value comes
    /// from DepthChanged.
    /// </summary>
    [DisplayName("Market Risk Limits Separate")]
    [Description("Market Risk Limits Separate")]
    [Category("Market Voice")]
    public class Market_Risk_Limits_Separate : Indicator
    {
        #region Fields

        /// <summary>
        /// Ask-side candles. Gains add to Close and losses are floored at zero with Max, so this
        /// series stays at or above zero.
        /// </summary>
        private readonly CandleDataSeries _Indicator1 = new CandleDataSeries("Asks");
        /// <summary>
        /// Bid-side mirror of the ask series. Gains subtract from Close and losses add back, capped
        /// at zero with Min, so values stay at or below zero.
        /// </summary>
        private readonly CandleDataSeries _Indicator2 = new CandleDataSeries("Bids");
        private Color _AskColor;
        private Color _BidColor;
        /// <summary>
        /// Upper bound on the size of a counted volume change. Any value below 1, including the
        /// default 0, turns the upper bound off.
        /// </summary>
        private int _FilterMax;
        /// <summary>
        /// Lower bound on the absolute size of a counted change. With the default 0, no change is
        /// rejected for being too small.
        /// </summary>
        private int _FilterMin;
        /// <summary>
        /// Last seen depth entry for each bid price, keyed by price. An entry is added when a new
        /// price arrives with positive volume, replaced on each later non-zero update, and removed
        /// when volume drops to zero. Its stored Volume is the baseline the next update for that
        /// price is compared against.
        /// </summary>
        private System.Collections.Generic.Dictionary<decimal, MarketDataArg> _bids = new System.Collections.Generic.Dictionary<decimal, MarketDataArg>();

        /// <summary>
        /// Ask-side counterpart of the bid dictionary, maintained the same way.
        /// </summary>
        private System.Collections.Generic.Dictionary<decimal, MarketDataArg> _asks = new System.Collections.Generic.Dictionary<decimal, MarketDataArg>();

        #endregion

        #region Constructors

        /// <summary>
        /// Hides the default value series and appends the ask and bid candle series. Assigning the
        /// colors through their properties already runs SetupColors, so the explicit call
        /// afterwards only repeats it.
        /// </summary>
        public Market_Risk_Limits_Separate()
            : base(false)
        {
            ((ValueDataSeries)DataSeries[0]).VisualType = VisualMode.Hide;
            this.DataSeries.Add(_Indicator1);
            this.DataSeries.Add(_Indicator2);

            AskColor = System.Windows.Media.Color.FromRgb(255, 0, 0);
            BidColor = System.Windows.Media.Color.FromRgb(0, 80, 0);
            SetupColors();
            TotalBars = 0;
            Panel = IndicatorDataProvider.NewPanel;

            FilterMax = 0;
            FilterMin = 0;
        }

        #endregion

        #region Properties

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
                SetupColors();
            }
        }

        [Category("Цвет")]
        [DisplayName("Bids")]
        public Color BidColor
        {
            get
            {
                return _BidColor;
            }

            set
            {
                _BidColor = value;
                SetupColors();
            }
        }

        /// <summary>
        /// Example with FilterMax 50 and FilterMin 5: a 30-lot change passes, while 60 and 3 are
        /// ignored. With FilterMax 0, the 60-lot change would pass.
        /// </summary>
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
                RecalculateValues();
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
                RecalculateValues();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Gives both series the same colors: AskColor for up candles and BidColor for down
        /// candles. With Open fixed at zero, ask candles rise and bid candles fall, so each series
        /// shows its own side's color.
        /// </summary>
        private void SetupColors()
        {
            _Indicator1.UpCandleColor = _AskColor;
            _Indicator1.DownCandleColor = _BidColor;
            _Indicator2.UpCandleColor = _AskColor;
            _Indicator2.DownCandleColor = _BidColor;
        }

        /// <summary>
        /// Highest CurrentBar already prepared. Starting at 0 makes the first depth update reset
        /// the current candles.
        /// </summary>
        int TotalBars;

        protected override void DepthChanged(MarketDataArg arg)
        {
            // First depth update on a new bar. This zeroes the candle at CurrentBar - 1, which
            // every write in this method targets, so the bar starts from zero. The dictionaries
            // are not cleared, so levels seen on earlier bars still act as baselines.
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


            // Any exception raised during the update is caught and discarded, leaving candles and
            // dictionaries as far as the update had got.
            try
            {
                decimal Delta = 0;
                decimal Close = 0;

                bool deeperLevelExists = false;

                // Bid side: a volume gain pushes the bid series further below zero, and a loss
                // moves it back toward zero.
                if (arg.DataType == MarketDataType.Bid)
                {
                    if (!_bids.ContainsKey(arg.Price))
                    {
                        if (arg.Volume > 0)
                        {
                            deeperLevelExists = false;
                            // A new bid price only counts when some known bid lies below it. The
                            // first price seen, and any new lowest bid, are stored without moving
                            // the candle.
                            foreach (var order in _bids)
                                if (_bids[order.Key].Price < arg.Price)
                                {
                                    deeperLevelExists = true;
                                    break;
                                }
                            if (deeperLevelExists)
                            {
                                Delta = arg.Volume;
                                // The filter compares the change's size. With FilterMax 0 only
                                // FilterMin applies; with FilterMax 20, a 30-lot new level is
                                // stored but not counted.
                                if ((Delta <= _FilterMax || _FilterMax < 1) && Delta >= _FilterMin)
                                {
                                    // Example: Close 0, a known bid at 100.00, and a new bid at
                                    // 100.50 with 30 lots gives Close -30 and Low -30.
                                    Close = _Indicator2[CurrentBar - 1].Close - Delta;
                                    _Indicator2[CurrentBar - 1].Close = Close;
                                    if (_Indicator2[CurrentBar - 1].Low > Close) _Indicator2[CurrentBar - 1].Low = Close;
                                }
                            }
                            _bids.Add(arg.Price, arg);
                        }
                    }
                    else
                    {
                        if (arg.Volume == 0)
                        {
                            deeperLevelExists = false;
                            // Runs before Remove. The strict comparison means the level itself
                            // never counts as deeper.
                            foreach (var order in _bids)
                                if (_bids[order.Key].Price < arg.Price)
                                {
                                    deeperLevelExists = true;
                                    break;
                                }
                            if (deeperLevelExists)
                            {
                                // The removed level's last stored volume, negated, is the loss.
                                // Example: Close -10 and a level that last held 10 lots gives
                                // Min(-10 + 10, 0) = 0.
                                Delta = -_bids[arg.Price].Volume;

                                if ((-Delta <= _FilterMax || _FilterMax < 1) && -Delta >= _FilterMin)
                                {
                                    // Min keeps the bid series at or below zero. Low is not
                                    // raised, so it still marks the deepest point of the bar.
                                    Close = Math.Min(_Indicator2[CurrentBar - 1].Close - Delta, 0);
                                    _Indicator2[CurrentBar - 1].Close = Close;
                                }
                            }
                            _bids.Remove(arg.Price);

                        }
                        else
                        {
                            // An existing level with non-zero volume is compared with its stored
                            // volume; no deeper-level check is made on this path. Example: stored
                            // 30 and new 10 gives Delta -20, and from Close -30 that yields
                            // Min(-30 + 20, 0) = -10. A Delta of 0 only replaces the stored entry.
                            Delta = arg.Volume - _bids[arg.Price].Volume;
                            if (Delta > 0)
                            {
                                if ((Delta <= _FilterMax || _FilterMax < 1) && Delta >= _FilterMin)
                                {
                                    Close = _Indicator2[CurrentBar - 1].Close - Delta;

                                    _Indicator2[CurrentBar - 1].Close = Close;
                                    if (_Indicator2[CurrentBar - 1].Low > Close) _Indicator2[CurrentBar - 1].Low = Close;
                                }
                            }

                            if (Delta < 0)
                            {
                                if ((-Delta <= _FilterMax || _FilterMax < 1) && -Delta >= _FilterMin)
                                {
                                    Close = Math.Min(_Indicator2[CurrentBar - 1].Close - Delta, 0);

                                    _Indicator2[CurrentBar - 1].Close = Close;
                                }
                            }
                            // Stores the new entry so the next update for this price is measured
                            // from it. This happens whether or not the change passed the filter.
                            _bids[arg.Price] = arg;
                        }
                    }

                }

                // Ask side mirrors the bid side with opposite signs. A deeper ask is a higher
                // price, gains add to Close and raise High, and losses subtract with Max flooring
                // the series at zero.
                if (arg.DataType == MarketDataType.Ask)
                {
                    if (!_asks.ContainsKey(arg.Price))
                    {
                        if (arg.Volume > 0)
                        {
                            deeperLevelExists = false;
                            // The strict comparison means the level itself never counts as deeper,
                            // here and in the removal loop below.
                            foreach (var order in _asks)
                                if (_asks[order.Key].Price > arg.Price)
                                {
                                    deeperLevelExists = true;
                                    break;
                                }
                            if (deeperLevelExists)
                            {
                                Delta = arg.Volume;
                                if ((Delta <= _FilterMax || _FilterMax < 1) && Delta >= _FilterMin)
                                {
                                    Close = _Indicator1[CurrentBar - 1].Close + Delta;
                                    _Indicator1[CurrentBar - 1].Close = Close;

                                    if (_Indicator1[CurrentBar - 1].High < Close) _Indicator1[CurrentBar - 1].High = Close;
                                }
                            }
                            _asks.Add(arg.Price, arg);
                        }
                    }
                    else
                    {
                        if (arg.Volume == 0)
                        {
                            deeperLevelExists = false;
                            foreach (var order in _asks)
                                if (_asks[order.Key].Price > arg.Price)
                                {
                                    deeperLevelExists = true;
                                    break;
                                }
                            if (deeperLevelExists)
                            {
                                Delta = -_asks[arg.Price].Volume;

                                if ((-Delta <= _FilterMax || _FilterMax < 1) && -Delta >= _FilterMin)
                                {
                                    // Example: Close 40 and a removed ask level that held 15 lots
                                    // gives Max(40 - 15, 0) = 25.
                                    Close = Math.Max(_Indicator1[CurrentBar - 1].Close + Delta, 0);
                                    _Indicator1[CurrentBar - 1].Close = Close;
                                }
                            }
                            _asks.Remove(arg.Price);

                        }
                        else
                        {
                            // Example: stored 20 and new 35 gives Delta 15. From Close 25 that
                            // yields 40, and High is raised if 40 exceeds it.
                            Delta = arg.Volume - _asks[arg.Price].Volume;
                            if (Delta > 0)
                            {
                                if ((Delta <= _FilterMax || _FilterMax < 1) && Delta >= _FilterMin)
                                {
                                    Close = _Indicator1[CurrentBar - 1].Close + Delta;

                                    _Indicator1[CurrentBar - 1].Close = Close;
                                    if (_Indicator1[CurrentBar - 1].High < Close) _Indicator1[CurrentBar - 1].High = Close;
                                }
                            }

                            if (Delta < 0)
                            {
                                if ((-Delta <= _FilterMax || _FilterMax < 1) && -Delta >= _FilterMin)
                                {
                                    // Example: stored 35 and new 5 gives Delta -30. From Close 25
                                    // that yields Max(-5, 0) = 0.
                                    Close = Math.Max(_Indicator1[CurrentBar - 1].Close + Delta, 0);

                                    _Indicator1[CurrentBar - 1].Close = Close;
                                }
                            }
                            _asks[arg.Price] = arg;
                        }
                    }
                }

            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Left empty, because candles are filled only from depth updates, not by per-bar
        /// recalculation.
        /// </summary>
        protected override void OnCalculate(int bar, decimal value)
        {
            return;
        }

        #endregion
    }
}
