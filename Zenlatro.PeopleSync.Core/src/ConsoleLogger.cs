/*
 * Writes status messages to the console, colored by kind, and mirrors each one to Serilog's static
 * logger at a matching level. The colored methods share one lock. This stops setting a color,
 * writing and resetting from different threads from interleaving and leaking a color onto another
 * thread's line.
 */
using Serilog;
using System;

namespace Zenlatro.PeopleSync.Core
{
    public static class ConsoleLogger
    {
        private static readonly object LockConsole = new object();
        /// <summary>
        /// Display information about normal messages
        /// </summary>
        /// <param name="msg">Information to display.</param>
        public static void ShowNormal(string msg)
        {
            // Takes no lock and changes no color, so the text appears in whatever color is
            // current.
            Console.WriteLine(msg);
            Log.Information(msg);
        }
        public static void ShowSuccess(string msg)
        {
            lock (LockConsole)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine(msg);
                Console.ResetColor();
                Log.Information(msg);
            }
        }
        public static void ShowWarning(string msg)
        {
            lock (LockConsole)
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.WriteLine(msg);
                Console.ResetColor();
                Log.Warning(msg);
            }
        }

        public static void ShowInfo(string msg)
        {
            lock (LockConsole)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                Console.WriteLine(msg);
                Console.ResetColor();
                Log.Information(msg);
            }
        }

        public static void ShowInfo(string[] messages)
        {
            lock (LockConsole)
            {
                Console.ForegroundColor = ConsoleColor.Cyan;
                foreach (var message in messages)
                {
                    Console.WriteLine(message);

                }
                Console.ResetColor();
                // The console gets one line per message, but the log gets a single comma-joined
                // entry. An empty array writes nothing to the console and logs an empty string.
                Log.Information(String.Join(",", messages));
            }
        }
        public static void ShowErrorWaitForResponse(string msg, bool waitForResponse)
        {
            lock (LockConsole)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine(msg);
                Console.ResetColor();
                Log.Error(msg);
                // When waiting, the lock is still held during ReadLine. Other threads' colored
                // output therefore blocks until the user presses Enter.
                if (!waitForResponse)
                    return;
                Console.WriteLine("Enter any key to continue.");
                Console.ReadLine();
            }
        }
        public static void ShowError(string msg)
        {
            ShowErrorWaitForResponse(msg, false);
        }
    }
}
