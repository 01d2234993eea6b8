/*
 * A device shown as a list of buttons on its owner's panel. Subclasses choose the kind of list
 * through newList.
 */
using System;
using System.Windows.Forms;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        #region " Fields "
        public    Action<string>                onConsole;
        protected ICPLLCOwner                   owner;
        protected SOLNOTECListButtonsDevice     device;
        protected string                        key;
        protected CPLLCSDKExtensionUIButtonList _list;
        #endregion

        /// <summary>
        /// The key is copied from device.ID at this point, so a later change to the ID does not
        /// change the key.
        /// </summary>
        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner  = owner;
            this.device = device;
            key         = device.ID;
            // newList is virtual and runs inside this constructor, so an override runs before the
            // subclass's own constructor body and cannot rely on fields that body sets; owner must
            // already be stored, as it is above.
            _list       = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
            => new CPLLCSDKExtensionUIButtonList(xpanel(), coverType, 100, item, number);

        protected Panel     xpanel()  => owner.xpanel();
        protected FlatStyle coverType => owner.coverType;
    }
}
