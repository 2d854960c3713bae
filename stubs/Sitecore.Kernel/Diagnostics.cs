// Stand-in for the host's diagnostics (Sitecore.Diagnostics): assertions throw the usual
// argument exceptions, and the log writes one line per message to standard error.
using System;

namespace Sitecore.Diagnostics
{
    public static class Assert
    {
        public static void ArgumentNotNull(object argument, string argumentName)
        {
            if (argument == null)
                throw new ArgumentNullException(argumentName);
        }

        public static void ArgumentNotNullOrEmpty(string argument, string argumentName)
        {
            if (argument == null)
                throw new ArgumentNullException(argumentName);
            if (argument.Length == 0)
                throw new ArgumentException("Empty strings are not allowed.", argumentName);
        }

        public static void ArgumentCondition(bool condition, string argumentName, string message)
        {
            if (!condition)
                throw new ArgumentException(message, argumentName);
        }

        public static void IsNotNullOrEmpty(string value, string message)
        {
            if (string.IsNullOrEmpty(value))
                throw new InvalidOperationException(message);
        }

        public static void IsNull(object value, string message)
        {
            if (value != null)
                throw new InvalidOperationException(message);
        }

        public static void IsTrue(bool condition, string message)
        {
            if (!condition)
                throw new InvalidOperationException(message);
        }
    }

    public static class Log
    {
        public static void Debug(string message) => Write("DEBUG", message, null, null);
        public static void Info(string message, object owner) => Write("INFO", message, null, owner);
        public static void Warn(string message, object owner) => Write("WARN", message, null, owner);
        public static void Warn(string message, Exception exception, object owner) => Write("WARN", message, exception, owner);
        public static void Error(string message, object owner) => Write("ERROR", message, null, owner);
        public static void Error(string message, Exception exception, object owner) => Write("ERROR", message, exception, owner);
        public static void Fatal(string message, object owner) => Write("FATAL", message, null, owner);
        public static void Fatal(string message, Exception exception, object owner) => Write("FATAL", message, exception, owner);

        /// <summary>
        /// Each message goes to standard error as one line, which the tests' Example collects as
        /// the host's log, unlike Sitecore, whose Log writes through log4net to its log files.
        /// </summary>
        private static void Write(string level, string message, Exception exception, object owner)
        {
            var line = level + " " + message + (owner == null ? string.Empty : " [" + owner.GetType().Name + "]");
            Console.Error.WriteLine(exception == null ? line : line + Environment.NewLine + exception);
        }
    }
}
