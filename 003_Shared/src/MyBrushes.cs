using System.Collections.Generic;
using System.Windows.Media;

namespace Shared
{
    /// <summary>
    /// The class help to make use of brush and pen instances(literally) throughout the GUI codes.
    /// </summary>
    public static class MyBrushes
    {
        // the dictionary to keep the brushes and pens
        private static readonly Dictionary<string, System.Windows.Media.Pen> _pens
            = new Dictionary<string, System.Windows.Media.Pen>();
        /// <summary>
        /// Brushes are cached per color and pens per color plus thickness; neither cache has any
        /// locking, so it is meant for the UI thread.
        /// </summary>
        private static readonly Dictionary<System.Windows.Media.Color, System.Windows.Media.Brush> _brushes
            = new Dictionary<System.Windows.Media.Color, System.Windows.Media.Brush>();

        /// <summary>
        /// Return brush by color
        /// </summary>
        /// <param name="c">Color specified</param>
        /// <returns>Brush instance</returns>
        public static System.Windows.Media.Brush BrushPlease(System.Windows.Media.Color c)
        {
            if (!_brushes.ContainsKey(c))
            {
                // Brushes are created once and shared, so callers must not modify the brush they
                // get back.
                _brushes.Add(c, new System.Windows.Media.SolidColorBrush(c));
            }

            return _brushes[c];
        }

        /// <summary>
        /// Return pen by color and thickness
        /// </summary>
        /// <param name="c">Color specified</param>
        /// <param name="thickness">thickness</param>
        /// <returns>Pen instance</returns>
        public static System.Windows.Media.Pen PenPlease(System.Windows.Media.Color c, double thickness)
        {
            // The key joins the color text and the thickness, for example "#FFFF0000" and "2"
            // giving "#FFFF00002". Key text can collide between different pairs and then returns
            // the cached pen.
            string ticket = c.ToString() + thickness.ToString();
            if (!_pens.ContainsKey(ticket))
            {
                // The pen reuses the cached brush for the same color.
                _pens.Add(ticket, new System.Windows.Media.Pen(MyBrushes.BrushPlease(c), thickness));
            }

            return _pens[ticket];
        }
    }
}
