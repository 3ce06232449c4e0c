// Stands in for the maker's common library (appupdatercommon), which no registry serves:
// a button drawn from one image for each of its states.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace appupdatercommon.ui.controls
{
    public abstract class AbstractSmartButton : Button
    {
        private bool hovering;
        private bool pressed;

        public Image NormalImage { get; set; }
        public Image HoverImage { get; set; }
        public Image FocusImage { get; set; }
        public Image DownImage { get; set; }
        public Image DisabledImage { get; set; }

        /// <summary>
        /// Raised on each click, by mouse, keyboard or PerformClick.
        /// </summary>
        public event EventHandler SmartClick;

        /// <summary>
        /// The text colour while the button is held down.
        /// </summary>
        protected abstract Color GetDownColor();

        public int GetTextWidth()
        {
            return TextRenderer.MeasureText(Text, Font).Width;
        }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            if (SmartClick != null)
            {
                SmartClick(this, e);
            }
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hovering = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hovering = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            pressed = e.Button == MouseButtons.Left;
            Invalidate();
            base.OnMouseDown(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            pressed = false;
            Invalidate();
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Draws the image of the current state, or the normal image where that state has none, with the text over it.
        /// Without a normal image the button draws as a plain button.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Image image = (!Enabled ? DisabledImage : pressed ? DownImage : hovering ? HoverImage : Focused ? FocusImage : null) ?? NormalImage;
            if (image == null)
            {
                base.OnPaint(e);
                return;
            }
            e.Graphics.DrawImage(image, ClientRectangle);
            Color textColor = !Enabled ? SystemColors.GrayText : pressed ? GetDownColor() : ForeColor;
            TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, textColor,
                                  TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }
}
