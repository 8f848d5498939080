// Stand-in for the processor SDK's console: a line printed here goes to standard output.
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        private static readonly object ConsoleLock = new object();

        public static void PrintLine(string message)
        {
            lock (ConsoleLock)
            {
                Console.WriteLine(message);
            }
        }
    }
}
