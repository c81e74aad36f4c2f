/*
 * Internal entry points for the library's own messages; both overloads have empty bodies and
 * ignore their arguments.
 */
using System;
using System.Runtime.CompilerServices;

namespace QLog
{
    internal static class QLogLog
    {

        internal static void Log(string message)
        {
        }

        internal static void Log(Exception ex, string message = null)
        {
        }

    }
}
