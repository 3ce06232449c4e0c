/*
 * A progress bar that can draw itself as a flat fill or a moving marquee block instead of using
 * the system visual style. A timer that runs for the control's whole lifetime advances a shared
 * marquee offset and requests repaints, and OnPaint reads that offset. High-contrast mode, or
 * CustomRender turned off, falls back to the standard drawing.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using appupdatercommon.interfaces;

namespace appupdater.uicontrols
{
    public class DProgressBar : ProgressBar,IHighContrastAware
    {
        private bool _renderHighContast;
        private bool _draw;
        private int marquee;
        /// <summary>
        /// Ticks every 20 ms from construction until disposal. With the 20 pixel step in the tick
        /// handler, the marquee block moves about 1000 pixels per second.
        /// </summary>
        private readonly Timer marqueeTimer = new Timer {Interval = 20};

        public bool CustomRender
        {
            get { return _draw; }
            set
            {
                // Turning this on sets UserPaint and the related styles, so OnPaint is called and
                // drawn double-buffered; turning it off clears them again.
                _draw = value;
                SetStyle(ControlStyles.OptimizedDoubleBuffer, value);
                SetStyle(ControlStyles.AllPaintingInWmPaint, value);
                SetStyle(ControlStyles.ResizeRedraw, value);
                SetStyle(ControlStyles.UserPaint, value);
            }
        }

        public Color ProgressColor { get; set; }
        public Color Background { get; set; }

        public DProgressBar()
        {
            marqueeTimer.Tick += marqueeTimer_Tick;
            marqueeTimer.Start();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                marqueeTimer.Dispose();
            base.Dispose(disposing);
        }

        private void marqueeTimer_Tick(object sender, EventArgs e)
        {
            // The offset only advances in marquee style, so switching to another style freezes it
            // rather than resetting it.
            if (Style != ProgressBarStyle.Marquee) return;
            marquee += 20;
            Invalidate();
        }

        public void SetHighContrast(bool isHighContrast)
        {
            _renderHighContast = isHighContrast;
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            try
            {
                // do base class
                if (!_draw||_renderHighContast)
                {
                    base.OnPaint(e);
                    return;
                }

                e.Graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // clear the control with background color
                e.Graphics.Clear(Background);
                // draw the progress amount with progress color
                Brush brush = new SolidBrush(ProgressColor);

                if (Style == ProgressBarStyle.Marquee)
                {
                    // The block is 20 pixels wide and wraps around. With Width 100 and marquee
                    // 190, x is 90, so 10 pixels are drawn at 90 to 100 and the other 10 at 0 to
                    // 10.
                    var x = marquee%Width;
                    if (x + 20 > Width)
                    {
                        var remainder = x + 20 - Width;
                        var remainder2 = 20 - remainder;
                        e.Graphics.FillRectangle(brush, x, 0, remainder2, Height);
                        e.Graphics.FillRectangle(brush, 0, 0, remainder, Height);
                    }
                    else
                    {
                        e.Graphics.FillRectangle(brush, x, 0, 20, Height);
                    }
                }
                else
                {
                    // This is the fraction of the range: Minimum 0, Maximum 200 and Value 50 give
                    // 0.25, so a 400 pixel bar fills 100 pixels.
                    var val = (Value - Minimum)*1.0/(Maximum - Minimum);
                    e.Graphics.FillRectangle(brush, 0, 0, (int) (Width*val), Height);
                }
                brush.Dispose();
            }
                // Catch the NRE here, to prevent a crash during Windows shutdown.
            catch
            {
            }
        }
    }
}
