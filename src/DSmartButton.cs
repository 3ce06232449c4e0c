using System.Drawing;
using appupdatercommon.ui.controls;

namespace valrorel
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
