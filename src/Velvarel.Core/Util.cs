using Velvarel.Core.Diagnostics;
using Velvarel.Core.Exceptions;
using Velvarel.Core.Stats;
using log4net;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Velvarel.Core
{
    public static class Util
    {
        /// <summary>
        /// 1 KB = 1024 bytes
        /// </summary>
        public const int KB = 1024;
        /// <summary>
        /// 1 Kb = 1000 bytes
        /// </summary>
        public const int Kb = 1000;
        /// <summary>
        /// 1 MB = 1048576 bytes
        /// </summary>
        public const int MB = 1048576;
        /// <summary>
        /// 1 Mb = 1000000 bytes
        /// </summary>
        public const int Mb = 1000000;
        /// <summary>
        /// 1 Gb = 1000000000 bytes
        /// </summary>
        public const int Gb = 1000000000;
        /// <summary>
        /// 1 GB = 1073741824 bytes
        /// </summary>
        public const long GB = 1073741824;
        /// <summary>
        /// 1 TB = 1099511627776 bytes
        /// </summary>
        public const long TB = 1099511627776;
        /// <summary>
        /// 1 PB = 1125899906842624 bytes
        /// </summary>
        public const long PB = 1125899906842624;
        /// <summary>
        /// 1 EB = 1152921504606846976 bytes
        /// </summary>
        public const long EB = 1152921504606846976;

        /// <summary>
        /// Splits /proc/self/stat in CountThreads.
        /// </summary>
        private static readonly char[] Splitters = new char[] { ' ' };
        private static readonly ILog Log = LogManager.GetLogger(typeof(Util));
        public static Action<Type, Exception> StageExceptionHandler { get; set; }
        /// <summary>
        /// Throws an assert error for Debug builds.
        /// </summary>
        /// <param name="condition">The condition.</param>
        /// <param name="message">The message.</param>
        [Conditional("DEBUG")]
        public static void Assert(bool condition, string message = null)
        {
            // Conditional("DEBUG") removes the whole call, argument evaluation included, unless
            // the caller is built with DEBUG.
            if (!condition)
            {
                try
                {
                    // Any exception from Break is ignored.
                    Debugger.Break();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Converts an unsigned long to a string.
        /// </summary>
        /// <param name="identifier">The unsigned long value.</param>
        /// <returns>The string value.</returns>
        public static string ULongToString(ulong identifier)
        {
            // D20 pads to 20 digits, the width of ulong.MaxValue. So 42 gives
            // "00000000000000000042", and the strings sort in the same order as the numbers.
            return identifier.ToString("D20");
        }

        /// <summary>
        /// Converts byte array to string.
        /// </summary>
        /// <param name="bytes">The byte array.</param>
        /// <returns>The string representation of the byte array.</returns>
        public static string ByteArrayToString(byte[] bytes)
        {
            // Null gives the same empty string as an empty array.
            if (bytes == null)
                return String.Empty;

            char[] hexValues = new char[bytes.Length * 2];
            for (int iter = 0; iter < bytes.Length; ++iter)
            {
                byte hex = (byte)(bytes[iter] >> 4);
                // ASCII: 0x30 plus 0..9 gives '0'..'9', and 0x37 plus 10..15 gives 'A'..'F'. So
                // {0x1F, 0xA0} gives "1FA0" in upper case.
                hexValues[iter * 2] = (char)(hex > 9 ? hex + 0x37 : hex + 0x30);
                hex = (byte)(bytes[iter] & 0xF);
                hexValues[iter * 2 + 1] = (char)(hex > 9 ? hex + 0x37 : hex + 0x30);
            }
            return new string(hexValues);
        }

        /// <summary>
        /// Retrieves the current assembly copyright information.
        /// </summary>
        /// <returns></returns>
        public static string GetAssemblyCopyright()
        {
            return Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyCopyrightAttribute), false).Cast<AssemblyCopyrightAttribute>().Single().Copyright;
        }

        /// <summary>
        /// Retrieves the current assebmly version information.
        /// </summary>
        /// <param name="version">The short version.</param>
        /// <param name="versionLong">The long version.</param>
        public static void GetAssemblyVersion(out Version version, out string versionLong)
        {
            // Uses the calling assembly, not this one, so each caller gets its own version.
            Assembly assembly = Assembly.GetCallingAssembly();
            version = assembly.GetName().Version;
            versionLong = string.Empty;
            // versionLong stays empty when there is no informational version attribute.
            var pathArray = assembly.GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false);
            if (pathArray.Length > 0)
            {
                var fileinfo = (AssemblyInformationalVersionAttribute)pathArray[0];
                versionLong = fileinfo.InformationalVersion;
            }
        }

        /// <summary>
        /// Converts a hex string to a byte array.
        /// </summary>
        /// <param name="s">The string.</param>
        /// <returns>Byte array.</returns>
        public static byte[] StringToByteArray(string s)
        {
            // With an odd length the last character is dropped. A non-hex pair throws
            // FormatException.
            int numbers = s.Length / 2;
            byte[] barray = new byte[numbers];
            for (int i = 0; i < numbers; ++i)
                barray[i] = byte.Parse(s.Substring(2 * i, 2), NumberStyles.HexNumber);
            return barray;
        }

        /// <summary>
        /// Attempts to convert a hex string to a byte array.
        /// </summary>
        /// <param name="s">The string.</param>
        /// <param name="bytes">The generated output byte array.</param>
        /// <returns>True if succeeded, false otherwise.</returns>
        public static bool TryStringToByteArray(string s, out byte[] bytes)
        {
            bytes = null;

            // Odd length fails here. On every failure bytes stays null.
            if ((s.Length % 2) == 1)
                return false;

            int numbers = s.Length / 2;
            byte[] barray = new byte[numbers];
            for (int i = 0; i < numbers; ++i)
            {
                byte b;
                if (!byte.TryParse(s.Substring(2 * i, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b))
                    return false;

                barray[i] = b;
            }

            bytes = barray;
            return true;
        }

        /// <summary>
        /// Compares two byte arrays for equality.
        /// </summary>
        /// <param name="a">The first array.</param>
        /// <param name="b">The second array.</param>
        /// <returns>True if equal, false otherwise.</returns>
        public static bool ArrayEquals(byte[] a, byte[] b)
        {
            // Null never equals anything, not even another null.
            if (a == null || b == null)
                return false;

            if (a.Length != b.Length)
                return false;

            for (int i = 0; i < a.Length; ++i)
            {
                if (a[i] != b[i])
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns a randomly generated sequence of bytes of the specified length.
        /// </summary>
        /// <param name="count">The requested length of the sequence.</param>
        /// <returns>The randomly generated sequence.</returns>
        public static byte[] RandomBytes(int count)
        {
            RandomNumberGenerator random = RandomNumberGenerator.Create();
            byte[] bytes = new byte[count];
            random.GetBytes(bytes);
            return bytes;
        }

        /// <summary>
        /// Converts a list of entries to a string.
        /// </summary>
        /// <param name="list">The list.</param>
        /// <param name="separator">Default separator is space.</param>
        /// <returns>The string.</returns>
        public static string ListToString<T>(IEnumerable<T> list, char separator = ' ')
        {
            StringBuilder sb = new StringBuilder();
            sb.Append('[');
            foreach (T t in list)
            {
                sb.Append(t);
                sb.Append(separator);
            }

            // This drops the trailing separator: {1, 2} gives "[1 2]". An empty list leaves just
            // "[" and gives "[]".
            if (sb.Length > 1)
                sb.Length -= 1;

            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Converts string into an array of bytes.
        /// </summary>
        /// <param name="s">The string.</param>
        /// <returns>Byte array.</returns>
        public static byte[] StringBytes(string s)
        {
            // A null string throws ArgumentNullException.
            return Encoding.UTF8.GetBytes(s);
        }

        /// <summary>
        /// Generates an error log message from the exception and an additional caller stack.
        /// </summary>
        /// <param name="exception">The exception.</param>
        /// <param name="message">Message, optionally containing format placeholders.</param>
        /// <param name="messageArguments">Arguments for the format placeholders.</param>
        /// <returns>Log string.</returns>
        public static string GetExceptionLogWithCallerStack(Exception exception, string message, params object[] messageArguments)
        {
            // message must be a valid format string even without arguments, because string.Format
            // parses its braces. StackTrace(1, true) skips this method's own frame and includes
            // file and line data when symbols exist.
            return string.Format(message, messageArguments) + Environment.NewLine +
                exception.Message + Environment.NewLine +
                new StackTrace(1, true);
        }

        /// <summary>
        /// Converts the total size in bytes to megabytes per second.
        /// </summary>
        /// <param name="totalTimeInMilliSeconds">The duration.</param>
        /// <param name="totalSizeInBytes">The size.</param>
        /// <returns>In megabytes per second.</returns>
        public static double ToMegaBytesPerSecond(double totalTimeInMilliSeconds, long totalSizeInBytes)
        {
            // Each step divides by 1024: 1048576 bytes in 1000 ms is 1.0 MB/s.
            return ToKiloBytesPerSecond(totalTimeInMilliSeconds, totalSizeInBytes) / 1024;
        }

        /// <summary>
        /// Converts the total size in bytes to megabits per second.
        /// </summary>
        /// <param name="totalTimeInMilliSeconds">The duration.</param>
        /// <param name="totalSizeInBytes">The size.</param>
        /// <returns>In megabits per second.</returns>
        public static double ToMegaBitsPerSecond(double totalTimeInMilliSeconds, long totalSizeInBytes)
        {
            // Multiplies bits by 8, then divides by 1024 twice: 1048576 bytes in 1000 ms gives
            // 8.0.
            return ToKiloBitsPerSecond(totalTimeInMilliSeconds, totalSizeInBytes) / 1024;
        }

        /// <summary>
        /// Converts the total size in bytes to kilobytes per second.
        /// </summary>
        /// <param name="totalTimeInMilliSeconds">The duration.</param>
        /// <param name="totalSizeInBytes">The size.</param>
        /// <returns>In kilobytes per second.</returns>
        public static double ToKiloBytesPerSecond(double totalTimeInMilliSeconds, long totalSizeInBytes)
        {
            return ToBytesPerSecond(totalTimeInMilliSeconds, totalSizeInBytes) / 1024;
        }

        /// <summary>
        /// Converts the total size in bits to kilobits per second.
        /// </summary>
        /// <param name="totalTimeInMilliSeconds">The duration.</param>
        /// <param name="totalSizeInBytes">The size.</param>
        /// <returns>In kilobits per second.</returns>
        public static double ToKiloBitsPerSecond(double totalTimeInMilliSeconds, long totalSizeInBytes)
        {
            return ToBitsPerSecond(totalTimeInMilliSeconds, totalSizeInBytes) / 1024;
        }

        /// <summary>
        /// Converts the total size in bytes to bytes per second.
        /// </summary>
        /// <param name="totalTimeInMilliSeconds">The duration.</param>
        /// <param name="totalSizeInBytes">The size.</param>
        /// <returns>In bytes per second.</returns>
        public static double ToBytesPerSecond(double totalTimeInMilliSeconds, long totalSizeInBytes)
        {
            // Converts milliseconds to seconds: 5000 bytes in 2000 ms is 2500 bytes/s. A zero time
            // gives infinity, or NaN when the size is also zero.
            return totalSizeInBytes * 1000.0 / totalTimeInMilliSeconds;
        }

        /// <summary>
        /// Converts the total size in bytes to bits per second.
        /// </summary>
        /// <param name="totalTimeInMilliSeconds">The duration.</param>
        /// <param name="totalSizeInBytes">The size.</param>
        /// <returns>In bits per second.</returns>
        public static double ToBitsPerSecond(double totalTimeInMilliSeconds, long totalSizeInBytes)
        {
            return ToBytesPerSecond(totalTimeInMilliSeconds, totalSizeInBytes) * 8;
        }

        /// <summary>
        /// Converts size to its string representation.
        /// </summary>
        /// <param name="size">The input size.</param>
        /// <returns>Size string.</returns>
        public static string GetSizeString(ulong size)
        {
            return GetSizeString((long)size, true);
        }

        /// <summary>
        /// Converts size to its string representation.
        /// </summary>
        /// <param name="size">The input size.</param>
        /// <returns>Size string.</returns>
        public static string GetSizeString(long size)
        {
            return GetSizeString(size, true);
        }

        /// <summary>
        /// Converts size to its string representation.
        /// </summary>
        /// <param name="size">The input size.</param>
        /// <param name="useDecimals">True if decimals should be used for precision, false otherwise.</param>
        /// <returns>>Size string.</returns>
        public static string GetSizeString(ulong size, bool useDecimals)
        {
            return GetSizeString((long)size, useDecimals);
        }

        /// <summary>
        /// Converts size to its string representation.
        /// </summary>
        /// <param name="size">The input size.</param>
        /// <param name="useDecimals">True if decimals should be used for precision, false otherwise.</param>
        /// <returns>Size string.</returns>
        public static string GetSizeString(long size, bool useDecimals)
        {
            // F gives two decimals in the current culture: 1536 bytes reads "1.50 KB", and without
            // decimals "1.5 KB".
            string format = useDecimals ? "{1:F} {0}" : "{1} {0}";

            // Zero reads "0 KB". Sizes from 1 to 1023 bytes, and negative sizes, read "< 1 KB".
            if (size == 0)
                return string.Format("{0} KB", size);

            if (size < KB)
                return "< 1 KB";

            if (size < MB)
                return string.Format(format, "KB", size / (double)KB);

            if (size < GB)
                return string.Format(format, "MB", size / (double)MB);

            if (size < TB)
                return string.Format(format, "GB", size / (double)GB);

            if (size < PB)
                return string.Format(format, "TB", size / (double)TB);

            // Everything from 1 PB up stays in PB; there is no EB step.
            return string.Format(format, "PB", size / (double)PB);
        }

        /// <summary>
        /// Gets the throughput based on the units for bits (kbps, mbps, gbps).
        /// </summary>
        /// <param name="throughput">The throughput in bps.</param>
        /// <returns>The formatted throughput string.</returns>
        public static string GetThroughputString(double throughput)
        {
            // Uses decimal steps, unlike GetSizeString: 2500000 bps reads "2.50 Mbps", and 999999
            // bps reads "1000.00 Kbps".
            if (throughput < Mb)
                return string.Format("{0:F} Kbps", throughput / Kb);
            else if (throughput < Gb)
                return string.Format("{0:F} Mbps", throughput / Mb);
            else
                return string.Format("{0:F} Gbps", throughput / Gb);
        }

        /// <summary>
        /// Wraps the specified byte array into the specified size so
        /// that the result is XORed until the original array is exhausted.
        /// </summary>
        /// <param name="original">The original byte array.</param>
        /// <param name="wrapSize">The wrap size.</param>
        /// <returns></returns>
        public static byte[] WrapWithXor(byte[] original, uint wrapSize)
        {
            // Folds original into wrapSize bytes: five bytes into two give {b0^b2^b4, b1^b3}.
            // Positions never reached stay zero. A wrapSize of 0 throws as soon as original has a
            // byte.
            byte[] wrapped = new byte[wrapSize];
            uint i = 0;
            foreach (byte b in original)
            {
                wrapped[i++] ^= b;
                if (i == wrapSize)
                    i = 0;
            }

            return wrapped;
        }

        /// <summary>
        /// Hashes and wraps the specified string.
        /// </summary>
        /// <param name="text">The text.</param>
        /// <param name="wrapSize">Size of the wrap.</param>
        /// <returns>Hashed and wrapped string.</returns>
        public static byte[] HashAndWrap(this string text, uint wrapSize)
        {
            // The checksum of the text's UTF-8 bytes, folded to wrapSize bytes.
            return WrapWithXor(CryptoUtil.GetChecksumSHA1(StringBytes(text)), wrapSize);
        }

        /// <summary>
        /// Executes and log any exceptions (unless fatal).
        /// </summary>
        /// <param name="action">The action.</param>
        /// <param name="logWarning">Whether to log an exception in WARN. Otherwise logs INFO.</param>
        public static void SafeExecute(Action action, bool logWarning = true)
        {
            try
            {
                action.Invoke();
            }
            catch (Exception ex)
            {
                // Exceptions that ExceptionUtil deems fatal still propagate. All others are
                // swallowed here.
                if (ExceptionUtil.IsFatal(ex))
                    throw;

                if (logWarning)
                    Log.WarnFormat("Error executing action. {0}", ex);
            }
        }

        /// <summary>
        /// Gets the number of set flags.
        /// </summary>
        /// <param name="flagsValue">The flags.</param>
        /// <returns>The number of set flags.</returns>
        public static int CountSetFlags(long flagsValue)
        {
            int count = 0;

            while (flagsValue != 0)
            {
                // Each pass clears the lowest set bit, so 0b1011 takes three passes. A negative
                // value counts its sign bit too: -1 gives 64.
                flagsValue &= (flagsValue - 1);
                count++;
            }

            return count;
        }

        /// <summary>
        /// Determines whether this enum has flag.
        /// </summary>
        /// <param name="value">The enum value.</param>
        /// <param name="flag">The enum flag.</param>
        /// <returns>
        /// <c>true</c> if has flag; otherwise, <c>false</c>.
        /// </returns>
        public static bool HasFlag(this Enum value, Enum flag)
        {
            ulong _flag = Convert.ToUInt64(flag);
            // A zero flag always matches. Both values go through ulong, so enums of any underlying
            // type compare by bits.
            return ((Convert.ToUInt64(value) & _flag) == _flag);
        }

        /// <summary>
        /// Counts the threads in the current process.
        /// </summary>
        /// <returns>The thread count.</returns>
        public static int CountThreads()
        {
            // On Linux the thread count comes from /proc instead of from Process.
            if (MonoUtil.OS == OS.Linux)
            {
                // workaround for mono issue (http://bugzilla.xamarin.com/show_bug.cgi?id=10147)
                string content;
                using (StreamReader reader = new StreamReader("/proc/self/stat"))
                {
                    content = reader.ReadToEnd();
                }

                string[] values = content.Split(Splitters, StringSplitOptions.RemoveEmptyEntries);
                // Index 19 is the twentieth field, num_threads, in the proc stat layout.
                return Int32.Parse(values[19]);
            }
            else
            {
                return Process.GetCurrentProcess().Threads.Count;
            }
        }

        /// <summary>
        /// Lists the property values for a given object.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="objectToList">The object to list.</param>
        /// <returns>A listing of the property values.</returns>
        public static string ListPropertyValues<T>(T objectToList)
        {
            StringBuilder output = new StringBuilder();
            // Uses the runtime type, so a derived type's properties appear even when T is a base
            // type. Each one is written as "name=value;". With no public properties the result is
            // "[No properties found.]".
            PropertyInfo[] propertyInfo = objectToList.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
            if (propertyInfo.Length.Equals(0))
            {

                output.Append("No properties found.");
            }
            foreach (PropertyInfo info in propertyInfo)
            {
                string name = info.Name;
                object value = info.GetValue(objectToList, null);
                output.AppendFormat("{0}={1};", name, value);
            }

            return string.Format("[{0}]", output);
        }

        /// <summary>
        /// Gets the description of pass in Enum.
        /// </summary>
        /// <param name="value">The Enum value.</param>
        /// <returns>The description defined in the Enum value.</returns>
        public static string GetEnumDescription(Enum value)
        {
            // Looks up the enum field named by the value. Its Description attribute, when present,
            // takes the place of the name.
            FieldInfo fieldInfo = value.GetType().GetField(value.ToString());
            DescriptionAttribute[] attributes = (DescriptionAttribute[])fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);

            if (attributes != null && attributes.Length > 0)
                return attributes[0].Description;
            else
                return value.ToString();
        }

        /// <summary>
        /// Disposes and releases the specified IDisposable reference atomically.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="disposable">The reference to the <see cref="System.IDisposable"/> object.</param>
        public static void DisposeAndRelease<T>([SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "we allow nulls at this level")]ref T disposable)
            where T : class, IDisposable
        {
            // Exchange hands the reference to only one caller. Concurrent calls therefore dispose
            // it once and leave the field null.
            var toDispose = Interlocked.Exchange<T>(ref disposable, null);

            if (toDispose != null)
                toDispose.Dispose();
        }

        /// <summary>
        /// Converts a UTC time stamp to human readable string.
        /// </summary>
        /// <param name="dateTimeUtc">The time stamp.</param>
        /// <returns>Human readable time.</returns>
        public static string TimeSinceUtc(DateTime dateTimeUtc)
        {
            TimeSpan ts = DateTime.UtcNow - dateTimeUtc;
            // Differences under 5 seconds, timestamps in the future included, read "just now".
            if (ts < TimeSpan.FromSeconds(5))
                return ("just now");

            if (ts < TimeSpan.FromMinutes(1))
                return TimeSince(ts.TotalSeconds, "second", "seconds");

            if (ts < TimeSpan.FromHours(1))
                return TimeSince(ts.TotalMinutes, "minute", "minutes");

            if (ts < TimeSpan.FromDays(1))
                return TimeSince(ts.TotalHours, "hour", "hours");

            return TimeSince(ts.TotalDays, "day", "days");
        }

        private static string TimeSince(double duration, string singular, string plural)
        {
            // Floors the value: 119 seconds reads "1 minute ago", and 90 minutes reads "1 hour
            // ago".
            int d = (int)Math.Floor(duration);
            return string.Format(CultureInfo.InvariantCulture, "{0} {1} ago", d, d == 1 ? singular : plural);
        }
    }
}
