using System.Collections.Generic;

namespace Keysight.FWUpdate {
    /// <summary>
    /// New compare header. 
    /// Values must be the same as integers (avoids awkward casting in switch() code.
    /// </summary>
    public enum CompareReturn {
        /// <summary>
        /// Kept as -1, 0 and 1 so a result can be switched on or compared as an integer; ERROR sits
        /// outside that range.
        /// </summary>
        ERROR = -2,
        OLDER = -1,
        SAME = 0,
        NEWER = 1
    }

    interface IHeader {
        /// <summary>imageRev</summary>
        string imageRev { get; set; }
        /// <summary>imageType</summary>
        string imageType { get; set; }
        
        /// <summary>models</summary>
        List<string> models { get; set; }

        /// <summary>
        /// Returns whether the package was loaded; the description and image go to the two given
        /// paths.
        /// </summary>
        bool LoadFile(string file, string BuildXmlPath, string NkPath);

        string DescriptionString();
    }
}
