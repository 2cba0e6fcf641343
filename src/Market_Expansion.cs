/*
 * Builds a per-bar score for each side of the market from live trades and order-book updates, and
 * draws it as two candle series in a separate panel, with asks above zero and bids below. Trade
 * events and depth events both start with ResetOnNewBar, which clears the per-bar counters when a
 * new bar appears and seeds the resting-volume totals from the stored books. Until init finds the
 * session's first bar, events only retry init and are not counted. After that, trades supply trade
 * counts and traded volume, depth updates maintain the price-keyed books and their resting totals,
 * and CalculateIndicator combines all of these into the two scores.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Media;

using System.IO;
using System.IO.MemoryMappedFiles;
using ATAS.Indicators;
using Color = System.Windows.Media.Color;
using Math = System.Math;

namespace GarvoTec
{
	[DisplayName("Market Expansion")]
	[Category("Market Voice")]
	[Description("Market Expansion")]
    public class Market_Expansion : ATAS.Indicators.Indicator
    {
		
        private  Color _AskColor;
        private  Color _BidColor;
	    /// <summary>
	    /// Hours from GMT; sets the hour at which init treats a session as starting. 0 means a
	    /// change of calendar day, a positive n means the first bar at or after hour n, and a
	    /// negative n means hour 24 + n.
	    /// </summary>
	    private int _TimeZone;
        /// <summary>
        /// The CurrentBar value seen at the last reset; a larger CurrentBar marks a new bar.
        /// </summary>
        private int _TotalBars;
        /// <summary>
        /// Per-side score parts: R is trades per unit of volume, P the share of resting book
        /// volume, Q the share of traded volume, W the share of trade count and K the resulting
        /// score. D is shared by both sides and relates the bar's body to its distance from the
        /// session open.
        /// </summary>
        private decimal _Kask, _Rask, _Pask, _D, _Qask, _Wask, _Kbid, _Rbid, _Pbid, _Qbid, _Wbid;
		
 	    /// <summary>
 	    /// Per-bar trade counts and traded volume for each side, filled by CumulativeTrade from the
 	    /// trade direction.
 	    /// </summary>
 	    private decimal _TradeAsk, _TradeBid, _VolumeAsk, _VolumeBid;
        /// <summary>
        /// Resting volume counted for each side; seeded from the whole stored book at each new bar
        /// and then moved by every depth change.
        /// </summary>
        private decimal _LimitAsk, _LimitBid;
        /// <summary>
        /// Volume of each level added in this bar without being counted, which its removal gives back.
        /// </summary>
        private Dictionary<decimal, decimal> _UncountedAsks = new Dictionary<decimal, decimal>(), _UncountedBids = new Dictionary<decimal, decimal>();
        /// <summary>
        /// Open of the session's first bar, found by init; D is not computed until _DayOpenFound is
        /// true.
        /// </summary>
        decimal _DayOpen; 
		bool _DayOpenFound;
        /// <summary>
        /// While set, trade and depth events only call init. CalculateIndicator sets it again once
        /// the newest bar's date passes _LastDay.
        /// </summary>
        bool _first;
		/// <summary>
		/// Time of the newest bar when init last matched; its date marks the session that the
		/// scores belong to.
		/// </summary>
		private DateTime _LastDay;
		bool _debug;

	     [Category("Цвет"), DisplayName("Asks")]
        public Color AskColor
        {
            get => _AskColor;
            set
            {
                _AskColor = value;
                SetupColors();
            }
        }

        [Category("Цвет"), DisplayName("Bids")]
        public Color BidColor
        {
            get => _BidColor;
            set
            {
                _BidColor = value;
                SetupColors();
            }
        }
		
		[Category("Настройки"), DisplayName("Часовой пояс графика относительно GMT")]
        public int TimeZone
        {
            get => _TimeZone;
            set
            {
                _TimeZone = value;
            }
        }
        /// <summary>
        /// Field initializers create both series before the constructor body runs, so the color
        /// setters can call this from the constructor.
        /// </summary>
        private void SetupColors()
        {
            _Indicator1.UpCandleColor = _AskColor;
            _Indicator1.DownCandleColor = _BidColor;
            _Indicator2.UpCandleColor = _AskColor;
            _Indicator2.DownCandleColor = _BidColor;
           
        }		
		/// <summary>
		/// Ask scores are drawn as positive closes; _Indicator2 holds bid scores as negative
		/// closes.
		/// </summary>
		private readonly CandleDataSeries _Indicator1 = new CandleDataSeries("Indicator Asks");
        private readonly CandleDataSeries _Indicator2 = new CandleDataSeries("Indicator Bids");
        
       /// <summary>
       /// Current book per side, keyed by price and holding the last update for each level; a level
       /// leaves when an update brings its volume to 0.
       /// </summary>
       private Dictionary<decimal, MarketDataArg> _bids = new Dictionary<decimal, MarketDataArg>();
        private Dictionary<decimal, MarketDataArg> _asks = new Dictionary<decimal, MarketDataArg>();
        public Market_Expansion() : base(false)
        {
			((ValueDataSeries) DataSeries[0]).VisualType = VisualMode.Hide;
            DataSeries.Add(_Indicator1);
            DataSeries.Add(_Indicator2);
            Panel = IndicatorDataProvider.NewPanel;
			AskColor = Color.FromRgb(0, 80, 0);
			BidColor = Color.FromRgb(255, 0, 0);
			SetupColors();
			_TotalBars = 0;

			_TimeZone = 0;

            _DayOpenFound = false;
			_first = true;
			_LastDay = DateTime.MinValue;
			_debug = true;
		}
		
		/// <summary>
		/// Walks back from the newest bar to the first bar of the current session under the
		/// _TimeZone rule. On a match it stores that bar's open, records the newest bar's time and
		/// clears _first. Without a match the state is left as it is, so the next event calls it
		/// again. The loop stays above bar 0 because each check reads the previous bar.
		/// </summary>
		void init()
		{
			DateTime lastBarTime = GetCandle(CurrentBar-1).Time;
			for(int bar = CurrentBar-1; bar > 0; --bar)
			{
				var candle = GetCandle(bar);
				var previousCandle = GetCandle(bar-1);
				// Once a bar lies 25 hours or more before the newest bar, the search ends without
				// a match.
				if ((lastBarTime - candle.Time).TotalHours < 25)
				{
					if (_TimeZone == 0){
						// Hour >= 0 always holds, so with a zero offset any bar whose previous bar
						// fell on another day of the year matches.
						if (candle.Time.Hour >= 0 && previousCandle.Time.DayOfYear != candle.Time.DayOfYear)
	                	    {
								_DayOpen = candle.Open;
								_DayOpenFound = true;
								_LastDay = lastBarTime;
		            			_first = false;
								return;
						    }
					}
					
					if (_TimeZone > 0){
						// For example, with _TimeZone 8 a bar at 08:00 that follows one at 07:55
						// matches.
						if (candle.Time.Hour >= _TimeZone && previousCandle.Time.Hour < _TimeZone)
	                	    {
								_DayOpen = candle.Open;
								_DayOpenFound = true;
								_LastDay = lastBarTime;

		            			_first = false;
							    return;
						    }
					}
					
					if (_TimeZone < 0){
						// For example, _TimeZone -3 makes 21:00 the session start.
						if (candle.Time.Hour >= (24 + _TimeZone) && previousCandle.Time.Hour < (24 + _TimeZone))
	                	    {
								_DayOpen = candle.Open;
								_DayOpenFound = true;
								_LastDay = lastBarTime;
		            			_first = false;
							    return;
						    }
					}
				}
				else
					 return;				
			}
		}
		
		
		/// <summary>
		/// Per-bar recalculation does nothing; the series get values only from the trade and depth
		/// handlers.
		/// </summary>
		protected override void OnCalculate(int bar, decimal value)
		{
		}
		

		/// <summary>
		/// Both handlers call this first, so the first event of a new bar starts from cleared
		/// counters whichever event type arrives first.
		/// </summary>
		private void ResetOnNewBar()
		{
            if (CurrentBar > _TotalBars)
            {
                _Kask = 0;
                _Kbid = 0;
                _Rask = 0;
                _Rbid = 0;
                _Pask = 0;
                _Pbid = 0;
                _D = 0;
                _Qask = 0;
                _Qbid = 0;
                _Wask = 0;
                _Wbid = 0;
                _TradeAsk = 0;
                _TradeBid = 0;
                _VolumeAsk = 0;
                _VolumeBid = 0;
                _LimitAsk = 0;
				_LimitBid = 0;

                _UncountedAsks.Clear();
                _UncountedBids.Clear();
                // Resting volume already in the book enters the new bar's P, so P is not built
                // only from changes made during the bar.
                foreach (var ask in _asks)
                {
                    _LimitAsk += _asks[ask.Key].Volume;
                }
                foreach (var bid in _bids)
                {
                    _LimitBid += _bids[bid.Key].Volume;
                }

                // Open, High and Low start at 0, so the ask candle grows up from zero to its top
                // score and the bid candle grows down from zero.
                _Indicator1[CurrentBar - 1].Open = 0;
                _Indicator1[CurrentBar - 1].Close = 0;
                _Indicator1[CurrentBar - 1].High = 0;
                _Indicator1[CurrentBar - 1].Low = 0;
                _Indicator2[CurrentBar - 1].Open = 0;
                _Indicator2[CurrentBar - 1].Close = 0;
                _Indicator2[CurrentBar - 1].High = 0;
                _Indicator2[CurrentBar - 1].Low = 0;
				// Runs at every new bar, which finds the session open again and refreshes
				// _LastDay.
				init();
				
				_TotalBars = CurrentBar;
            }
		}
		
        protected override void CumulativeTrade(ATAS.Indicators.CumulativeTrade arg)
        {
			ResetOnNewBar();
			
			if (_first)
				init();
			else
			{
				
			if (arg.Direction == TradeDirection.Buy)
            {
                _VolumeAsk = _VolumeAsk + arg.Volume;
                _TradeAsk++;
            }
            if (arg.Direction == TradeDirection.Sell)
            {
                _VolumeBid = _VolumeBid + arg.Volume;
                _TradeBid++;
            }

            // For example, 4 buys totaling 10 lots give R = 0.4, so many small trades score higher
            // than a few large ones. The guard leaves R unchanged while a side has no volume.
            if (_VolumeAsk > 0) {_Rask = _TradeAsk / _VolumeAsk;}
            if (_VolumeBid > 0) {_Rbid = _TradeBid / _VolumeBid;}

			CalculateIndicator();
		}
		}


	
    protected override void  DepthChanged(ATAS.Indicators.MarketDataArg arg)
        {
			ResetOnNewBar();
			if (_first)
				init();
			else
			{
				try
				{
					decimal difference = 0;
					bool deeperLevelExists = false;
					if (arg.DataType == MarketDataType.Bid)
					{
						if (!_bids.ContainsKey(arg.Price))
						{
							// A zero-volume update for a level that is not stored is ignored.
							if (arg.Volume > 0)
							{
								// analyze prices
								deeperLevelExists = false;
								foreach (var b in _bids)
						{
							// A new bid counts only if some stored bid lies below it. With bids at
							// 100 and 99, a new 20-lot level at 99.5 adds 20, while a new level at
							// 98 adds nothing and is recorded as uncounted.
							if (_bids[b.Key].Price < arg.Price)
							{
								deeperLevelExists = true;
								break;
							}
						}
								if (deeperLevelExists)
								{
									difference = arg.Volume;
									_LimitBid = _LimitBid + difference;
								}
								else _UncountedBids[arg.Price] = arg.Volume;

								_bids.Add(arg.Price, arg);
							}
						}
						else
						{
							if (arg.Volume == 0)
							{
								// analyze prices
								deeperLevelExists = false;
								foreach (var b in _bids)
						{							
							if (_bids[b.Key].Price < arg.Price)
							{
								deeperLevelExists = true;
								break;
							}
						}
								if (deeperLevelExists)
								{
									// When a level is removed, its last stored volume is
									// subtracted, but only under the same lower-level check used
									// when levels are added, and less what was never counted.
									difference = _UncountedBids.GetValueOrDefault(arg.Price) - _bids[arg.Price].Volume;
									_LimitBid = _LimitBid + difference;
								}

								_bids.Remove(arg.Price);
								_UncountedBids.Remove(arg.Price);
							}
							else
							{
								// A volume change at a stored level adds the difference: 30 to 45
								// adds 15, and 30 to 10 subtracts 20.
								difference = arg.Volume - _bids[arg.Price].Volume;
								_LimitBid = _LimitBid + difference;
								_bids[arg.Price] = arg;
							}
						}
					}
					if (arg.DataType == MarketDataType.Ask)
					{

						if (!_asks.ContainsKey(arg.Price))
						{
							if (arg.Volume > 0)
							{
								// analyze prices
								deeperLevelExists = false;
								foreach (var a in _asks)
						{
							// Asks mirror the bid rules in the other direction: a new ask counts
							// only if some stored ask lies above it.
							if (_asks[a.Key].Price > arg.Price)
							{
								deeperLevelExists = true;
								break;
							}
						}
								if (deeperLevelExists)
								{
									difference = arg.Volume;
									_LimitAsk = _LimitAsk + difference;
								}
								else _UncountedAsks[arg.Price] = arg.Volume;

								_asks.Add(arg.Price, arg);
							}
						}
						else
						{
							if (arg.Volume == 0)
							{
								deeperLevelExists = false;
								foreach (var a in _asks)
								{
									if (_asks[a.Key].Price > arg.Price)
									{
										deeperLevelExists = true;
										break;
									}
								}
								if (deeperLevelExists)
								{
									difference = _UncountedAsks.GetValueOrDefault(arg.Price) - _asks[arg.Price].Volume;
									_LimitAsk = _LimitAsk + difference;
								}
								_asks.Remove(arg.Price);
								_UncountedAsks.Remove(arg.Price);
							}
							else
							{
								difference = arg.Volume - _asks[arg.Price].Volume;
								_LimitAsk = _LimitAsk + difference;
								_asks[arg.Price] = arg;
							}
						}
					}
				}
				catch (Exception) {return;}
			// Not reached when the update threw, so that update leaves the scores as they were.
			CalculateIndicator();
			}
        }

		private void CalculateIndicator()
		{
			if (_first==false)
			{

            	IndicatorCandle CurrentCandle = GetCandle(CurrentBar - 1);
				
	            // Once the newest bar's date passes _LastDay, the next event runs init again
	            // before scores resume.
	            if (CurrentCandle.Time.Date > _LastDay.Date)
	            {
	            	_first = true;
	            }
				else
				{
					// Each ratio below, up to the trade-count shares, returns early when its
					// denominator is zero, so later components keep their previous values for this
					// update.
					if (_LimitAsk + _LimitBid == 0)	return;
	
		            // For example, resting totals of 600 asks and 400 bids give P of 0.6 and 0.4.
		            _Pask = _LimitAsk / (_LimitAsk + _LimitBid);
		            _Pbid = _LimitBid / (_LimitAsk + _LimitBid);
					
	            	if (_DayOpenFound == false) return;
	
	            	decimal distanceFromOpen = _DayOpen - CurrentCandle.Close;
		            if (distanceFromOpen == 0) return;
		            // For example, a bar open of 100, a close of 102 and a session open of 98 give
		            // a distance of -4 and D = |2 / -4| = 0.5.
		            _D = Math.Abs((CurrentCandle.Close - CurrentCandle.Open) / distanceFromOpen);
	
					if (_VolumeAsk + _VolumeBid == 0)	return;
		            // Q is each side's share of the bar's traded volume; W below is each side's
		            // share of its trade count.
		            _Qask = _VolumeAsk / (_VolumeAsk + _VolumeBid);
		            _Qbid = _VolumeBid / (_VolumeAsk + _VolumeBid);
	
					if (_TradeAsk + _TradeBid == 0)	return;
		            _Wask = _TradeAsk / (_TradeAsk + _TradeBid);
		            _Wbid = _TradeBid / (_TradeAsk + _TradeBid);
	
		            // Dividing by the squared trade-count share means that, for equal R, P, D and
		            // Q, a side with half the trades scores four times higher. A side with no trades
		            // in the bar keeps its score of 0, and the other side is still drawn.
		            if (_Wask != 0)
		            _Kask = _Rask * _Pask * _D * _Qask / (_Wask * _Wask);
	
		            if (_Wbid != 0)
		            _Kbid = _Rbid * _Pbid * _D * _Qbid / (_Wbid * _Wbid);
	
	            // With R 0.4, P 0.6, D 0.5, Q 0.5 and W 0.5, the ask score is 0.4 times 0.6 times
	            // 0.5 times 0.5 divided by 0.25, which is 0.24. Scores are floored at 0 before
	            // drawing.
	            if (_Kask < 0) _Kask = 0;
				
				_Indicator1[CurrentBar - 1].Close = _Kask;
	
	            if (_Indicator1[CurrentBar - 1].High < _Kask) _Indicator1[CurrentBar - 1].High = _Kask;
	
		            if (_Kbid < 0) _Kbid = 0;
				
				// The bid score is negated so it plots below zero, and Low follows its most
				// negative value in the bar.
				_Indicator2[CurrentBar - 1].Close = -_Kbid;
	
	            if (_Indicator2[CurrentBar - 1].Low > -_Kbid) _Indicator2[CurrentBar - 1].Low = -_Kbid;
	    		}
			}
		}
		
		// debug functions
		private void sendtofile(DateTime Time, string s)
		{
			// Appends the message, prefixed with the time of day in milliseconds, only while
			// _debug is set.
			if (_debug)
				using (StreamWriter writer = new StreamWriter(@"D:\LOG.txt", true))
			{
				writer.WriteLine("TIME " + Time.TimeOfDay.TotalMilliseconds.ToString() + "  " + s);
			}
		}
			
		/// <summary>
		/// Creates or opens the named memory-mapped region, sized to the string's length, writes
		/// the characters into it, and then disposes the view and the map.
		/// </summary>
		private void senddebug(string s)
		{
       	    var mmf = MemoryMappedFile.CreateOrOpen("ME", s.Length);
       	    var accessor = mmf.CreateViewAccessor();
			for (int i=0 ; i < s.Length ; i++)
            	accessor.Write(i, s[i]);
       	            
           	accessor.Dispose();
       	    mmf.Dispose();
		}
		
	}
}
