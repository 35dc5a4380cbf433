// Stand-in for the diagnostics logger that the search indexer host provides: writes each line to
// standard error.
namespace ArchestrA.Diagnostics
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Writes log lines to standard error; custom lines go out under the name of their flag.
    /// </summary>
    public static class Logger
    {
        private static readonly List<string> flagNames = new List<string>();

        /// <summary>
        /// Registers a named custom flag and returns its cookie; the same name gives the same cookie.
        /// </summary>
        /// <param name="name">The name of the flag.</param>
        /// <returns>The cookie, starting at 1.</returns>
        public static int LogRegisterCustomFlag(string name)
        {
            lock (Logger.flagNames)
            {
                if (!Logger.flagNames.Contains(name))
                {
                    Logger.flagNames.Add(name);
                }

                return Logger.flagNames.IndexOf(name) + 1;
            }
        }

        /// <summary>
        /// Writes a line under the flag of the cookie; a cookie never registered has no flag, so the
        /// line is dropped.
        /// </summary>
        /// <param name="cookie">The cookie of a registered flag.</param>
        /// <param name="message">The message.</param>
        public static void LogCustom(int cookie, string message)
        {
            string name;
            lock (Logger.flagNames)
            {
                if (cookie < 1 || cookie > Logger.flagNames.Count)
                {
                    return;
                }

                name = Logger.flagNames[cookie - 1];
            }

            Console.Error.WriteLine($"{name}: {message}");
        }

        /// <summary>
        /// Writes a start or stop line.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void LogStartStop(string message)
        {
            Console.Error.WriteLine($"StartStop: {message}");
        }

        /// <summary>
        /// Writes an error line.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void LogError(string message)
        {
            Console.Error.WriteLine($"Error: {message}");
        }

        /// <summary>
        /// Writes a warning line.
        /// </summary>
        /// <param name="message">The message.</param>
        public static void LogWarning(string message)
        {
            Console.Error.WriteLine($"Warning: {message}");
        }
    }
}
