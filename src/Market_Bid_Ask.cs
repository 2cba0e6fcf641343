/*
 * Plots, in a separate panel, the ask volume and bid volume traded in each candle as two candle
 * series, with asks above zero and bids below it. OnCalculate scans every price level of the
 * candle and keeps only the volumes that pass the min/max filters. It then writes the two totals
 * into the series. Changing a filter recalculates all bars, and changing a colour refreshes both
 * series' colours.
 */
using System.ComponentModel;
using ATAS.Indicators;
using Color = System.Windows.Media.Color;


namespace GarvoTec
{
    [DisplayName("Market Bid-Ask")]
    [Description("Market Bid-Ask")]
    [Category("RensaVan")]
    public class Market_Bid_Ask : Indicator
    {
        #region Display
        private readonly CandleDataSeries _Indicator1 = new CandleDataSeries("Indicator Asks");
        private readonly CandleDataSeries _Indicator2 = new CandleDataSeries("Indicator Bids");

        /// <summary>
        /// Per-bar running totals, reset at the start of each OnCalculate.
        /// </summary>
        decimal _TotalAsk = 0;
        decimal _TotalBid = 0;
        bool first = true;
        #endregion
        #region Цвет
        private Color _AskColor;
        [Category("Цвет")]
        [DisplayName("Asks")]
        public System.Windows.Media.Color AskColor
        {
            get { return _AskColor; }
            set
            {
                _AskColor = value;
                SetupColors();
            }
        }

        private Color _BidColor;
        [DisplayName("Bids")]
        [Category("Цвет")]
        public System.Windows.Media.Color BidColor
        {
            get { return _BidColor; }
            set
            {
                _BidColor = value;
                SetupColors();
            }
        }
        #endregion

        /// <summary>
        /// Upper volume limit per price level. A value below 1 turns the limit off.
        /// </summary>
        private int _FilterMax = 0;
        [DisplayName("Максимальный объем")]
        [Category("Фильтры")]
        public int FilterMax
        {
            get { return _FilterMax; }
            set { _FilterMax = value; RecalculateValues(); }
        }
        /// <summary>
        /// Lower volume limit per price level. At 0 every level passes.
        /// </summary>
        private int _FilterMin = 0;
        [Category("Фильтры")]
        [DisplayName("Минимальный объем")]
        public int FilterMin
        {
            get { return _FilterMin; }
            set { _FilterMin = value; RecalculateValues(); }
        }                        
        public Market_Bid_Ask()
            : base(false)
        {
            ((ValueDataSeries)DataSeries[0]).VisualType = VisualMode.Hide;
            DataSeries.Add(_Indicator1);
            DataSeries.Add(_Indicator2);
            AskColor = Color.FromRgb(0, 80, 0);
            BidColor = Color.FromRgb(255, 0, 0);
            SetupColors();
            TotalBars = 0;
            Panel = IndicatorDataProvider.NewPanel;
            FilterMax = 0;
            FilterMin = 0;
            _TotalAsk = 0;
            _TotalBid = 0;
        }
        /// <summary>
        /// Both series use the same up and down colours.
        /// </summary>
        private void SetupColors()
        {
            _Indicator1.UpCandleColor = _AskColor;
            _Indicator1.DownCandleColor = _BidColor;
            _Indicator2.UpCandleColor = _AskColor;
            _Indicator2.DownCandleColor = _BidColor;

        }
        protected override void OnCalculate(int bar, decimal value)
        {
            _TotalAsk = 0;
            _TotalBid = 0;

            IndicatorCandle candle = GetCandle(bar);
            decimal price = candle.High;
            // Steps from High down to Low one TickSize at a time. Levels with no volume info add
            // nothing.
            while (price >= candle.Low)
            {

                var pvi = candle.GetPriceVolumeInfo(price);

                if (pvi == null)
                {

                    
                }
                else
                {
                    // Ask and bid are filtered separately at each level. Example with FilterMin 5
                    // and FilterMax 50: an ask of 3 is excluded, 40 is counted, 60 is excluded.
                    // With FilterMax 0 the 60 would count too.
                    if ((pvi.Ask <= FilterMax || FilterMax < 1) && pvi.Ask >= FilterMin)
                    {
                        _TotalAsk += pvi.Ask;                        
                    }
                    if ((pvi.Bid <= FilterMax || FilterMax < 1) && pvi.Bid >= FilterMin)
                    {
                        // Bids are subtracted, so their total is negative and plots below zero.
                        _TotalBid -= pvi.Bid;
                    }
                }
                price -= TickSize;

            }
            // The ask candle spans from 0 up to the ask total, and the bid candle spans from the
            // negative bid total up to 0.
            _Indicator1[bar].Close = _TotalAsk;
            _Indicator1[bar].High = _TotalAsk;
            _Indicator1[bar].Low = 0;
            _Indicator2[bar].Close = _TotalBid;
            _Indicator2[bar].High = 0;
            _Indicator2[bar].Low = _TotalBid;
        }
        int TotalBars = 0;
    }
}
