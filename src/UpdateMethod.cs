namespace Keysight.FWUpdate {
    /// <summary>
    /// Added 2016-07-28 to support LAN update.
    /// </summary>
    public enum UpdateMethod {
        /// <summary>
        /// USBFOLDER is an update path alongside the LAN and VISA connections.
        /// </summary>
        LAN,
        VISA,
        USBFOLDER
    }
}
