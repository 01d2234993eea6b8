/*
 * Builds a three-button interlock list on a shown form, then checks that Current follows both a
 * real click and setMode, that only the selected button is highlighted, and that an unknown mode
 * leaves the selection as it was.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    /// <summary>Needs a display: run under xvfb-run.</summary>
    public class InterlockTests
    {
        /// <summary>
        /// Minimal owner: a form whose filling panel holds the list's buttons.
        /// </summary>
        private class Owner : Form, ICPLLCOwner
        {
            public readonly Panel panel = new Panel { Dock = DockStyle.Fill };

            public Owner() { Controls.Add(panel); }

            public Panel     xpanel()  => panel;
            public FlatStyle coverType => FlatStyle.Standard;
        }

        [Fact]
        public void CurrentFollowsClickAndKnownModesOnly()
        {
            using (Owner owner = new Owner())
            {
                CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice { ID = "Mode" }, "Mode", 3);
                Button[] buttons = owner.panel.Controls.OfType<Button>().ToArray();
                // PerformClick raises Click only on a control that can be selected, and that needs
                // the form shown.
                owner.Show();

                Assert.Equal(string.Empty, list.Current);

                // buttons[1] is captioned Mode 2.
                buttons[1].PerformClick();
                Assert.Equal("Mode 2", list.Current);

                list.setMode("Mode 3");
                Assert.Equal("Mode 3", list.Current);
                Assert.Equal(new[] { buttons[2] }, buttons.Where(b => b.BackColor == SystemColors.Highlight));

                list.setMode("Eco");
                Assert.Equal("Mode 3", list.Current);
            }
        }
    }
}
