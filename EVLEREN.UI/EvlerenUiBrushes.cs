/*
 * Turns a colour string into a WPF brush, or a transparent brush when conversion throws.
 */
using System.Windows.Media;

namespace EVLEREN.UI
{
    public static class EvlerenUiBrushes
    {
        public static Brush BrushFromHex(string value)
        {
            try { return (Brush)new BrushConverter().ConvertFromString(value); }
            catch { return Brushes.Transparent; }
        }
    }
}
