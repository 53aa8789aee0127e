using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ValdaZa.Core.Framework
{
    public static class ECUtil
    {
        /// <summary>
        /// One Random per thread because Random is not thread-safe; it is created lazily because a
        /// ThreadStatic initializer would run on one thread only.
        /// </summary>
        [ThreadStatic]
        private static Random _random;

        public static string FormatString(string format, params object[] args)
        {
            return format.vFormat(args);
        }

        public static string BuildString(params object[] values)
        {
            return string.Concat(values);
        }

        public static string JoinString(string separator, params object[] values)
        {
            return string.Join(separator, values);
        }

        public static byte HexToByte(char high, char low)
        {
            // Example: ('a', 'F') gives 0xAF = 175. Any non-hex character throws FormatException.
            return (byte)((HexValue(high) << 4) | HexValue(low));
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            throw new FormatException("Invalid hex digit: " + c);
        }

        public static char IntToHex(int value)
        {
            // Only the low four bits count: 26 (0x1A) gives 'A'.
            return "0123456789ABCDEF"[value & 0x0F];
        }

        public static string MakeKey32()
        {
            // "N" yields 32 hex digits with no hyphens.
            return Guid.NewGuid().ToString("N");
        }

        public static int RandomNext(int minValue, int maxValue)
        {
            if (_random == null)
                _random = new Random(Guid.NewGuid().GetHashCode());
            // maxValue is exclusive.
            return _random.Next(minValue, maxValue);
        }
    }

    public static class ECConst
    {
        public static readonly Encoding ANSIEncoding = Encoding.Default;
        /// <summary>
        /// "\r\n" is tried first, so a CRLF pair counts as one line break.
        /// </summary>
        public static readonly Regex CRLF = new Regex(@"\r\n|\r|\n", RegexOptions.Compiled);
        public static readonly byte[] EmptyByteArray = new byte[0];

        public static class ControlCharacter
        {
            public const char Lf = '\n';
        }
    }

    public static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentProcessId();

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern uint GetModuleFileName(IntPtr module, StringBuilder fileName, int size);
    }
}
