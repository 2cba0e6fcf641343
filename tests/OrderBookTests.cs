using ATAS.Indicators;
using static ATAS.Indicators.MarketDataType;

namespace GarvoTec.Tests;

public class OrderBookTests
{
    [Fact]
    public void Market_Risk_Limits_sums_the_resting_book_asks_up_bids_down()
    {
        var indicator = new Market_Risk_Limits { FilterMin = 10 };
        indicator.Bar("2026-01-06 10:00:00", 100, 101, 99, 100);

        indicator.Depth(Bid, 99, 5);
        indicator.Depth(Bid, 98, 10);
        indicator.Depth(Bid, 97, 200);
        indicator.Depth(Ask, 101, 30);

        Assert.Equal(30, indicator.Candle("Asks", 0).Close);
        Assert.Equal(-210, indicator.Candle("Bids", 0).Close);

        indicator.FilterMax = 100;
        indicator.Depth(Ask, 101, 40);
        Assert.Equal(-10, indicator.Candle("Bids", 0).Close);
        Assert.Equal(40, indicator.Candle("Asks", 0).Close);
    }
}
