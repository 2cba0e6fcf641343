namespace GarvoTec
{
    public enum TSelectionC
    {
        Cumulative,

        CumulativeInSpread
    }
}
