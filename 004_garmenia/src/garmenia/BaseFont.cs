/*
 * Shared appearance settings: fixed background colors and a global base font size that starts at
 * 10. Setting the size raises the static OnChangeSize event with a null sender, so subscribed
 * controls can rescale.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace garmenia
{
    public static class BaseFont
    {
        public static Color InColor
        {
            get { return Color.FromArgb(187, 218, 253); }
        }

        public static Color OutColor
        {
            get { return Color.FromArgb(194, 254, 203); }
        }

        public static Color WorkColor
        {
            get { return Color.WhiteSmoke; }
        }

        public static Color FRColor
        {
            get { return Color.LemonChiffon; }
        }

        public static event EventHandler OnChangeSize;
        static private float _size = 10f;
        public static float Size
        {
            get { return _size; }
            set
            {
                // The event fires on every assignment, even when the new size equals the old one.
                _size = value;
                if (OnChangeSize != null) OnChangeSize(null, EventArgs.Empty);
            }
        }
    }
}
