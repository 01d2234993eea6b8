/*
 * Puts number buttons, size pixels wide, side by side on a panel, captioned "item 1" to
 * "item number".
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        /// <summary>
        /// Holds the buttons in creation order, which is also their left-to-right order.
        /// </summary>
        protected readonly List<Button> buttons = new List<Button>();

        public CPLLCSDKExtensionUIButtonList(Panel panel, FlatStyle coverType, int size, string item, int number)
        {
            // Zero or a negative number creates no buttons.
            for (int index = 0; index < number; index++)
            {
                // For index 2 and size 100 this gives the caption item 3 at x 200.
                Button button = new Button { Text = $"{item} {index + 1}", FlatStyle = coverType,
                                             Location = new Point(index * size, 0), Size = new Size(size, 30) };
                // sender is the clicked button itself.
                button.Click += (sender, e) => onClick((Button)sender);
                buttons.Add(button);
                panel.Controls.Add(button);
            }
        }

        /// <summary>
        /// Does nothing here; subclasses override it to react to clicks.
        /// </summary>
        protected virtual void onClick(Button button)
        { }
    }
}
