/*
 * A button list in which one button at a time is selected, like radio buttons.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private Button selected;

        public CPLLCSDKExtensionUIListInterlock(Panel panel, FlatStyle coverType, int size, string item, int number)
            : base(panel, coverType, size, item, number)
        { }

        /// <summary>The caption of the selected button, or null before any selection.</summary>
        public string Current => selected?.Text;

        /// <summary>Selects the button captioned mode; a mode that no button has changes nothing.</summary>
        public void setMode(string mode)
        {
            Button match = buttons.FirstOrDefault(b => b.Text == mode);
            if (match != null) onClick(match);
        }

        protected override void onClick(Button button)
        {
            selected = button;
            foreach (Button each in buttons) each.BackColor = each == selected ? SystemColors.Highlight : SystemColors.Control;
        }
    }
}
