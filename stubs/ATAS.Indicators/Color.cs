// Stand-in for WPF's System.Windows.Media.Color: WPF is not on these machines. Only FromRgb is
// called by the indicators of src/.
namespace System.Windows.Media
{
    public struct Color
    {
        private readonly byte _r, _g, _b;

        private Color(byte r, byte g, byte b)
        {
            _r = r;
            _g = g;
            _b = b;
        }

        public static Color FromRgb(byte r, byte g, byte b) => new Color(r, g, b);
    }
}
