/*
 * Draws eleven horizontal price levels on the candle chart, all derived from two prices the user
 * enters, Max and Middle, and only on the bars of the latest chart day. Calculate computes the
 * levels for one bar, and OnCalculate calls it for each bar when the platform recalculates. init
 * runs from DepthChanged while _first is set: it fills the latest day backwards and zeroes the
 * bars before that day. CumulativeTrade then adds the levels to each newly opened bar. Once the
 * last bar's date moves past _LastDay, it sets _first again, so the next depth update moves the
 * levels onto the new day.
 */
using System;
using System.ComponentModel;
using System.IO.MemoryMappedFiles;
using ATAS.Indicators;
using Color = System.Windows.Media.Color;


namespace GarvoTec
{
    [Category("RensaVan")]
    [Description("Market Balanced Floating")]
    [DisplayName("Market Balanced Floating")]
    public class Market_Balanced_Floating : Indicator
    {
        #region Параметры
        /// <summary>
        /// Public field behind Max. Assigning it directly skips the RecalculateValues call that the
        /// property setter makes.
        /// </summary>
        public decimal _Max = 0;
        /// <summary>
        /// Changing Max recalculates every bar. init also needs Max above zero before it draws
        /// anything.
        /// </summary>
        [DisplayName("Крайняя цена диапазона")]
        [Category("Настройки диапазона")]
        public decimal Max
        {
            get
            {
                return _Max;
            }
            set
            {
                _Max = value;
                RecalculateValues();
            }
        }
        decimal _Middle = 0;
        /// <summary>
        /// Centre of the range. Calculate uses it as the day-open line and as the midpoint around
        /// which the Max and Min lines are mirrored. init needs it above zero.
        /// </summary>
        [DisplayName("Средняя цена диапазона")]
        [Category("Настройки диапазона")]
        public decimal Middle
        {
            get
            {
                return _Middle;
            }
            set
            {
                _Middle = value;
                RecalculateValues();
            }
        }
        #endregion
        #region Display
        /// <summary>
        /// Line series for the eleven levels. SetupColors gives each one the colour held in the
        /// matching _Color field.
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
        /// Highest CurrentBar already handled by CumulativeTrade, so each new bar is computed there
        /// only once.
        /// </summary>
        private int _TotalBars = 0;
        /// <summary>
        /// True while init still has to place the levels. init clears it only when Middle and Max
        /// are both positive, and CumulativeTrade sets it again when the day changes.
        /// </summary>
        private bool _first = true;
        /// <summary>
        /// Time of the last bar when init ran. CumulativeTrade compares its date with the newest
        /// bar to detect a new day.
        /// </summary>
        private DateTime _LastDay = DateTime.MinValue;

        private Color _ColorMAX;
        private Color _ColorA;
        private Color _ColorB1;
        private Color _ColorB;
        private Color _ColorB2;
        private Color _ColorDayOpen;
        private Color _ColorC2;
        private Color _ColorC;
        private Color _ColorC1;
        private Color _ColorD;
        private Color _ColorMIN;
       
        
        #endregion
        #region Цвет
        /// <summary>
        /// Each colour setter stores the value and reapplies all eleven colours to their series.
        /// </summary>
        [Category("Цвет")]
        [DisplayName("MAX")]
        public System.Windows.Media.Color ColorMAX
        {
            get { return _ColorMAX; }
            set
            {
                _ColorMAX = value;
                SetupColors();
            }
        }
        [Category("Цвет")]
        [DisplayName("MIN")]
        public System.Windows.Media.Color ColorMIN
        {
            get { return _ColorMIN; }
            set
            {
                _ColorMIN = value;
                SetupColors();
            }
        }
        [Category("Цвет")]
        [DisplayName("A")]
        public System.Windows.Media.Color ColorA
        {
            get { return _ColorA; }
            set
            {
                _ColorA = value;
                SetupColors();
            }
        }
        [Category("Цвет")]
        [DisplayName("B")]
        public System.Windows.Media.Color ColorB
        {
            get { return _ColorB; }
            set
            {
                _ColorB = value;
                SetupColors();
            }
        }
        [Category("Цвет")]
        [DisplayName("B1")]
        public System.Windows.Media.Color ColorB1
        {
            get { return _ColorB1; }
            set
            {
                _ColorB1 = value;
                SetupColors();
            }
        }
        [Category("Цвет")]
        [DisplayName("B2")]
        public System.Windows.Media.Color ColorB2
        {
            get { return _ColorB2; }
            set
            {
                _ColorB2 = value;
                SetupColors();
            }
        }
        [Category("Цвет")]
        [DisplayName("C")]
        public System.Windows.Media.Color ColorC
        {
            get { return _ColorC; }
            set
            {
                _ColorC = value;
                SetupColors();
            }
        }
        [Category("Цвет")]
        [DisplayName("C1")]
        public System.Windows.Media.Color ColorC1
        {
            get { return _ColorC1; }
            set
            {
                _ColorC1 = value;
                SetupColors();
            }
        }
        [Category("Цвет")]
        [DisplayName("C2")]
        public System.Windows.Media.Color ColorC2
        {
            get { return _ColorC2; }
            set
            {
                _ColorC2 = value;
                SetupColors();
            }
        }
        [Category("Цвет")]
        [DisplayName("D")]
        public System.Windows.Media.Color ColorD
        {
            get { return _ColorD; }
            set
            {
                _ColorD = value;
                SetupColors();
            }
        }


        [Category("Цвет")]
        [DisplayName("Открытие")]
        public System.Windows.Media.Color ColorDayOpen
        {
            get { return _ColorDayOpen; }
            set
            {
                _ColorDayOpen = value;
                SetupColors();
            }
        }
        #endregion
        
        /// <summary>
        /// Hides the base series and registers the eleven level series. Level pairs that mirror
        /// each other around Middle get the same default colour: MAX/MIN blue, A/D red, B/C yellow,
        /// B1/C1 dark green, B2/C2 light cyan.
        /// </summary>
        public Market_Balanced_Floating()
            : base(false)
        {
            ((ValueDataSeries)DataSeries[0]).VisualType = VisualMode.Hide;
            #region DataSeries
            DataSeries.Add(_LevelMax);
            _LevelMax.VisualType = VisualMode.Line;
            _LevelMax.ShowCurrentValue = false;
            DataSeries.Add(_LevelA);
            _LevelA.VisualType = VisualMode.Line;
            _LevelA.ShowCurrentValue = false;
            DataSeries.Add(_LevelB1);
            _LevelB1.VisualType = VisualMode.Line;
            _LevelB1.ShowCurrentValue = false;
            DataSeries.Add(_LevelB);
            _LevelB.VisualType = VisualMode.Line;
            _LevelB.ShowCurrentValue = false;
            DataSeries.Add(_LevelB2);
            _LevelB2.VisualType = VisualMode.Line;
            _LevelB2.ShowCurrentValue = false;
            DataSeries.Add(_LevelDayOpen);
            _LevelDayOpen.VisualType = VisualMode.Line;
            _LevelDayOpen.ShowCurrentValue = false;
            DataSeries.Add(_LevelC2);
            _LevelC2.VisualType = VisualMode.Line;
            _LevelC2.ShowCurrentValue = false;
            DataSeries.Add(_LevelC);
            _LevelC.VisualType = VisualMode.Line;
            _LevelC.ShowCurrentValue = false;
            DataSeries.Add(_LevelC1);
            _LevelC1.VisualType = VisualMode.Line;
            _LevelC1.ShowCurrentValue = false;
            DataSeries.Add(_LevelD);
            _LevelD.VisualType = VisualMode.Line;
            _LevelD.ShowCurrentValue = false;
            DataSeries.Add(_LevelMin);
            _LevelMin.VisualType = VisualMode.Line;
            _LevelMin.ShowCurrentValue = false;
            #endregion
            // Draws on the price chart rather than in a separate panel.
            Panel = IndicatorDataProvider.CandlesPanel;
            _first = true;
            _LastDay = DateTime.MinValue;
            _ColorMAX = Color.FromRgb(0, 0, 255);
            _ColorA = Color.FromRgb(255, 0, 0);
            _ColorB1 = Color.FromRgb(0, 100, 0);
            _ColorB = Color.FromRgb(255, 255, 0);
            _ColorB2 = Color.FromRgb(174, 238, 238);
            _ColorDayOpen = Color.FromRgb(0, 255, 0);
            _ColorC2 = Color.FromRgb(174, 238, 238);
            _ColorC = Color.FromRgb(255, 255, 0);
            _ColorC1 = Color.FromRgb(0, 100, 0);
            _ColorD = Color.FromRgb(255, 0, 0);
            _ColorMIN = Color.FromRgb(0, 0, 255);
            SetupColors();
        }
        
        /// <summary>
        /// Copies each stored colour onto its series. Called from the constructor and from every
        /// colour setter.
        /// </summary>
        private void SetupColors()
        {
            _LevelMax.Color = _ColorMAX;
            _LevelA.Color = _ColorA;
            _LevelB1.Color = _ColorB1;
            _LevelB.Color = _ColorB;
            _LevelB2.Color = _ColorB2;
            _LevelDayOpen.Color = _ColorDayOpen;
            _LevelC2.Color = _ColorC2;
            _LevelC.Color = _ColorC;
            _LevelC1.Color = _ColorC1;
            _LevelD.Color = _ColorD;
            _LevelMin.Color = _ColorMIN;
        }
        /// <summary>
        /// расчет уровней
        /// </summary>
        /// <param name="candle">объект свечи</param>
        /// <param name="bar">индекс свечи (бара)</param>
        private void Calculate(IndicatorCandle candle, int bar)
        {
            // The last bar defines the current day. A bar gets levels only if it has the same day
            // of year as the last bar and lies less than 25 hours before it, which rules out the
            // same date in another year. Other bars are left as they are.
            DateTime lastTime = GetCandle(CurrentBar - 1).Time;
            if ((lastTime - candle.Time).TotalHours < 25 && candle.Time.DayOfYear == lastTime.DayOfYear)
            {
                decimal dist = 0;
                // rng is the full width of the range, twice the distance from Max to Middle.
                // Because the distance is absolute, the Max line stays above Middle even when Max
                // is entered below it. Example: Max 110 and Middle 100 give rng 20, a Max line at
                // 110 and a Min line at 90.
                decimal rng = Math.Abs(_Max - _Middle)*2;

                _LevelMax[bar] = rng / 2 + _Middle;
                _LevelMin[bar] = _Middle - rng / 2;

                // Outer levels lie outside the range and inner levels inside it, each a fixed
                // fraction of rng and mirrored about Middle. With rng 20 and Min 90, Max 110: A
                // 76.2, B 85.2, B1 92, B2 94.2, C2 105.8, C1 108, C 114.8, D 123.8.
                dist = rng * 0.69m; _LevelA[bar] = _LevelMin[bar] - dist;
                dist = rng * 0.24m; _LevelB[bar] = _LevelMin[bar] - dist;
                dist = rng * 0.1m; _LevelB1[bar] = _LevelMin[bar] + dist;
                dist = rng * 0.21m; _LevelB2[bar] = _LevelMin[bar] + dist;
                _LevelDayOpen[bar] = _Middle;
                dist = rng * 0.24m; _LevelC[bar] = _LevelMax[bar] + dist;
                dist = rng * 0.69m; _LevelD[bar] = _LevelMax[bar] + dist;
                dist = rng * 0.21m; _LevelC2[bar] = _LevelMax[bar] - dist;
                dist = rng * 0.1m; _LevelC1[bar] = _LevelMax[bar] - dist;
            }
        }
        /// <summary>
        /// Called per bar by the platform, including after RecalculateValues from the Max or Middle
        /// setters. Bars outside the latest day keep whatever values they already held.
        /// </summary>
        protected override void OnCalculate(int bar, decimal value)
        {
            Calculate(GetCandle(bar),bar);
        }
        /// <summary>
        /// Places the levels on the day of the last bar. It walks back from the last bar and
        /// computes levels for each bar of that day. From the first earlier bar onward it zeroes
        /// all eleven levels, stopping at a bar whose Max level is already zero.
        /// </summary>
        private void init()
        {
            // If either price is still zero or negative, nothing is drawn and _first stays true,
            // so each depth update tries again.
            if (_Middle > 0 && _Max > 0)
            {
                DateTime lastTime = GetCandle(CurrentBar - 1).Time;
                _LastDay = lastTime;

                IndicatorCandle candle;
                for (int bar = CurrentBar-1; bar > -1; bar--)
                {
                    candle = GetCandle(bar);
                    TimeSpan ts = lastTime - candle.Time;
                    if (candle.Time.DayOfYear == _LastDay.DayOfYear && ts.TotalHours < 25)
                    {
                        Calculate(candle,bar);
                    }
                    else
                    {
                        // A zero Max level marks a bar that holds no levels, so the backward walk
                        // ends here.
                        if(_LevelMax[bar] == 0){break;}
                        _LevelMax[bar] = 0;
                        _LevelA[bar] = 0;
                        _LevelB1[bar] = 0;
                        _LevelB[bar] = 0;
                        _LevelB2[bar] = 0;
                        _LevelDayOpen[bar] = 0;
                        _LevelC2[bar] = 0;
                        _LevelC[bar] = 0;
                        _LevelC1[bar] = 0;
                        _LevelD[bar] = 0;
                        _LevelMin[bar] = 0;
                    }
                }
                _first = false;
            }
        }

        /// <summary>
        /// Runs on each trade once init has succeeded. If the last bar's date is later than
        /// _LastDay, this re-arms init for the next depth update. Otherwise, a CurrentBar above
        /// _TotalBars means a new bar opened, and only that bar gets its levels.
        /// </summary>
        protected override void CumulativeTrade(CumulativeTrade arg)
        {
            if (!_first)
            {
                IndicatorCandle candle = GetCandle(CurrentBar - 1);
                if (candle.Time.Date > _LastDay.Date)
                {
                    _first = true;
                }
                else if (CurrentBar > _TotalBars)
                {
                    Calculate(candle, CurrentBar - 1); _TotalBars = CurrentBar;
                }
            }
        }
        /// <summary>
        /// Writes s into the shared memory map named "MBF", one char per offset i, creating the map
        /// with capacity s.Length if no map of that name is open. It then releases the view and the
        /// map handle.
        /// </summary>
        private void senddebug(string s)
        {
            // Create or open a memory-mapped file
            MemoryMappedFile mmf = MemoryMappedFile.CreateOrOpen("MBF", s.Length);
            MemoryMappedViewAccessor accessor = mmf.CreateViewAccessor();
            for (int i = 0; i < s.Length; i++)
                accessor.Write(i, s[i]);
            accessor.Dispose();
            mmf.Dispose();
        }
        /// <summary>
        /// Depth updates are what trigger init, so the levels appear, or move to a new day, only
        /// once depth data arrives.
        /// </summary>
        protected override void DepthChanged(MarketDataArg arg)
        {
            if (_first)
            {
                init();
            }
        }
    }
}
