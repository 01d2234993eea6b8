/*
 * The base of a device driver: the callbacks it reports through and the identity of the device it
 * is linked to.
 */
using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Subclasses fill in the identity and raise the callbacks; nothing in this class calls them.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        #region " Callbacks "
        /// <summary>
        /// Callbacks are public fields that the host assigns; any left unassigned stays null.
        /// </summary>
        public Action<string>             onConsole;
        public Action<string, Exception>  onException;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public Action                     onInvalidIP;
        public Action<string>             onError;
        public Action                     onBegin;
        public Action                     onEnd;
        #endregion

        #region " Identity "
        /// <summary>
        /// Identity values start as empty strings, not null, and only subclasses can change them.
        /// </summary>
        public string Address         { get; protected set; } = string.Empty;
        public string SerialNumber    { get; protected set; } = string.Empty;
        public string Model           { get; protected set; } = string.Empty;
        public string FirmwareVersion { get; protected set; } = string.Empty;
        /// <summary>
        /// Both flags are false until a subclass sets them.
        /// </summary>
        public bool   isLinked        { get; protected set; }
        public bool   isOnline        { get; protected set; }
        #endregion

        /// <summary>
        /// Does nothing here; subclasses can override it.
        /// </summary>
        public virtual void Dispose()
        { }
    }
}
