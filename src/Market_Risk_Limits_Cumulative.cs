/*
 * Turns market depth updates into two cumulative values per bar: asks are plotted above zero and
 * bids below zero. DepthChanged compares each update with the volume last stored at its price.
 * Volume added at, or pulled from, a level that is not the outermost stored one on its side is
 * passed to the Process methods. Those methods file it into groups keyed by time stamp and by
 * price, when UseTime and UseLevel are on. A group counts once its sum passes the shared
 * FilterMin/FilterMax test, and banked sums keep counting until that side's groups are cleared.
 * Every update resums all groups into the current bar, and a new bar zeroes it and drops every
 * group.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Windows.Media;
using ATAS.Indicators;

namespace GarvoTec
{
	[Category("Market Voice")]
	[DisplayName("Market Risk Limits Cumulative")]
	[Description("Market Risk Limits Cumulative")]
	public class Market_Risk_Limits_Cumulative : Indicator
	{
		/// <summary>
		/// When true, each depth update appends its time, side and price to a log file before any
		/// processing.
		/// </summary>
		private static bool debug = false;

		/// <summary>
		/// One update's share of a group: the depth argument and the volume amount handed in by the
		/// Process methods.
		/// </summary>
		private struct LimitData
		{

			public MarketDataArg Arg;    // DL metric info about market depth arg
			public decimal DL;					// summary volume of level

			public LimitData(MarketDataArg Arg, decimal DL)
			{
				this.Arg = Arg;
				this.DL = DL;
			}

		}

		/// <summary>
		/// A group of updates sharing one time stamp or one price. It keeps a Checked flag
		/// recomputed from the group's sum and an Archive total that survives Clear; callers read
		/// only Archive and, while Checked, SummDL.
		/// </summary>
		private class TArgs
		{

			private decimal _archive;
			private bool _checked;

			public decimal Archive
			{
				get { return _archive; }
			}

			public bool Checked
			{
				get { return _checked; }
			}

			public int Count
			{
				get { return Arr.Count; }
			}

			/// <summary>
			/// Banks the current sum only if it passed the filter, then empties the group. Example:
			/// items 4 and 6 with FilterMin 5 add 10 to Archive, and the following Clear leaves
			/// Checked false because Count becomes 0.
			/// </summary>
			public void GoToArchive()
			{
				if (_checked) {
					this._archive += SummDL();
				}
				Clear();
			}

			/// <summary>
			/// Appends without merging duplicates; when CheckImmediately is true, Checked is
			/// re-evaluated against the new sum.
			/// </summary>
			public void Add(MarketDataArg Arg, decimal DL, bool CheckImmediately = true)
			{
				int Count = this.Count;
				this.Arr.Add(new LimitData(Arg, DL));
				if ((Count < this.Count) && CheckImmediately)
				{
					CheckFilter();
				}
			}

			/// <summary>
			/// List.Remove matches the struct by its field values and takes out only the first
			/// match.
			/// </summary>
			public bool Remove(LimitData Data, bool CheckImmediately = true)
			{
				bool res = this.Arr.Remove(Data);
				if (res && CheckImmediately)
					CheckFilter();
				return res;
			}

			/// <summary>
			/// Removes only the first item whose Arg equals the given one. Returning straight from
			/// the loop means the list is not enumerated again after it has changed.
			/// </summary>
			public bool Remove(MarketDataArg Arg, bool CheckImmediately = true)
			{
				foreach (LimitData item in Arr)
					if (item.Arg.Equals(Arg))
						return Remove(item, CheckImmediately);
				return false;
			}

			public LimitData Items(int Index)
			{
				return this.Arr[Index];
			}

			public bool Exists(LimitData Data)
			{
				return this.Arr.IndexOf(Data) >= 0;
			}

			public bool Exists(MarketDataArg Arg)
			{
				foreach (var item in this.Arr)
					if (item.Arg.Equals(Arg)) return true;
				return false;
			}

			/// <summary>
			/// Position of the first item whose Arg equals the given one, or -1 when none does.
			/// </summary>
			public int IndexOf(MarketDataArg Arg)
			{
				foreach (var item in this.Arr)
					if (item.Arg.Equals(Arg))
						return IndexOf(item);
				return -1;
			}

			public int IndexOf(LimitData Data)
			{
				return this.Arr.IndexOf(Data);
			}

			/// <summary>
			/// Drops all items but keeps Archive; the filter rerun on an empty list leaves Checked
			/// false.
			/// </summary>
			public void Clear()
			{
				this.Arr.Clear();
				CheckFilter();
			}

			public decimal SummDL()
			{
				decimal result = 0;
				Arr.ForEach((Data) =>
				{
					result += Data.DL;
				});
				return result;
			}

			private List<LimitData> Arr = new List<LimitData> { };

			/// <summary>
			/// A maximum below 1 means no upper bound. With FilterMin 5 and FilterMax 0, a sum of 3
			/// fails and 7 passes; with FilterMax 20, a sum of 25 fails.
			/// </summary>
			private bool CheckFilter(decimal Val)
			{
				return ((Val <= _FilterMax) || (_FilterMax < 1)) && (Val >= _FilterMin);
			}

			public bool CheckFilter()
			{
				_checked = CheckFilter(this.SummDL()) && (this.Count > 0);
				return this.Checked;
			}

			/// <summary>
			/// A group is never created empty, and Checked starts from the first item's volume.
			/// </summary>
			public TArgs(MarketDataArg FirstElementArg, decimal FirstElementDL)
			{
				this._checked = false;
				this._archive = 0;
				Add(FirstElementArg, FirstElementDL, CheckImmediately: true);
			}

		}

		private Color _AskColor;

		private Color _BidColor;

		private bool _UseTime;

		private bool _UseLevel;

		/// <summary>
		/// Static and read directly by TArgs.CheckFilter, so one value is shared by every instance
		/// of the indicator.
		/// </summary>
		private static int _FilterMax;

		private static int _FilterMin;

		#region Properties

		[Category("Цвет")]
		[DisplayName("Asks")]
		public Color AskColor
		{
			get => _AskColor;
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
			get => _BidColor;
			set
			{
				_BidColor = value;
				SetupColors();
			}
		}

		[DisplayName("Учет времени")]
		[Category("Условия расчета")]
		public bool UseTime {
			get => _UseTime;
			set
			{
				// Turning this off archives every time group, banking sums that already passed the
				// filter; later updates no longer reach the time groups.
				_UseTime = value;
				if (!value)
				{
					AsksT_GoToArchive();
					BidsT_GoToArchive();
				};
			}
		}

		[Category("Условия расчета")]
		[DisplayName("Учет уровня")]
		public bool UseLevel
		{
			get => _UseLevel;
			set
			{
				// Turning this off archives every level group in the same way; later updates no
				// longer reach the level groups.
				_UseLevel = value;
				if (!value)
				{
					AsksL_GoToArchive();
					BidsL_GoToArchive();
				}
			}
		}

		[Category("Фильтры")]
		[DisplayName("Максимальное количество лимитных ордеров")]
		public int FilterMax
		{
			get => _FilterMax;
			set {
				// GoToArchive uses the Checked state computed before this change, so banked sums
				// are judged by the old bound and only later groups by the new one.
				_FilterMax = value;
				All_GoToArchive();
			}
		}

		[Category("Фильтры")]
		[DisplayName("Минимальное количество лимитных ордеров")]
		public int FilterMin
		{
			get => _FilterMin;
			set {
				_FilterMin = value;
				All_GoToArchive();
			}
		}

		#endregion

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
		/// Setters called here already reach the candle series and group dictionaries, which works
		/// because field initializers run before the constructor body.
		/// </summary>
		public Market_Risk_Limits_Cumulative()
			: base(false)
		{
			((ValueDataSeries)this.DataSeries[0]).VisualType = VisualMode.Histogram;
			DataSeries.Add(this._Indicator1);
			DataSeries.Add(this._Indicator2);

			AskColor = Color.FromRgb(255, 0, 0);
			BidColor = Color.FromRgb(0, 80, 0);

			SetupColors();
			// Zero lets the first DepthChanged call treat the current bar as new whenever
			// CurrentBar is above zero.
			TotalBars = 0;

			Panel = IndicatorDataProvider.NewPanel;

			FilterMax = 0;
			FilterMin = 0;

			UseLevel = true;
			UseTime = true;
		}

		/// <summary>
		/// Last depth argument seen at each price per side. Entries leave only when an update
		/// brings their volume to zero.
		/// </summary>
		private Dictionary<decimal, MarketDataArg> _bids = new Dictionary<decimal, MarketDataArg>();
		private Dictionary<decimal, MarketDataArg> _asks = new Dictionary<decimal, MarketDataArg>();

		/// <summary>
		/// Time groups keyed by the update's Ticks, so only updates with exactly the same time
		/// stamp share a group. Plus groups hold added volume and Minus groups hold pulled volume.
		/// </summary>
		private Dictionary<long, TArgs> AskPlusT = new Dictionary<long, TArgs> { };
		private Dictionary<long, TArgs> AskMinusT = new Dictionary<long, TArgs> { };
		private Dictionary<long, TArgs> BidPlusT = new Dictionary<long, TArgs> { };
		private Dictionary<long, TArgs> BidMinusT = new Dictionary<long, TArgs> { };

		/// <summary>
		/// Level groups keyed by price, with the same Plus/Minus split.
		/// </summary>
		private Dictionary<decimal, TArgs> AskPlusL = new Dictionary<decimal, TArgs> { };
		private Dictionary<decimal, TArgs> AskMinusL = new Dictionary<decimal, TArgs> { };
		private Dictionary<decimal, TArgs> BidPlusL = new Dictionary<decimal, TArgs> { };
		private Dictionary<decimal, TArgs> BidMinusL = new Dictionary<decimal, TArgs> { };

		/// <summary>
		/// Only non-empty groups are archived. Their dictionary entries stay, so their Archive
		/// totals keep counting in DepthChanged's sums.
		/// </summary>
		private void AsksT_GoToArchive()
		{
			foreach (var item in this.AskPlusT)
				if (AskPlusT[item.Key].Count > 0)
					AskPlusT[item.Key].GoToArchive();
			foreach (var item in this.AskMinusT)
				if (AskMinusT[item.Key].Count > 0)
					AskMinusT[item.Key].GoToArchive();
		}

		private void BidsT_GoToArchive()
		{
			foreach (var item in this.BidPlusT)
				if (BidPlusT[item.Key].Count > 0)
					BidPlusT[item.Key].GoToArchive();
			foreach (var item in this.BidMinusT)
				if (BidMinusT[item.Key].Count > 0)
					BidMinusT[item.Key].GoToArchive();
		}

		private void AsksL_GoToArchive()
		{
			foreach (var item in this.AskPlusL)
				if (AskPlusL[item.Key].Count > 0)
					AskPlusL[item.Key].GoToArchive();
			foreach (var item in this.AskMinusL)
				if (AskMinusL[item.Key].Count > 0)
					AskMinusL[item.Key].GoToArchive();
		}

		private void BidsL_GoToArchive()
		{
			foreach (var item in this.BidPlusL)
				if (BidPlusL[item.Key].Count > 0)
					BidPlusL[item.Key].GoToArchive();
			foreach (var item in this.BidMinusL)
				if (BidMinusL[item.Key].Count > 0)
					BidMinusL[item.Key].GoToArchive();
		}

		/// <summary>
		/// Banks every group on both sides under the current filter state; this runs when either
		/// filter bound changes.
		/// </summary>
		private void All_GoToArchive()
		{
			BidsL_GoToArchive();
			AsksL_GoToArchive();
			BidsT_GoToArchive();
			AsksT_GoToArchive();
		}

		/// <summary>
		/// Files the update in the group for its exact time stamp. Once that group passes the
		/// filter, each of its items is removed from the bid level group at its price, so the level
		/// group no longer sums those updates; the removal reruns that group's filter.
		/// </summary>
		private void ProcessBidPlusT(MarketDataArg arg, decimal DL)
		{
			if (!BidPlusT.ContainsKey(arg.Time.Ticks)) BidPlusT.Add(arg.Time.Ticks, new TArgs(arg, DL));
			else BidPlusT[arg.Time.Ticks].Add(arg, DL);
			if (BidPlusT[arg.Time.Ticks].Checked)
				for (int i = 0; i < BidPlusT[arg.Time.Ticks].Count; i++)
					foreach (var item in BidPlusL)
						if (item.Key == BidPlusT[arg.Time.Ticks].Items(i).Arg.Price) BidPlusL[item.Key].Remove(BidPlusT[arg.Time.Ticks].Items(i).Arg, true);

			// Any time group whose first item is more than 10 seconds older than this update is
			// archived. Elapsed time comes only from incoming update times; for example, t and
			// t+11s gives 11 seconds.
			foreach (var key in this.BidPlusT)
				if (BidPlusT[key.Key].Count > 0)
				{
					TimeSpan diff = arg.Time - BidPlusT[key.Key].Items(0).Arg.Time;
					if (diff.TotalSeconds > 10)
						BidPlusT[key.Key].GoToArchive();
				}
				else
					continue;
		}

		/// <summary>
		/// Files the update in its price group, then archives every non-empty bid level group whose
		/// price is no longer in _bids. On a pull to zero, DepthChanged removes the price only
		/// after this call, so that level is archived on a later update.
		/// </summary>
		private void ProcessBidPlusL(MarketDataArg arg, decimal DL)
		{
			if (!BidPlusL.ContainsKey(arg.Price)) BidPlusL.Add(arg.Price, new TArgs(arg, DL));
			else BidPlusL[arg.Price].Add(arg, DL);
			foreach (var key in this.BidPlusL)
				if (BidPlusL[key.Key].Count > 0)
				{
					if (!_bids.ContainsKey(key.Key)) BidPlusL[key.Key].GoToArchive();
				}
				else continue;
		}

		/// <summary>
		/// Same steps as ProcessBidPlusT, applied to pulled bid volume and its level groups.
		/// </summary>
		private void ProcessBidMinusT(MarketDataArg arg, decimal DL)
		{
			if (!BidMinusT.ContainsKey(arg.Time.Ticks)) BidMinusT.Add(arg.Time.Ticks, new TArgs(arg, DL));
			else BidMinusT[arg.Time.Ticks].Add(arg, DL);
			if (BidMinusT[arg.Time.Ticks].Checked)
				for (int i = 0; i < BidMinusT[arg.Time.Ticks].Count; i++)
					foreach (var item in BidMinusL)
						if (item.Key == BidMinusT[arg.Time.Ticks].Items(i).Arg.Price) BidMinusL[item.Key].Remove(BidMinusT[arg.Time.Ticks].Items(i).Arg, true);

			foreach (var key in this.BidMinusT)
				if (BidMinusT[key.Key].Count > 0)
				{
					TimeSpan diff = arg.Time - BidMinusT[key.Key].Items(0).Arg.Time;
					if (diff.TotalSeconds > 10)
						BidMinusT[key.Key].GoToArchive();
				}
				else
					continue;
		}

		/// <summary>
		/// Same steps as ProcessBidPlusL for pulled bid volume, checked against _bids.
		/// </summary>
		private void ProcessBidMinusL(MarketDataArg arg, decimal DL)
		{
			if (!BidMinusL.ContainsKey(arg.Price)) BidMinusL.Add(arg.Price, new TArgs(arg, DL));
			else BidMinusL[arg.Price].Add(arg, DL);
			foreach (var key in this.BidMinusL)
				if (BidMinusL[key.Key].Count > 0)
				{
					if (!_bids.ContainsKey(key.Key)) BidMinusL[key.Key].GoToArchive();
				}
				else continue;
		}

		/// <summary>
		/// The level group is filled before the time group, so a time group that passes the filter
		/// can strip the item just added at this price.
		/// </summary>
		private void ProcessBidPlus(MarketDataArg arg, decimal DL)
		{
			if (this._UseLevel) ProcessBidPlusL(arg, DL);
			if (this._UseTime) ProcessBidPlusT(arg, DL);
		}

		private void ProcessBidMinus(MarketDataArg arg, decimal DL)
		{
			if (this._UseLevel) ProcessBidMinusL(arg, DL);
			if (this._UseTime) ProcessBidMinusT(arg, DL);
		}

		/// <summary>
		/// Ask counterpart of ProcessBidPlusT: same time grouping, level stripping and 10-second
		/// archiving.
		/// </summary>
		private void ProcessAskPlusT(MarketDataArg arg, decimal DL)
		{
			if (!AskPlusT.ContainsKey(arg.Time.Ticks)) AskPlusT.Add(arg.Time.Ticks, new TArgs(arg, DL));
			else AskPlusT[arg.Time.Ticks].Add(arg, DL);
			if (AskPlusT[arg.Time.Ticks].Checked)
				for (int i = 0; i < AskPlusT[arg.Time.Ticks].Count; i++)
					foreach (var item in AskPlusL)
						if (item.Key == AskPlusT[arg.Time.Ticks].Items(i).Arg.Price) AskPlusL[item.Key].Remove(AskPlusT[arg.Time.Ticks].Items(i).Arg, true);

			foreach (var key in this.AskPlusT)
				if (AskPlusT[key.Key].Count > 0)
				{
					TimeSpan diff = arg.Time - AskPlusT[key.Key].Items(0).Arg.Time;
					if (diff.TotalSeconds > 10)
						AskPlusT[key.Key].GoToArchive();
				}
				else
					continue;
		}

		/// <summary>
		/// Ask counterpart of ProcessBidPlusL, archiving level groups whose price is gone from
		/// _asks.
		/// </summary>
		private void ProcessAskPlusL(MarketDataArg arg, decimal DL)
		{
			if (!AskPlusL.ContainsKey(arg.Price)) AskPlusL.Add(arg.Price, new TArgs(arg, DL));
			else AskPlusL[arg.Price].Add(arg, DL);
			foreach (var key in this.AskPlusL)
				if (AskPlusL[key.Key].Count > 0)
				{
					if (!_asks.ContainsKey(key.Key)) AskPlusL[key.Key].GoToArchive();
				}
				else continue;
		}

		private void ProcessAskMinusT(MarketDataArg arg, decimal DL)
		{
			if (!AskMinusT.ContainsKey(arg.Time.Ticks)) AskMinusT.Add(arg.Time.Ticks, new TArgs(arg, DL));
			else AskMinusT[arg.Time.Ticks].Add(arg, DL);
			if (AskMinusT[arg.Time.Ticks].Checked)
				for (int i = 0; i < AskMinusT[arg.Time.Ticks].Count; i++)
					foreach (var item in AskMinusL)
						if (item.Key == AskMinusT[arg.Time.Ticks].Items(i).Arg.Price) AskMinusL[item.Key].Remove(AskMinusT[arg.Time.Ticks].Items(i).Arg, true);

			foreach (var key in this.AskMinusT)
				if (AskMinusT[key.Key].Count > 0)
				{
					TimeSpan diff = arg.Time - AskMinusT[key.Key].Items(0).Arg.Time;
					if (diff.TotalSeconds > 10)
						AskMinusT[key.Key].GoToArchive();
				}
				else
					continue;
		}

		private void ProcessAskMinusL(MarketDataArg arg, decimal DL)
		{
			if (!AskMinusL.ContainsKey(arg.Price)) AskMinusL.Add(arg.Price, new TArgs(arg, DL));
			else AskMinusL[arg.Price].Add(arg, DL);
			foreach (var key in this.AskMinusL)
				if (AskMinusL[key.Key].Count > 0)
				{
					if (!_asks.ContainsKey(key.Key)) AskMinusL[key.Key].GoToArchive();
				}
				else continue;
		}

		private void ProcessAskPlus(MarketDataArg arg, decimal DL)
		{
			if (this._UseLevel) ProcessAskPlusL(arg, DL);
			if (this._UseTime) ProcessAskPlusT(arg, DL);
		}

		private void ProcessAskMinus(MarketDataArg arg, decimal DL)
		{
			if (this._UseLevel) ProcessAskMinusL(arg, DL);
			if (this._UseTime) ProcessAskMinusT(arg, DL);
		}

		/// <summary>
		/// Clears each group's items, then drops the groups themselves, which also discards their
		/// Archive totals.
		/// </summary>
		private void ClearAsksT()
		{
			foreach (var item in this.AskPlusT) AskPlusT[item.Key].Clear();
			AskPlusT.Clear();
			foreach (var item in this.AskMinusT) AskMinusT[item.Key].Clear();
			AskMinusT.Clear();
		}

		private void ClearAsksL()
		{
			foreach (var item in this.AskPlusL) AskPlusL[item.Key].Clear();
			AskPlusL.Clear();
			foreach (var item in this.AskMinusL) AskMinusL[item.Key].Clear();
			AskMinusL.Clear();
		}

		private void ClearBidsT()
		{
			foreach (var item in this.BidPlusT) BidPlusT[item.Key].Clear();
			BidPlusT.Clear();
			foreach (var item in this.BidMinusT) BidMinusT[item.Key].Clear();
			BidMinusT.Clear();
		}

		private void ClearBidsL()
		{
			foreach (var item in this.BidPlusL) BidPlusL[item.Key].Clear();
			BidPlusL.Clear();
			foreach (var item in this.BidMinusL) BidMinusL[item.Key].Clear();
			BidMinusL.Clear();
		}

		private void ClearAsks()
		{
			ClearAsksT();
			ClearAsksL();
		}

		private void ClearBids()
		{
			ClearBidsT();
			ClearBidsL();
		}

		/// <summary>
		/// Bar count at the last reset; a larger CurrentBar marks a new bar.
		/// </summary>
		private int TotalBars;

		protected override void DepthChanged(MarketDataArg arg)
		{
			// On a new bar, the candles at CurrentBar - 1 are zeroed and all groups dropped, so
			// totals restart for each bar. Every write in this method goes to that index.
			if (CurrentBar > this.TotalBars)
			{
				this._Indicator1[CurrentBar - 1].Open = 0;
				this._Indicator1[CurrentBar - 1].Close = 0;
				this._Indicator1[CurrentBar - 1].High = 0;
				this._Indicator1[CurrentBar - 1].Low = 0;
				this._Indicator2[CurrentBar - 1].Open = 0;
				this._Indicator2[CurrentBar - 1].Close = 0;
				this._Indicator2[CurrentBar - 1].High = 0;
				this._Indicator2[CurrentBar - 1].Low = 0;
				ClearAsks();
				ClearBids();
				TotalBars = CurrentBar;
			}

			if (debug)
			{
				using (StreamWriter log = new StreamWriter(@"D:\LOG.txt", true)) log.WriteLine("TIME: " + arg.Time.TimeOfDay.TotalMilliseconds.ToString() + " A-B: " + (arg.DataType == MarketDataType.Ask).ToString() + " PRICE " + arg.Price.ToString());
			}
			try
			{
				decimal Delta = 0; // variable for current DL value
				bool Level_is_not_first = false;

				/* Start processing */
				if (arg.DataType == MarketDataType.Bid) // if data is bid
				{
					// An unseen price is stored even with zero volume, so a later update there is
					// treated as a change from zero.
					if (!_bids.ContainsKey(arg.Price)) // if level do not exist
					{
						this._bids.Add(arg.Price, arg); // add level
						if (arg.Volume > 0)
						{
							Level_is_not_first = false;
							// Counts only if another stored bid lies below this price. The new
							// entry is never below itself, so a new lowest bid is stored but not
							// counted.
							foreach (var bidKey in this._bids)
							{
								if (this._bids[bidKey.Key].Price < arg.Price)
								{
									Level_is_not_first = true;
									break;
								}
							}
							if (Level_is_not_first)
							{
								Delta = arg.Volume;
								ProcessBidPlus(arg, Delta);
							}
						}
					}
					else
					{
						// When a level reaches zero and counts, its last volume is subtracted as a
						// pull. Either way the level is forgotten, so a refill starts afresh.
						if (arg.Volume == 0)
						{
							Level_is_not_first = false;
							foreach (var bidKey in this._bids)
							{
								if (this._bids[bidKey.Key].Price < arg.Price)
								{
									Level_is_not_first = true;
									break;
								}
							}
							if (Level_is_not_first)
							{
								// The update carries zero, so the pulled amount is the last stored
								// volume.
								Delta = this._bids[arg.Price].Volume;
								ProcessBidMinus(arg, Delta);
								this._bids.Remove(arg.Price);
							}
							else
							{
								this._bids.Remove(arg.Price);
							}
						}
						else
						{
							// Unlike new or emptied levels, changes here count whatever the
							// level's position. Example: stored 10 and update 4 give Delta -6,
							// passed as a pull of 6; update 15 gives 5 added. The stored argument
							// is replaced even when Delta is 0.
							Delta = arg.Volume - this._bids[arg.Price].Volume;
							this._bids[arg.Price] = arg;
							if (Delta > 0)
								ProcessBidPlus(arg, Delta);
							if (Delta < 0)
								ProcessBidMinus(arg, -Delta);
						}
					}
				}

				if (arg.DataType == MarketDataType.Ask) // if data is ask
				{
					if (!this._asks.ContainsKey(arg.Price)) // if level do not exist
					{
						this._asks.Add(arg.Price, arg); // add level
						if (arg.Volume > 0)
						{
							// Mirror of the bid case: counts only if another stored ask lies above
							// this price.
							Level_is_not_first = false;
							foreach (var askKey in this._asks)
							{
								if (this._asks[askKey.Key].Price > arg.Price)
								{
									Level_is_not_first = true;
									break;
								}
							}
							if (Level_is_not_first)
							{
								Delta = arg.Volume;
								ProcessAskPlus(arg, Delta);
							}
						}
					}
					else
					{
						if (arg.Volume == 0)
						{
							Level_is_not_first = false;
							foreach (var askKey in this._asks)
							{
								if (this._asks[askKey.Key].Price > arg.Price)
								{
									Level_is_not_first = true;
									break;
								}
							}
							if (Level_is_not_first)
							{
								Delta = this._asks[arg.Price].Volume;
								ProcessAskMinus(arg, Delta);
								this._asks.Remove(arg.Price);
							}
							else
							{
								this._asks.Remove(arg.Price);
							}
						}
						else
						{
							Delta = arg.Volume - this._asks[arg.Price].Volume;
							this._asks[arg.Price] = arg;
							if (Delta > 0)
								ProcessAskPlus(arg, Delta);
							if (Delta < 0)
								ProcessAskMinus(arg, -Delta);
						}
					}
				}

	
				// SUMM dL

				decimal AskSumm = 0;

				// Each group always adds its banked Archive, and adds its live sum only while
				// Checked; Minus groups subtract. Example: AskPlusT archive 8 plus a checked
				// AskMinusL sum of 3, with everything else empty, gives 5.
				foreach (var key in AskPlusT)
				{
					AskSumm += AskPlusT[key.Key].Archive;
					if (AskPlusT[key.Key].Checked)
					{
						AskSumm += AskPlusT[key.Key].SummDL();
					}
				}
				foreach (var key in AskMinusT)
				{
					AskSumm -= AskMinusT[key.Key].Archive;
					if (AskMinusT[key.Key].Checked)
					{
						AskSumm -= AskMinusT[key.Key].SummDL();
					}
				}
				foreach (var key in AskPlusL)
				{
					AskSumm += AskPlusL[key.Key].Archive;
					if (AskPlusL[key.Key].Checked)
					{
						AskSumm += AskPlusL[key.Key].SummDL();
					}
				}
				foreach (var key in AskMinusL)
				{
					AskSumm -= AskMinusL[key.Key].Archive;
					if (AskMinusL[key.Key].Checked)
					{
						AskSumm -= AskMinusL[key.Key].SummDL();
					}
				}

				decimal BidSumm = 0;
				foreach (var key in BidPlusT)
				{
					BidSumm += BidPlusT[key.Key].Archive;
					if (BidPlusT[key.Key].Checked)
					{
						BidSumm += BidPlusT[key.Key].SummDL();
					}
				}
				foreach (var key in BidMinusT)
				{
					BidSumm -= BidMinusT[key.Key].Archive;
					if (BidMinusT[key.Key].Checked)
					{
						BidSumm -= BidMinusT[key.Key].SummDL();
					}
				}
				foreach (var key in BidPlusL)
				{
					BidSumm += BidPlusL[key.Key].Archive;
					if (BidPlusL[key.Key].Checked)
					{
						BidSumm += BidPlusL[key.Key].SummDL();
					}
				}
				foreach (var key in BidMinusL)
				{
					BidSumm -= BidMinusL[key.Key].Archive;
					if (BidMinusL[key.Key].Checked)
					{
						BidSumm -= BidMinusL[key.Key].SummDL();
					}
				}

				// A total below zero resets that side's groups, so accumulation restarts from
				// zero instead of carrying a deficit forward.
				if (AskSumm < 0) ClearAsks();
				AskSumm = Math.Max(AskSumm, 0);

				// Close follows the latest total, and High keeps the peak reached during the bar.
				this._Indicator1[CurrentBar - 1].Close = AskSumm;
				if (this._Indicator1[CurrentBar - 1].High < AskSumm)
					this._Indicator1[CurrentBar - 1].High = AskSumm;

				// Bids are plotted below zero: a total of 12 becomes -12 and lowers Low if it is
				// deeper. A negative total such as -3 turns into 3, which clears the bid groups
				// and is clamped to 0.
				BidSumm = -BidSumm;
				if (BidSumm > 0) ClearBids();
				BidSumm = Math.Min(BidSumm, 0);

				this._Indicator2[CurrentBar - 1].Close = BidSumm;
				if (this._Indicator2[CurrentBar - 1].Low > BidSumm)
					this._Indicator2[CurrentBar - 1].Low = BidSumm;
			}
			catch (Exception e)
			{
				// Exceptions stop here: only the message is appended to a log file, and the rest
				// of this update's processing is skipped.
				using (StreamWriter log = new StreamWriter(@"D:\ATAS_Custom_LOG.txt", true)) log.WriteLine("ERROR: " + e.Message);
			}
		}

		/// <summary>
		/// Values are written only from DepthChanged; nothing is computed per bar here.
		/// </summary>
		protected override void OnCalculate(int bar, decimal value)
		{
		}
	}
}
