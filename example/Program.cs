// Does the trading platform's part for one indicator of the pack:
//   dotnet run --project example -- <indicator class> <events file> [Property=value ...]
// It creates the indicator, sets its properties, hands it the events file's candles, trades and
// order-book updates, then prints one line a bar with every series that is not hidden.
using System.ComponentModel;
using System.Globalization;
using ATAS.Indicators;

var invariant = CultureInfo.InvariantCulture;
// Parses with the invariant culture, so a field such as 100.5 reads the same on any machine; a
// malformed field throws and ends the run.
decimal Number(string text) => decimal.Parse(text, invariant);

// args[0] must name a class of the GarvoTec namespace in the assembly that holds Market_Bid_Ask;
// the true argument makes GetType throw when there is none, and the class needs a public
// parameterless constructor and Indicator as a base.
var indicator = (Indicator)Activator.CreateInstance(typeof(GarvoTec.Market_Bid_Ask).Assembly.GetType("GarvoTec." + args[0], true));
// Each later argument, such as FilterMin=10, is split at its first '=' only, so any further '='
// stays in the value, which the property type's TypeConverter then converts; an unknown property
// name leaves property null and throws.
foreach (var setting in args.Skip(2).Select(a => a.Split('=', 2)))
{
    var property = indicator.GetType().GetProperty(setting[0]);
    property.SetValue(indicator, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromString(null, invariant, setting[1]));
}

// A '#' marks a comment only in the first column, since StartsWith looks at the untrimmed line.
foreach (var line in File.ReadLines(args[1]).Where(l => l.Trim().Length > 0 && !l.StartsWith('#')))
{
    var fields = line.Split(',');
    // A line whose first field is none of the three kinds is passed over.
    switch (fields[0])
    {
        case "bar":
            // The line reads bar,time,open,high,low,close, then one price:ask:bid per level;
            // 101:50:50 gives Levels[101] with Ask 50 and Bid 50, and a repeated price keeps its
            // last entry.
            var candle = new IndicatorCandle { Time = DateTime.Parse(fields[1], invariant), Open = Number(fields[2]), High = Number(fields[3]), Low = Number(fields[4]), Close = Number(fields[5]) };
            foreach (var level in fields.Skip(6).Select(f => f.Split(':')))
                candle.Levels[Number(level[0])] = new PriceVolumeInfo { Ask = Number(level[1]), Bid = Number(level[2]) };
            // OnCalculate runs here at once and trades go to the latest candle, so a bar line must
            // come before the trades meant for it.
            indicator.AddCandle(candle);
            break;
        case "trade":
            // The line reads trade,direction,previous ask volume,previous bid volume, then
            // price:volume ticks; ticks 100:4 and 101:6 make Volume 10.
            var ticks = fields.Skip(4).Select(f => f.Split(':')).Select(t => new MarketDataArg { Price = Number(t[0]), Volume = Number(t[1]) }).ToList();
            indicator.DeliverTrade(new CumulativeTrade
            {
                Direction = Enum.Parse<TradeDirection>(fields[1], true),
                PreviousAsk = new MarketDataArg { Volume = Number(fields[2]) },
                PreviousBid = new MarketDataArg { Volume = Number(fields[3]) },
                Ticks = ticks,
                Volume = ticks.Sum(t => t.Volume),
            });
            break;
        case "depth":
            // The line reads depth,time,side,price,volume, with the side parsed without regard to
            // case; volume 0 removes the level.
            indicator.DeliverDepth(new MarketDataArg { Time = DateTime.Parse(fields[1], invariant), DataType = Enum.Parse<MarketDataType>(fields[2], true), Price = Number(fields[3]), Volume = Number(fields[4]) });
            break;
    }
}

// Only value series set to Hide are left out, so candle series are always printed.
var shown = indicator.DataSeries.Where(s => s is not ValueDataSeries { VisualType: VisualMode.Hide }).ToList();
for (var bar = 0; bar < indicator.CurrentBar; bar++)
{
    // A candle series prints as open/high/low/close, such as Asks 0/50/0/50, and a bar never
    // written prints 0.
    var values = shown.Select(s => s.Name + " " + (s is CandleDataSeries candles
        ? string.Join("/", new[] { candles[bar].Open, candles[bar].High, candles[bar].Low, candles[bar].Close }.Select(v => v.ToString(invariant)))
        : ((ValueDataSeries)s)[bar].ToString(invariant)));
    Console.WriteLine(indicator.GetCandle(bar).Time.ToString("yyyy-MM-dd HH:mm:ss", invariant) + "  " + string.Join("; ", values));
}
