/*
 * Draws eleven dashed horizontal levels over the price candles, spread across a band centred on
 * one day's opening price. The band is Range ticks wide, with MAX and MIN half a band from the
 * open and the other levels at fixed fractions down from MAX. While _first is set, each depth
 * update runs init, which searches the last 25 hours for the session-opening bar and fills levels
 * for the last bar's date. After that, trade updates draw each new bar once and re-arm init when
 * the date rolls over.
 */
namespace GarvoTec
{
    using ATAS.Indicators;
    using System;
	using System.ComponentModel;
	using System.IO.MemoryMappedFiles;
    using System.Windows.Media;

	[DisplayName("Market Balanced Fixed"), Category("Northwind Tools"), Description("Market Balanced Fixed")]
	public class Market_Balanced_Fixed : Indicator
    {
		#region Fields
		/// <summary>
		/// Band width in ticks; Calculate multiplies it by TickSize to get a price distance.
		/// </summary>
		public int _Range;

		/// <summary>
		/// One value per bar per level; init treats a zero MAX entry as the end of the previously
		/// drawn run.
		/// </summary>
		private readonly ValueDataSeries _LevelMax = new ValueDataSeries("MAX");
		private readonly ValueDataSeries _LevelA = new ValueDataSeries("Уровень A");
		private readonly ValueDataSeries _LevelB1 = new ValueDataSeries("Уровень B1");
		private readonly ValueDataSeries _LevelB = new ValueDataSeries("Уровень B");
		private readonly ValueDataSeries _LevelB2 = new ValueDataSeries("Уровень B2");
		private readonly ValueDataSeries _LevelDayOpen = new ValueDataSeries("Цена открытия");
		private readonly ValueDataSeries _LevelC2 = new ValueDataSeries("Уровень C2");
		private readonly ValueDataSeries _LevelC = new ValueDataSeries("Уровень C");
		private readonly ValueDataSeries _LevelC1 = new ValueDataSeries("Уровень C1");
		private readonly ValueDataSeries _LevelD = new ValueDataSeries("Уровень D");
		private readonly ValueDataSeries _LevelMin = new ValueDataSeries("MIN");

		/// <summary>
		/// Open of the bar that init picked as the session start, and the centre of the band.
		/// </summary>
		private decimal _DayOpen;

		/// <summary>
		/// Gates Calculate, which writes nothing while this is false.
		/// </summary>
		private bool _DayOpenFound;

		/// <summary>
		/// Value of CurrentBar when CumulativeTrade last drew a bar, so each new bar is drawn once;
		/// it starts at 0, so the first trade after init draws.
		/// </summary>
		private int _TotalBars;

		/// <summary>
		/// True while init still has to find an open; DepthChanged calls init only then, and
		/// CumulativeTrade acts only when it is false.
		/// </summary>
		private bool _first;

		/// <summary>
		/// Time of the last bar when init found the open, not the open bar's own time; its date is
		/// compared to detect a rollover.
		/// </summary>
		private DateTime _LastDay;

		private System.Windows.Media.Color _ColorMAX;

		private System.Windows.Media.Color _ColorA;

		private System.Windows.Media.Color _ColorB1;

		private System.Windows.Media.Color _ColorB;

		private System.Windows.Media.Color _ColorB2;

		private System.Windows.Media.Color _ColorDayOpen;

		private System.Windows.Media.Color _ColorC2;

		private System.Windows.Media.Color _ColorC;

		private System.Windows.Media.Color _ColorC1;

		private System.Windows.Media.Color _ColorD;

		private System.Windows.Media.Color _ColorMIN;

		/// <summary>
		/// Session start offset read by init: 0 means the calendar-day change, a positive value an
		/// hour of the same day, and a negative value an hour of the previous evening.
		/// </summary>
		private int _TimeZone;
		#endregion
		#region Props

		[DisplayName("Диапазон в пунктах"), Category("Настройки")]
		public int Range
		{
			get
			{
				return _Range;
			}
			set
			{
				// Requests a recalculation so existing levels pick up the new width.
				_Range = value;
				RecalculateValues();
			}
		}

		[Category("Настройки")]
		[DisplayName("Часовой пояс графика относительно GMT")]
		public int TimeZone
		{
			get
			{
				return this._TimeZone;
			}
			set
			{
				// Only stored here; init reads it the next time it runs.
				this._TimeZone = value;
			}
		}

		[Category("Цвет")]
		[DisplayName("MAX")]
		public System.Windows.Media.Color ColorMAX
		{
			get
			{
				return this._ColorMAX;
			}
			set
			{
				// Each color setter pushes all eleven colors to their series, so a change shows
				// without waiting for a recalculation.
				this._ColorMAX = value;
				this.SetupColors();
			}
		}

		[Category("Цвет")]
		[DisplayName("MIN")]
		public System.Windows.Media.Color ColorMIN
		{
			get
			{
				return this._ColorMIN;
			}
			set
			{
				this._ColorMIN = value;
				this.SetupColors();
			}
		}

		[Category("Цвет")]
		[DisplayName("A")]
		public System.Windows.Media.Color ColorA
		{
			get
			{
				return this._ColorA;
			}
			set
			{
				this._ColorA = value;
				this.SetupColors();
			}
		}

		[Category("Цвет")]
		[DisplayName("B")]
		public System.Windows.Media.Color ColorB
		{
			get
			{
				return this._ColorB;
			}
			set
			{
				this._ColorB = value;
				this.SetupColors();
			}
		}

		[Category("Цвет")]
		[DisplayName("B1")]
		public System.Windows.Media.Color ColorB1
		{
			get
			{
				return this._ColorB1;
			}
			set
			{
				this._ColorB1 = value;
				this.SetupColors();
			}
		}

		[Category("Цвет")]
		[DisplayName("B2")]
		public System.Windows.Media.Color ColorB2
		{
			get
			{
				return this._ColorB2;
			}
			set
			{
				this._ColorB2 = value;
				this.SetupColors();
			}
		}

		[Category("Цвет")]
		[DisplayName("C")]
		public System.Windows.Media.Color ColorC
		{
			get
			{
				return this._ColorC;
			}
			set
			{
				this._ColorC = value;
				this.SetupColors();
			}
		}

		[Category("Цвет")]
		[DisplayName("C1")]
		public System.Windows.Media.Color ColorC1
		{
			get
			{
				return this._ColorC1;
			}
			set
			{
				this._ColorC1 = value;
				this.SetupColors();
			}
		}

		[Category("Цвет")]
		[DisplayName("C2")]
		public System.Windows.Media.Color ColorC2
		{
			get
			{
				return this._ColorC2;
			}
			set
			{
				this._ColorC2 = value;
				this.SetupColors();
			}
		}

		[Category("Цвет")]
		[DisplayName("D")]
		public System.Windows.Media.Color ColorD
		{
			get
			{
				return this._ColorD;
			}
			set
			{
				this._ColorD = value;
				this.SetupColors();
			}
		}

		[Category("Цвет")]
		[DisplayName("Открытие")]
		public System.Windows.Media.Color ColorDayOpen
		{
			get
			{
				return this._ColorDayOpen;
			}
			set
			{
				this._ColorDayOpen = value;
				this.SetupColors();
			}
		}
		#endregion
		#region Private methods
		/// <summary>
		/// Copies every stored color onto its series; it is called from each color setter and at
		/// the end of the constructor.
		/// </summary>
		private void SetupColors()
		{
			this._LevelMax.Color = this._ColorMAX;
			this._LevelA.Color = this._ColorA;
			this._LevelB1.Color = this._ColorB1;
			this._LevelB.Color = this._ColorB;
			this._LevelB2.Color = this._ColorB2;
			this._LevelDayOpen.Color = this._ColorDayOpen;
			this._LevelC2.Color = this._ColorC2;
			this._LevelC.Color = this._ColorC;
			this._LevelC1.Color = this._ColorC1;
			this._LevelD.Color = this._ColorD;
			this._LevelMin.Color = this._ColorMIN;
		}
		#endregion


		#region Ctor
		public Market_Balanced_Fixed()
		: base(false)
        {
            ((ValueDataSeries)this.DataSeries[0]).VisualType = VisualMode.Hide;
            // The default first series is hidden above, so only the level series added here are
            // visible.
            DataSeries.Add(_LevelMax);
			_LevelMax.VisualType = VisualMode.Dash;
			_LevelMax.ShowCurrentValue = false;

			DataSeries.Add(_LevelA);
			_LevelA.VisualType = VisualMode.Dash;
			_LevelA.ShowCurrentValue = false;

			DataSeries.Add(_LevelB1);
			_LevelB1.VisualType = VisualMode.Dash;
			_LevelB1.ShowCurrentValue = false;

			DataSeries.Add(_LevelB);
			_LevelB.VisualType = VisualMode.Dash;
			_LevelB.ShowCurrentValue = false;

			DataSeries.Add(_LevelB2);
			_LevelB2.VisualType = VisualMode.Dash;
			_LevelB2.ShowCurrentValue = false;

			DataSeries.Add(_LevelDayOpen);
			_LevelDayOpen.VisualType = VisualMode.Dash;
			_LevelDayOpen.ShowCurrentValue = false;

			DataSeries.Add(_LevelC2);
			_LevelC2.VisualType = VisualMode.Dash;
			_LevelC2.ShowCurrentValue = false;

			DataSeries.Add(_LevelC);
			_LevelC.VisualType = VisualMode.Dash;
			_LevelC.ShowCurrentValue = false;

			DataSeries.Add(_LevelC1);
			_LevelC1.VisualType = VisualMode.Dash;
			_LevelC1.ShowCurrentValue = false;

			DataSeries.Add(_LevelD);
			_LevelD.VisualType = VisualMode.Dash;
			_LevelD.ShowCurrentValue = false;

			DataSeries.Add(_LevelMin);
			_LevelMin.VisualType = VisualMode.Dash;
			_LevelMin.ShowCurrentValue = false;

			this.Panel = IndicatorDataProvider.CandlesPanel;

			// A default width of 300 ticks; _first starts true so the first depth update runs
			// init.
			_Range = 300;
			_DayOpenFound = false;
			_first = true;
			_LastDay = DateTime.MinValue;

			// Defaults are written straight to the fields, bypassing the setters, so the
			// SetupColors call at the end is what applies them.
			_ColorMAX = System.Windows.Media.Color.FromRgb(255, 0, 0);
			_ColorA = System.Windows.Media.Color.FromRgb(255, 255, 0);
			_ColorB1 = System.Windows.Media.Color.FromRgb(0, 180, 0);
			_ColorB = System.Windows.Media.Color.FromRgb(174, 238, 238);
			_ColorB2 = System.Windows.Media.Color.FromRgb(174, 238, 238);
			_ColorDayOpen = System.Windows.Media.Color.FromRgb(0, 255, 0);
			_ColorC2 = System.Windows.Media.Color.FromRgb(174, 238, 238);
			_ColorC = System.Windows.Media.Color.FromRgb(174, 238, 238);
			_ColorC1 = System.Windows.Media.Color.FromRgb(0, 180, 0);
			_ColorD = System.Windows.Media.Color.FromRgb(255, 255, 0);
			_ColorMIN = System.Windows.Media.Color.FromRgb(255, 0, 0);

			SetupColors();
		}
		#endregion


		#region Verbose Methods
		/// <summary>
		/// Writes all eleven levels for one bar, but only after an open is found, and only for bars
		/// on the last bar's calendar day that are less than 25 hours older than it; other bars
		/// keep their values.
		/// </summary>
		private void Calculate(IndicatorCandle candle, int bar)
		{
			DateTime CurrDate = GetCandle(CurrentBar - 1).Time;

			TimeSpan ts = CurrDate - candle.Time;

			if (_DayOpenFound && ts.TotalHours < 25 && candle.Time.DayOfYear == CurrDate.DayOfYear)
			{
				decimal val = 0;
				// Example: Range 300 and TickSize 0.25 give 75, so with an open of 100, MAX is
				// 137.5 and MIN is 62.5.
				decimal range = _Range * TickSize;


				_LevelMax[bar] = range / 2 + _DayOpen;

				// Each level is MAX minus a fraction of the band, so A is 137.5 - 14.25 = 123.25;
				// the fractions pair around 0.5 (0.19/0.81, 0.29/0.71, 0.33/0.67, 0.38/0.62), so
				// each upper level mirrors a lower one across the open.
				val = range * 0.19m;
				_LevelA[bar] = _LevelMax[bar] - val;

				val = range * 0.29m;
				_LevelB1[bar] = _LevelMax[bar] - val;

				val = range * 0.33m;
				_LevelB[bar] = _LevelMax[bar] - val;

				val = range * 0.38m;
				_LevelB2[bar] = _LevelMax[bar] - val;

				// The open is the band midpoint, half a band below MAX.
				_LevelDayOpen[bar] = _DayOpen;

				val = range * 0.62m;
				_LevelC2[bar] = _LevelMax[bar] - val;

				val = range * 0.67m;
				_LevelC[bar] = _LevelMax[bar] - val;

				val = range * 0.71m;
				_LevelC1[bar] = _LevelMax[bar] - val;

				val = range * 0.81m;
				_LevelD[bar] = _LevelMax[bar] - val;

				_LevelMin[bar] = _DayOpen - range / 2;
			}
		}

		/// <summary>
		/// Before init finds an open, Calculate writes nothing, so the platform's first pass over
		/// the bars draws no levels.
		/// </summary>
		protected override void OnCalculate(int bar, decimal value)
        {
			var candle = GetCandle(bar);

			Calculate(candle, bar);
		}

		/// <summary>
		/// Finds the session open and redraws the current day's levels; if no open is found, _first
		/// stays true and the next depth update tries again.
		/// </summary>
		private void init()
		{
			// Clears the previous run by walking back from the last bar until it meets a zero MAX,
			// which assumes the drawn bars are contiguous and end at the last bar.
			for (int x = CurrentBar - 1; x > -1; x--)
			{
				if (_LevelMax[x] == 0)
				{
					break;
				}
				_LevelMax[x] = 0;
				_LevelA[x] = 0;
				_LevelB1[x] = 0;
				_LevelB[x] = 0;
				_LevelB2[x] = 0;
				_LevelDayOpen[x] = 0;
				_LevelC2[x] = 0;
				_LevelC[x] = 0;
				_LevelC1[x] = 0;
				_LevelD[x] = 0;
				_LevelMin[x] = 0;
			}

			IndicatorCandle previousCandle;
			IndicatorCandle candle;
			// All age checks measure back from the last bar's time.
			DateTime CurrDate = GetCandle(CurrentBar - 1).Time;

			// Scans from the newest bar backwards, so the most recent match wins; it stops at
			// index 1 because each step also reads the bar before, and it stops early at the first
			// bar 25 or more hours old.
			for (var i = CurrentBar - 1; i > 0; i--)
			{
				candle = GetCandle(i);
				previousCandle = GetCandle(i - 1);

				TimeSpan ts = CurrDate - candle.Time;

				if (ts.TotalHours < 25)
				{
					if (_TimeZone == 0)
					{
						// With offset 0 the hour test always passes, so the open is the first bar
						// of a new calendar day.
						if (candle.Time.Hour >= _TimeZone && previousCandle.Time.DayOfYear != candle.Time.DayOfYear)
						{
							_DayOpen = candle.Open;
							_DayOpenFound = true;
							_LastDay = CurrDate;
							_first = false;
							break;
						}
					}
					if (_TimeZone > 0)
					{
						// With a positive offset, the open is the first bar at or after that hour
						// whose previous bar is before that hour.
						if (candle.Time.Hour >= _TimeZone && previousCandle.Time.Hour < _TimeZone)
						{
							_DayOpen = candle.Open;
							_DayOpenFound = true;
							_LastDay = CurrDate;
							_first = false;
							break;
						}
					}
					if (_TimeZone < 0)
					{
						// A negative offset is wrapped to an hour of the previous evening, so -3
						// looks for the first bar at hour 21 or later after a bar before 21.
						if (candle.Time.Hour >= (24 + _TimeZone) && previousCandle.Time.Hour < (24 + _TimeZone))
						{
							_DayOpen = candle.Open;
							_DayOpenFound = true;
							_LastDay = CurrDate;
							_first = false;
							break;
						}
					}

				}
				else
				{
					break;
				}
			}

			if (_DayOpenFound)
			{
				// Draws every bar of the last bar's date, including bars before the open hour for
				// a positive offset, and stops at the first bar of another date or 25 or more
				// hours old.
				for (int i = CurrentBar - 1; i > -1; i--)
				{
					candle = GetCandle(i);

					TimeSpan ts = CurrDate - candle.Time;

					if (candle.Time.DayOfYear == _LastDay.DayOfYear && ts.TotalHours < 25)
					{
						Calculate(candle, i);
					}
					else
					{
						break;
					}
				}
			}
		}
		#endregion


		#region OnTrade methods
		protected override void CumulativeTrade(CumulativeTrade arg)
		{
			// Does nothing until init has found an open.
			if (_first == false)
			{
				var candle = GetCandle(CurrentBar - 1);

				// Compares dates, so a new day arms init through _first instead of extending
				// the old band, and nothing is drawn until init finds the new day's open.
				if (candle.Time.Date > _LastDay.Date)
				{
					_first = true;
					_DayOpenFound = false;
				}
				else
				{
					// Draws only the last bar, once per new bar; earlier bars keep what init or
					// OnCalculate wrote.
					if (CurrentBar > _TotalBars)
					{
						Calculate(candle, CurrentBar - 1);
						_TotalBars = CurrentBar;
					}
				}
			}
		}
		#endregion


		#region Debug method
		/// <summary>
		/// Opens or creates the named shared memory map MBF, sized to the string length, writes
		/// each character at the offset of its index, then disposes the view and the map.
		/// </summary>
		private void senddebug(string s)
		{
			MemoryMappedFile mf = MemoryMappedFile.CreateOrOpen("MBF", s.Length);
			var mf_acc = mf.CreateViewAccessor();
			for (int i = 0; i < s.Length; i++) mf_acc.Write(i, s[i]);
			mf_acc.Dispose();
			mf.Dispose();
		}
		#endregion


		#region Events
		/// <summary>
		/// Depth updates are what run init, so levels appear only once depth data arrives; after
		/// that this does nothing until a date rollover sets _first again.
		/// </summary>
		protected override void DepthChanged(MarketDataArg arg)
		{
			if (_first)
			{
				init();
			}
		}
		#endregion
	}
}
