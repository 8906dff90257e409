namespace Keysight.FWUpdate {
    /// <summary>
    /// Drive letter of a removable drive for a USB folder update; INVALID means none was chosen.
    /// </summary>
    public enum DriveLetter {
        A, B, C, D, E, F, G, H, I, J, K, L, M,
        N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        INVALID
    }
}
