/*
 * A button whose pressed state is drawn in a colour set by its owner, which only the button itself
 * can read back.
 */
using System.Drawing;
using appupdatercommon.ui.controls;

namespace appupdater.uicontrols
{
    public class DSmartButton : AbstractSmartButton
    {
        public Color PressedForeColor { private get; set; }

        protected override Color GetDownColor()
        {
            return PressedForeColor;
        }
    }
}
