/*
 * Draws, for each bar, the running buy volume as a positive candle series and the running sell
 * volume as a negative one, in a separate panel, using values from the trade handler.
 * CumulativeTrade zeroes the totals when a new bar appears and filters each trade by volume. It
 * then adds the trade to the plain totals and, when the trade took at least the volume resting at
 * the previous best price, to the in-spread totals as well. Selection picks which pair is drawn,
 * and changing Selection or either filter calls RecalculateValues.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

using ATAS.Indicators;
using Color = System.Windows.Media.Color;

namespace GarvoTec
{
    /// <summary>
    /// Cumulative draws all filtered trade volume; CumulativeInSpread draws only trades at least as
    /// large as the previous best level on their side.
    /// </summary>
    public enum TSelectionC
    {
        Cumulative,
        CumulativeInSpread
    }

    
    [Description("Market Risk Cumulative")]
    [Category("Market Voice")]
    [DisplayName("Market Risk Cumulative")]
    public class Market_Risk_Cumulative : ATAS.Indicators.Indicator
    {
		private  Color _AskColor;
        private  Color _BidColor;
		private TSelectionC _Selection;
        /// <summary>
        /// A FilterMax below 1 removes the upper limit; FilterMin 0 admits trades of any size.
        /// </summary>
        private int _FilterMax;
		private int _FilterMin;
		[DisplayName("Asks"), Category("Цвет")]
        public Color AskColor
        {
            get => _AskColor;
            set
            {
                _AskColor = value;
                SetupColors();
            }
        }

        [DisplayName("Bids"), Category("Цвет")]
        public Color BidColor
        {
            get => _BidColor;
            set
            {
                _BidColor = value;
                SetupColors();
            }
        }	
		
        [Category("Визуализация"), DisplayName("Indicator Mode")]
        public TSelectionC Selection
        {
            get => _Selection;
            set
            {
                _Selection = value;
                SetupColors();
                RecalculateValues();
            }
        }
        
		[Category("Фильтры"), DisplayName("Максимальный объем")]
        public int FilterMax
        {
            get => _FilterMax;
            set
            {
                _FilterMax = value;
                RecalculateValues();
            }
        }
		[Category("Фильтры"), DisplayName("Минимальный объем")]
        public int FilterMin
        {
            get => _FilterMin;
            set
            {
                _FilterMin = value;
                RecalculateValues();
            }
        }
        private void SetupColors()
        {
            _Indicator1.UpCandleColor = _AskColor;
            _Indicator1.DownCandleColor = _BidColor;
            _Indicator2.UpCandleColor = _AskColor;
            _Indicator2.DownCandleColor = _BidColor;
        }
		
        private readonly CandleDataSeries _Indicator1 = new CandleDataSeries("Asks");
        private readonly CandleDataSeries _Indicator2 = new CandleDataSeries("Bids");
		/// <summary>
		/// Per-bar totals: buys are added and sells subtracted, so the bid totals stay at zero or
		/// below. The pair ending in S counts only trades that met or exceeded the previous
		/// best-level volume.
		/// </summary>
		private decimal _TotalAsk;
        private decimal _TotalBid;
        private decimal _TotalAskS;
        private decimal _TotalBidS;
        /// <summary>
        /// The CurrentBar value seen at the last reset; a larger CurrentBar marks a new bar.
        /// </summary>
        private int TotalBars;
        private Dictionary<decimal, MarketDataArg> _bids = new Dictionary<decimal, MarketDataArg>();
        private Dictionary<decimal, MarketDataArg> _asks = new Dictionary<decimal, MarketDataArg>();

		public Market_Risk_Cumulative() : base(false)
        {
			((ValueDataSeries) DataSeries[0]).VisualType = VisualMode.Hide;
			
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
            _TotalAskS = 0;
            _TotalBidS = 0;

		}
		
		/// <summary>
		/// Per-bar recalculation does nothing; values come only from CumulativeTrade.
		/// </summary>
		protected override void OnCalculate(int bar, decimal value)
		{
		}
		
        protected override void CumulativeTrade(ATAS.Indicators.CumulativeTrade arg) 
        {
            // The first trade of a new bar zeroes the totals and the bar's candles, so Open stays
            // 0 and High and Low grow out from it.
            if (CurrentBar > TotalBars)
            {
                _TotalAsk = 0;
                _TotalBid = 0;
                _TotalAskS = 0;
                _TotalBidS = 0;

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
			// For example, with FilterMin 5 and FilterMax 0, a 3-lot trade is skipped and a 50-lot
			// trade counts; a FilterMax of 20 would skip the 50-lot trade too.
			if ((arg.Volume <= _FilterMax || _FilterMax < 1) && arg.Volume >= _FilterMin)
			{
        	if (arg.Direction == TradeDirection.Buy)
        	{
                _TotalAsk = _TotalAsk + arg.Volume;
                // For example, a 12-lot buy counts toward _TotalAskS when the previous ask held 10
                // lots; with 15 lots resting, it counts only toward _TotalAsk.
                if (arg.PreviousAsk.Volume <= arg.Volume) 
                {
                	_TotalAskS = _TotalAskS + arg.Volume;
                }
			}

			if (arg.Direction == TradeDirection.Sell)
        	{
                _TotalBid = _TotalBid - arg.Volume;
                if (arg.PreviousBid.Volume <= arg.Volume) 
                {
                	_TotalBidS = _TotalBidS - arg.Volume;
                }
			}
			
			// Only the selected pair is written: Close takes the total while High and Low track
			// its extremes within the bar.
			if (_Selection == TSelectionC.Cumulative)
			{
		        _Indicator1[CurrentBar - 1].Close = _TotalAsk;
		
		        if (_Indicator1[CurrentBar - 1].High < _TotalAsk) _Indicator1[CurrentBar - 1].High = _TotalAsk;
		
		        if (_Indicator1[CurrentBar - 1].Low > _TotalAsk) _Indicator1[CurrentBar - 1].Low = _TotalAsk;
				
				
		        _Indicator2[CurrentBar - 1].Close = _TotalBid;
		
		        if (_Indicator2[CurrentBar - 1].High < _TotalBid) _Indicator2[CurrentBar - 1].High = _TotalBid;
		
		        if (_Indicator2[CurrentBar - 1].Low > _TotalBid) _Indicator2[CurrentBar - 1].Low = _TotalBid;
				
			}
			
			if (_Selection == TSelectionC.CumulativeInSpread)
			{
		        _Indicator1[CurrentBar - 1].Close = _TotalAskS;
		
		        if (_Indicator1[CurrentBar - 1].High < _TotalAskS) _Indicator1[CurrentBar - 1].High = _TotalAskS;
		
		        if (_Indicator1[CurrentBar - 1].Low > _TotalAskS) _Indicator1[CurrentBar - 1].Low = _TotalAskS;
				

		        _Indicator2[CurrentBar - 1].Close = _TotalBidS;
		
		        if (_Indicator2[CurrentBar - 1].High < _TotalBidS) _Indicator2[CurrentBar - 1].High = _TotalBidS;
		
		        if (_Indicator2[CurrentBar - 1].Low > _TotalBidS) _Indicator2[CurrentBar - 1].Low = _TotalBidS;
			}
			}
			}
			catch (Exception) {}

     	
                    }
        

        }
    }
