// Stand-in for the ChahoFW framework's Logger, which can't be had here: one line on the console a call.
using System;

namespace ChahoFW
{
    public static class Logger
    {
        public static void Debug(string message)
        {
            Write("DEBUG", message);
        }

        /// <summary>
        /// "Show" would also put the line on the machine's screen, which there is none of here.
        /// </summary>
        public static void DebugAndShow(string message)
        {
            Write("DEBUG", message);
        }

        public static void Error(string message)
        {
            Write("ERROR", message);
        }

        public static void Error(string message, Exception er)
        {
            Write("ERROR", message + ": " + er.Message);
        }

        private static void Write(string level, string message)
        {
            Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
        }
    }
}
