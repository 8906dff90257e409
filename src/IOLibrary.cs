/*
 * Enumerations for the chosen I/O library and the target instrument type.
 */
namespace Keysight.FWUpdate {
    public enum IOLibrary {
        NotSet,
        VISA,
        Sockets
    }

    public enum InstrumentType {
        WINCE,
        OLYMPUS,
        CASPRE,
        USB,
        INVALID
    }
}
