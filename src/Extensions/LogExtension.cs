/*
 * Adds Error overloads to ILog. When the FullLog setting is on, they write the full exception text
 * with its stack trace; otherwise they write only the message. The second overload also adds a
 * bracketed source prefix.
 */
using Get.Front.CaltaLin.Properties;
using Resto.Front.Api;
using System;

namespace Get.Front.CaltaLin.Extensions
{
    internal static class LogExtension
    {
        internal static void Error(this ILog log, Exception ex)
        {
            log.Error(Settings.Default.FullLog ? ex.ToString() : ex.Message);
        }

        internal static void Error(this ILog log, Exception ex, string source)
        {
            log.Error(Settings.Default.FullLog ? $"[{source}] - {ex}" : $"[{source}] - {ex.Message}");
        }
    }
}
