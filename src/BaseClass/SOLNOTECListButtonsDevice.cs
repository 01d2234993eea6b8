/*
 * The device that a button list shows; its ID is the key of the list.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
    }
}
