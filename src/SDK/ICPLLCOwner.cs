/*
 * What owns the device lists: the panel a list is drawn on and the cover type of its buttons.
 */
using System.Windows.Forms;

namespace SOLNOTEC.SDK
{
    public interface ICPLLCOwner
    {
        Panel     xpanel();
        FlatStyle coverType { get; }
    }
}
