using System;

namespace DspDataModel
{
    public static class MessageLogger
    {
        /// <summary>
        /// Writes the message and the exception to the standard error stream.
        /// </summary>
        public static void Error(Exception exception, string message)
        {
            Console.Error.WriteLine($"{message}: {exception}");
        }
    }
}
