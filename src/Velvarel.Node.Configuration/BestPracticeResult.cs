/*
 * Holds one best-practice finding: a message, a numeric index and a must-fix flag. DisplayString
 * shows the message alone when the index is zero, otherwise formats the index and message through
 * a resource pattern.
 */
namespace Velvarel.Node.Configuration
{
    using System;
    using System.Globalization;
    using Velvarel.Node.Configuration.Properties;

    public class BestPracticeResult
    {
        public int Index { get; set; }

        public string Message { get; set; }

        public bool MustFix { get; set; }

        public string DisplayString
        {
            get
            {
                return Index == 0
                    ? Message
                    : string.Format(CultureInfo.CurrentCulture, Resources.BestPracticesResultNumericDisplay, Index, Message);
            }
        }
    }
}
