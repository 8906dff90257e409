namespace Keysight.FWUpdate {
    /// <summary>
    /// Added 2016-07-28 to support LAN update.
    /// </summary>
    public enum TCPIPPreference {
        /// <summary>
        /// Picks whether a LAN target is addressed by IP address or by host name.
        /// </summary>
        IPAddress,
        Hostname
    }
}
