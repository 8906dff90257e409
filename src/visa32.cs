using System.Runtime.InteropServices;
using System.Text;

namespace Keysight.FWUpdate
{
    /// <summary>
    /// P/Invoke binding to the VISA C library (visa32.dll), holding only the calls this library
    /// makes. The VISA library itself is not part of this project; where it is missing, every
    /// call throws DllNotFoundException.
    /// </summary>
    static class visa32
    {
        [DllImport("visa32.dll")]
        public static extern int viOpenDefaultRM(out int sesn);

        [DllImport("visa32.dll")]
        public static extern int viOpen(int sesn, string viDesc, int mode, int timeout, out int vi);

        [DllImport("visa32.dll")]
        public static extern int viClose(int vi);

        [DllImport("visa32.dll")]
        public static extern int viFindRsrc(int sesn, string expr, out int findList, out int retCount, StringBuilder desc);

        [DllImport("visa32.dll")]
        public static extern int viFindNext(int findList, StringBuilder desc);

        [DllImport("visa32.dll")]
        public static extern int viStatusDesc(int vi, int status, StringBuilder desc);

        [DllImport("visa32.dll")]
        public static extern int viSetAttribute(int vi, int attrName, int attrValue);

        [DllImport("visa32.dll")]
        public static extern int viGetAttribute(int vi, int attrName, out int attrValue);

        [DllImport("visa32.dll")]
        public static extern int viGetAttribute(int vi, int attrName, out byte attrValue);

        [DllImport("visa32.dll")]
        public static extern int viParseRsrcEx(int sesn, string desc, ref short intfType, ref short intfNum, StringBuilder rsrcClass, StringBuilder expandedUnaliasedName, StringBuilder aliasIfExists);

        [DllImport("visa32.dll")]
        public static extern int viClear(int vi);

        [DllImport("visa32.dll")]
        public static extern int viReadSTB(int vi, ref short status);

        [DllImport("visa32.dll")]
        public static extern int viRead(int vi, byte[] buffer, int count, out int retCount);

        [DllImport("visa32.dll")]
        public static extern int viWrite(int vi, byte[] buffer, int count, out int retCount);
    }

    /// <summary>
    /// The VISA attribute identifiers this library reads and sets.
    /// </summary>
    static class VisaAttributes
    {
        public const int VI_ATTR_TMO_VALUE = 0x3FFF001A;
        public const int VI_ATTR_TERMCHAR_EN = 0x3FFF0038;
        public const int VI_ATTR_SEND_END_EN = 0x3FFF0016;
    }
}
