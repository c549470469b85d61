/*
 * Echoes text to the console only when the process runs interactively; otherwise the text is
 * discarded.
 */
using System;

namespace BRATEVEL.BTD200_Common
{
    internal static class RunAsApp
    {
        public static void WriteLine(string ALine)
        {
            if (Environment.UserInteractive) Console.WriteLine(ALine);
        }

        public static void Write(string ALine)
        {
            if (Environment.UserInteractive) Console.Write(ALine);
        }
    }
}
