/*
 * A TableLayoutPanel that can switch to high-contrast rendering; while that is on, its colour
 * getters report the system control colours instead of the stored ones. The setters always write
 * to the base, so colours assigned during high contrast take effect once it is turned off.
 */
using System.Drawing;
using System.Windows.Forms;
using appupdatercommon.interfaces;

namespace valrorel
{
    public class HCTableLayoutPanel : TableLayoutPanel, IHighContrastAware
    {
        private bool _renderHighContast;

        public override Color BackColor
        {
            get
            {
                if (!_renderHighContast)
                {
                    return base.BackColor;
                }
                else
                {
                    return SystemColors.Control;
                }
            }
            set
            {
                base.BackColor = value;
            }
        }

        public override Color ForeColor
        {
            get
            {
                if (!_renderHighContast)
                {
                    return base.ForeColor;
                }
                else
                {
                    return SystemColors.ControlText;
                }
            }
            set
            {
                base.ForeColor = value;
            }
        }

        public void SetHighContrast(bool isHighContrast)
        {
            _renderHighContast = isHighContrast;
            // Invalidate forces a repaint, so the swapped colours show at once.
            Invalidate();
        }
    }

}
