/*
 * Builds two per-bar candle series in a separate panel from trades, splitting traded volume by the
 * trade's direction and by whether its price moved up or down from the previous tick.
 * CumulativeTrade walks the ticks of each trade and compares each tick's price with the last tick
 * seen, kept across calls in argOld. Volume that passes the size filter goes into one of four
 * running totals, which reset on each new bar. The Selection mode decides what is drawn: a plus
 * total and a minus total on separate series, or their sum split by sign across the two series.
 * SetupColors picks candle colors to match the mode.
 */
namespace GarvoTec
{
    using System;
    using System.ComponentModel;
    using System.Windows.Media;

    using ATAS.Indicators;

    using Color = System.Windows.Media.Color;

    /// <summary>
    /// Plotting modes read by CumulativeTrade and SetupColors. The plain modes draw a plus total on
    /// the first series and a minus total on the second. The Delta modes draw the sum of the same
    /// pair, positive values on the first series and negative values on the second.
    /// </summary>
    public enum TSelection2
    {
        BidPlusAskMinus,

        BidMinusAskPlus,

        DeltaBidPlusAskMinus,

        DeltaBidMinusAskPlus,
    }

    [DisplayName("Market Risk Separate")]
    [Category("Market Voice")]
    [Description("Market Risk Separate")]
    public class Market_Risk_Separate : Indicator
    {
        #region Fields

        /// <summary>
        /// Plus series: receives the positive total in plain modes, or the delta when it is above
        /// zero.
        /// </summary>
        private readonly CandleDataSeries _Indicator1 = new CandleDataSeries("Indicator PLUS");
        /// <summary>
        /// Minus series: receives the negative total in plain modes, or the delta when it is below
        /// zero.
        /// </summary>
        private readonly CandleDataSeries _Indicator2 = new CandleDataSeries("Indicator MINUS");
        private Color _AskColor;
        private Color _BidColor;
        private Color _DeltaPlusColor;
        private Color _DeltaMinusColor;
        private TSelection2 _Selection;
        private int _FilterMax;
        private int _FilterMin;
        /// <summary>
        /// Running totals for the current bar. Buy trades feed the Ask totals and Sell trades feed
        /// the Bid totals. Minus totals are built by subtraction, so adding a Plus and a Minus
        /// total gives a net figure.
        /// </summary>
        private decimal _TotalAskPlus, _TotalBidPlus, _TotalAskMinus, _TotalBidMinus;
        /// <summary>
        /// True until the first tick arrives. That tick has nothing to compare with, so it only
        /// seeds argOld.
        /// </summary>
        private bool first = true;
        /// <summary>
        /// Direction of the last price change between ticks; ticks at an unchanged price are
        /// counted on this side. It starts false, so equal-price ticks before any move count as
        /// minus.
        /// </summary>
        private bool LastPlus = false;
        /// <summary>
        /// Previous tick, kept across calls and bars, so the first tick of a call is compared with
        /// the last tick of the one before.
        /// </summary>
        MarketDataArg argOld;
        #endregion

        #region Constructors

        /// <summary>
        /// The four totals start at zero and are cleared again on every new bar.
        /// </summary>
        public Market_Risk_Separate()
            : base(false)
        {
            ((ValueDataSeries)DataSeries[0]).VisualType = VisualMode.Hide;
            this.DataSeries.Add(_Indicator1);
            this.DataSeries.Add(_Indicator2);

            AskColor = System.Windows.Media.Color.FromRgb(0, 80, 0);
            BidColor = System.Windows.Media.Color.FromRgb(255, 0, 0);

            DeltaPlusColor = System.Windows.Media.Color.FromRgb(255, 255, 0);
            DeltaMinusColor = System.Windows.Media.Color.FromRgb(0, 0, 255);
            SetupColors();
            TotalBars = 0;
            Panel = IndicatorDataProvider.NewPanel;

            FilterMax = 0;
            FilterMin = 0;

            _TotalAskPlus = 0;
            _TotalAskMinus = 0;
            _TotalBidMinus = 0;
            _TotalBidPlus = 0;
        }

        #endregion

        #region Properties

        [DisplayName("Asks")]
        [Category("Цвет")]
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
                SetupColors();
            }
        }

        [Category("Цвет")]
        [DisplayName("Delta Positive")]
        public Color DeltaPlusColor
        {
            get
            {
                return _DeltaPlusColor;
            }

            set
            {
                _DeltaPlusColor = value;
                SetupColors();
            }
        }

        [DisplayName("Delta Negative")]
        [Category("Цвет")]
        public Color DeltaMinusColor
        {
            get
            {
                return _DeltaMinusColor;
            }

            set
            {
                _DeltaMinusColor = value;
                SetupColors();
            }
        }


        /// <summary>
        /// Changing the mode recolors both series through SetupColors, then calls
        /// RecalculateValues.
        /// </summary>
        [Category("Визуализация")]
        [DisplayName("Indicator Mode")]
        public TSelection2 Selection
        {
            get
            {
                return _Selection;
            }

            set
            {
                _Selection = value;
                SetupColors();
                RecalculateValues();
            }
        }

        /// <summary>
        /// Filters on each tick's own volume; FilterMax below 1 (default 0) disables the upper
        /// bound. Example: FilterMax 100 and FilterMin 5 counts a 40-lot tick but skips 3 and 150.
        /// </summary>
        [Category("Фильтры")]
        [DisplayName("Максимальный объем")]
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
        [DisplayName("Минимальный объем")]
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
        /// Each branch colors both series alike. In plain modes, up candles take the color of the
        /// side on the plus series and down candles the side on the minus series. Both Delta modes
        /// use the delta colors.
        /// </summary>
        private void SetupColors()
        {
            if (_Selection == TSelection2.BidMinusAskPlus)
            {
                _Indicator1.UpCandleColor = _AskColor;
                _Indicator1.DownCandleColor = _BidColor;
                _Indicator2.UpCandleColor = _AskColor;
                _Indicator2.DownCandleColor = _BidColor;
            }

            if (_Selection == TSelection2.BidPlusAskMinus)
            {
                _Indicator1.UpCandleColor = _BidColor;
                _Indicator1.DownCandleColor = _AskColor;
                _Indicator2.UpCandleColor = _BidColor;
                _Indicator2.DownCandleColor = _AskColor;
            }

            if (_Selection == TSelection2.DeltaBidMinusAskPlus || _Selection == TSelection2.DeltaBidPlusAskMinus)
            {
                _Indicator1.UpCandleColor = _DeltaPlusColor;
                _Indicator1.DownCandleColor = _DeltaMinusColor;
                _Indicator2.UpCandleColor = _DeltaPlusColor;
                _Indicator2.DownCandleColor = _DeltaMinusColor;
            }
        }

        /// <summary>
        /// Highest CurrentBar already prepared; starting at 0 makes the first trade reset the
        /// current bar.
        /// </summary>
        int TotalBars;

        protected override void OnCalculate(int bar, decimal value)
        {
            return;
        }

        /// <summary>
        /// New bar: zeroes the totals and the candle at CurrentBar - 1 that every write below
        /// targets. LastPlus, first and argOld are kept, so direction tracking carries across bars.
        /// </summary>
        protected override void CumulativeTrade(CumulativeTrade arg)
        {
            if (CurrentBar > TotalBars)
            {
                _TotalAskPlus = 0;
                _TotalAskMinus = 0;
                _TotalBidPlus = 0;
                _TotalBidMinus = 0;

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
                // The trade's Direction, not a per-tick value, decides whether Ask or Bid totals
                // change for every tick in it.
                for (int i = 0; i < arg.Ticks.Count; i++)
                {
                    MarketDataArg argNew = arg.Ticks[i];
                    if (!first)
                    {

                        // A tick that fails the filter adds nothing. The candles below are still
                        // rewritten from the totals, and the tick still becomes the reference and
                        // can flip LastPlus.
                        if ((argNew.Volume <= _FilterMax || _FilterMax < 1) && argNew.Volume >= _FilterMin)
                        {
                            if (arg.Direction == TradeDirection.Buy)
                            {
                                // Example: previous tick 100.25 and a Buy tick at 100.50 of 4 lots
                                // adds 4 to AskPlus. A following Buy tick at 100.50 of 2 lots also
                                // goes to AskPlus, because LastPlus is then true.
                                if (argNew.Price > argOld.Price) _TotalAskPlus += argNew.Volume;
                                if (argNew.Price < argOld.Price) _TotalAskMinus -= argNew.Volume;
                                if (argNew.Price == argOld.Price)
                                {
                                    if (LastPlus) _TotalAskPlus += argNew.Volume;
                                    if (!LastPlus) _TotalAskMinus -= argNew.Volume;
                                }
                            }

                            if (arg.Direction == TradeDirection.Sell)
                            {
                                if (argNew.Price > argOld.Price) _TotalBidPlus += argNew.Volume;
                                if (argNew.Price < argOld.Price) _TotalBidMinus -= argNew.Volume;
                                if (argNew.Price == argOld.Price)
                                {
                                    if (LastPlus) _TotalBidPlus += argNew.Volume;
                                    if (!LastPlus) _TotalBidMinus -= argNew.Volume;
                                }
                            }
                        }

                        // Close follows the chosen total, and High/Low widen to meet it. For
                        // positive volumes, plus totals only grow and minus totals only shrink
                        // within a bar.
                        if (_Selection == TSelection2.BidMinusAskPlus)
                        {
                            _Indicator1[CurrentBar - 1].Close = _TotalAskPlus;
                            if (_Indicator1[CurrentBar - 1].High < _TotalAskPlus) _Indicator1[CurrentBar - 1].High = _TotalAskPlus;
                            if (_Indicator1[CurrentBar - 1].Low > _TotalAskPlus) _Indicator1[CurrentBar - 1].Low = _TotalAskPlus;

                            _Indicator2[CurrentBar - 1].Close = _TotalBidMinus;
                            if (_Indicator2[CurrentBar - 1].High < _TotalBidMinus) _Indicator2[CurrentBar - 1].High = _TotalBidMinus;
                            if (_Indicator2[CurrentBar - 1].Low > _TotalBidMinus) _Indicator2[CurrentBar - 1].Low = _TotalBidMinus;
                        }

                        if (_Selection == TSelection2.BidPlusAskMinus)
                        {
                            _Indicator2[CurrentBar - 1].Close = _TotalAskMinus;
                            if (_Indicator2[CurrentBar - 1].High < _TotalAskMinus) _Indicator2[CurrentBar - 1].High = _TotalAskMinus;
                            if (_Indicator2[CurrentBar - 1].Low > _TotalAskMinus) _Indicator2[CurrentBar - 1].Low = _TotalAskMinus;

                            _Indicator1[CurrentBar - 1].Close = _TotalBidPlus;
                            if (_Indicator1[CurrentBar - 1].High < _TotalBidPlus) _Indicator1[CurrentBar - 1].High = _TotalBidPlus;
                            if (_Indicator1[CurrentBar - 1].Low > _TotalBidPlus) _Indicator1[CurrentBar - 1].Low = _TotalBidPlus;
                        }

                        decimal Delta = 0;

                        if (_Selection == TSelection2.DeltaBidMinusAskPlus)
                        {
                            // Example: AskPlus 50 and BidMinus -80 give Delta -30. The second
                            // series then closes at -30 with High 0 and Low at most -30, and the
                            // first closes at 0.
                            Delta = _TotalAskPlus + _TotalBidMinus;
                        }

                        if (_Selection == TSelection2.DeltaBidPlusAskMinus)
                        {
                            Delta = _TotalAskMinus + _TotalBidPlus;
                        }

                        if (_Selection == TSelection2.DeltaBidMinusAskPlus || _Selection == TSelection2.DeltaBidPlusAskMinus)
                        {
                            // A positive delta pins the first series' Low to 0 and clears the
                            // second series' Close; the negative case does the reverse.
                            if (Delta > 0)
                            {
                                _Indicator1[CurrentBar - 1].Close = Delta;
                                if (_Indicator1[CurrentBar - 1].High < Delta) _Indicator1[CurrentBar - 1].High = Delta;
                                _Indicator1[CurrentBar - 1].Low = 0;
                                _Indicator2[CurrentBar - 1].Close = 0;
                            }
                            if (Delta < 0)
                            {
                                _Indicator2[CurrentBar - 1].Close = Delta;
                                _Indicator2[CurrentBar - 1].High = 0;
                                if (_Indicator2[CurrentBar - 1].Low > Delta) _Indicator2[CurrentBar - 1].Low = Delta;
                                _Indicator1[CurrentBar - 1].Close = 0;
                            }
                            if (Delta == 0)
                            {
                                _Indicator1[CurrentBar - 1].Close = 0;
                                _Indicator2[CurrentBar - 1].Close = 0;
                            }
                        }


                        // LastPlus changes only after the tick is plotted and only when the price
                        // moved, so a run of equal prices keeps the side of the last real move.
                        if (argNew.Price != argOld.Price)
                        {
                            LastPlus = argNew.Price > argOld.Price;
                        }

                    }
                    // Runs for every tick, including the first and those that failed the filter,
                    // so each tick becomes the reference for the next.
                    first = false;
                    argOld = argNew;
                }
            }
            catch (Exception)
            { }
        }
        #endregion
    }
}
