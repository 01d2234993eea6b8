/*
 * A device that a driver reports to the host through onAdd and onUpdate.
 */
namespace SOLNOTEC.BaseClass
{
    public class SOLNOTECBaseDevice
    {
        public string ID           { get; set; } = string.Empty;
        public string SerialNumber { get; set; } = string.Empty;
        public bool   isAvailable  { get; set; }
    }
}
