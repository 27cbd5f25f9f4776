/*
 * Writes the node section's source file and its raw XML to the log as one line, with secretKey
 * attribute values masked. A failure is logged and swallowed unless ExceptionUtil rates it fatal,
 * in which case it is rethrown.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using log4net;
using Velvarel.Core;

namespace Velvarel.Node
{
    internal static class LogHelper
    {
        private static String[] nodeSettingsDelims = new String[] { Environment.NewLine };

        /// <summary>
        /// logs the file location and the node settings being used.
        /// </summary>
        /// <param name="nodeSettings">NodeSetting object</param>
        /// <param name="log">log helper object</param>
        public static void LogNodeSettings(NodeSettings nodeSettings, ILog log)
        {
            if (nodeSettings == null || log == null)
            {
                return;
            }

            try
            {
                log.InfoFormat("Config file loaded from: {0}", nodeSettings.ElementInformation.Source);

                String data = nodeSettings.SectionInformation.GetRawXml();
                if (!String.IsNullOrEmpty(data))
                {
                    // Replaces the quoted value of any secretKey attribute, in any letter case and
                    // either quote style, with three asterisks, keeping the name and quotes. For
                    // example, secretKey = 'abc' becomes secretKey = '***'. The backreference
                    // requires the closing quote to match the opening one.
                    data = Regex.Replace(data, "(secretKey\\s*=\\s*)([\"'])[^\"']*\\2", "$1$2***$2", RegexOptions.IgnoreCase);
                    // Splitting on newlines drops blank lines, and trimming each piece joins the
                    // XML into one space-separated entry.
                    String[] lines = data.Split(nodeSettingsDelims, StringSplitOptions.RemoveEmptyEntries);
                    StringBuilder sb = new StringBuilder();
                    for (Int32 i = 0; i < lines.Length; i++)
                    {
                        sb.AppendFormat("{0} ", lines[i].Trim());
                    }
                    log.Info(sb);
                }
            }
            catch (Exception exception)
            {
                log.ErrorFormat("Caught exception logging node settings: {0}", Environment.NewLine + exception);

                if (ExceptionUtil.IsFatal(exception))
                {
                    throw;
                }
            }
        }
    }
}
