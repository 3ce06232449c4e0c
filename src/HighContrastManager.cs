/*
 * Applies a color scheme to every descendant of a control, depending on whether Windows reports
 * high-contrast mode; the root control passed in is never changed itself. In high contrast each
 * descendant gets the text color captured at construction, then type-specific styling,
 * depth-first. In normal mode only the type-specific settings are reverted, and ordinary controls
 * keep whatever ForeColor they already have.
 */
using System.Drawing;
using System.Windows.Forms;
using appupdatercommon.interfaces;

namespace valrorel
{
    public class HighContrastManager
    {
        /// <summary>
        /// Foreground color of a freshly made default Label, read once in the constructor, so a
        /// scheme change after construction is not picked up.
        /// </summary>
        private Color m_ColorText;

        public HighContrastManager ()
        {
            GetControlForColorInHighContrast ();
        }

        public void DisplayColorScheme(Control c)
        {
            if (IsHighContrast)
                HighContrastColor(c);
            else
                NormalColor(c);
        }

        private static bool IsHighContrast
        {
            get
            {
                return SystemInformation.HighContrast;
            }
        }

        private void HighContrastColor(Control cc)
        {
            foreach (Control c in cc.Controls)
            {
                // Set before the type-specific step, so a ProgressBar gets the same color from
                // both places.
                c.ForeColor = m_ColorText;
                ChangeControlsForHighContrast(c);
                HighContrastColor (c);
            }
        }

        private void GetControlForColorInHighContrast ()
        {
            Label label = new Label ();
            this.m_ColorText = label.ForeColor;
        }

        /// <summary>
        /// The interface call and the type branches are independent: a control that is
        /// IHighContrastAware and also a Button gets both changes, but at most one of the Button,
        /// ProgressBar and Panel branches applies.
        /// </summary>
        private void ChangeControlsForHighContrast(Control c)
        {
            if (c is IHighContrastAware)
                ((IHighContrastAware) c).SetHighContrast (true);
            if (c is Button)
                ((Button) c).FlatStyle = FlatStyle.Standard;
            else if (c is ProgressBar)
                ((ProgressBar) c).ForeColor = m_ColorText;
            else if (c is Panel)
                ((Panel) c).BorderStyle = BorderStyle.FixedSingle;
        }

        private void NormalColor(Control cc)
        {
            foreach (Control c in cc.Controls)
            {
                ChangeControlsForNormalContrast(c);
                NormalColor(c);
            }
        }

       /// <summary>
       /// Buttons are not touched here; only IHighContrastAware controls, progress bars and panels
       /// are restored.
       /// </summary>
       private static void ChangeControlsForNormalContrast (Control c)
       {
            if (c is IHighContrastAware)
                ((IHighContrastAware) c).SetHighContrast (false);
            if (c is ProgressBar)
                ((ProgressBar) c).ForeColor = Control.DefaultForeColor;
            else if (c is Panel)
                ((Panel)c).BorderStyle = BorderStyle.None;
       }
    }
}
