/*
 * Wraps the WiX bootstrapper Engine with helpers for logging at a default level, reading string
 * and version variables with fallbacks, and tracing the calling method with its thread and
 * argument values. The Log overloads all end in Engine.Log, and LogMethod builds its message and
 * then hands it to the single-string overload.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using LogLevel = Microsoft.Tools.WindowsInstallerXml.Bootstrapper.LogLevel;

namespace Alrinor.Setup.Clm.Mba.Extensions
{
    internal static class EngineExtensions
    {
        #region Private Constants

        /// <summary>
        /// Used by every overload here that takes no explicit level, LogMethod included.
        /// </summary>
        private const LogLevel DefaultLogLevel = LogLevel.Standard;

        #endregion Private Constants

        #region Internal Methods

        public static void Log(this Engine engine, LogLevel logLevel, string format, params object[] args)
        {
            // A format such as "{0} of {1}" given only one argument makes string.Format throw, so
            // placeholders must match args.
            engine.Log(logLevel, string.Format(format, args: args));
        }

        public static void Log(this Engine engine, string format, params object[] args)
        {
            Log(engine, logLevel: DefaultLogLevel, format: format, args: args);
        }

        public static void Log(this Engine engine, string logMessage)
        {
            // The message is passed unformatted, so braces in it need no escaping, unlike the
            // format overloads.
            engine.Log(level: DefaultLogLevel, message: logMessage);
        }

        public static string FormatStringVariable(this Engine engine, string variableName)
        {
            // A missing variable gives an empty string instead of throwing, and an empty value
            // skips FormatString.
            if (!engine.StringVariables.Contains(variableName)) { return string.Empty; }

            string stringVariable = engine.StringVariables[variableName];

            return string.IsNullOrEmpty(stringVariable) ? string.Empty : engine.FormatString(stringVariable);
        }

        public static string GetStringVariable(this Engine engine, string variableName, string defaultValue = null)
        {
            // Only an absent variable falls back; a null default becomes an empty string.
            return engine.StringVariables.Contains(variableName) ? engine.StringVariables[variableName] : defaultValue ?? string.Empty;
        }

        public static Version GetVersion(this Engine engine, string variableName, Version defaultValue = null)
        {
            // Unlike GetStringVariable, a null default stays null, so callers must handle a null
            // Version.
            return engine.VersionVariables.Contains(variableName) ? engine.VersionVariables[variableName] : defaultValue;
        }

        [DebuggerStepThrough]
        public static void LogMethod(this Engine engine, object args = null)
        {
            // Frame 0 is LogMethod itself, so frame 1 is the method that called it.
            MethodBase callingMethodBase = new StackTrace().GetFrame(index: 1).GetMethod();

            string dispatcher = string.Empty;
            // With no WPF application yet, the dispatcher suffix stays empty.
            if (Application.Current != null)
            {
                dispatcher = Application.Current.Dispatcher.CheckAccess() ? " / Dispatcher" : string.Empty;
            }

            // Yields, for example, "Ns.Type.Method (Thread: 5 / Dispatcher)" when called on the UI
            // thread.
            string logMessage = string.Format("{0}.{1} (Thread: {2}{3})",
                callingMethodBase.DeclaringType, callingMethodBase.Name, Thread.CurrentThread.ManagedThreadId, dispatcher);

            if (args != null)
            {
                Type argsType = args.GetType();
                if (argsType.IsEnum || argsType.IsPrimitive)
                {
                    // Enums log their case name and primitives use ToString with the current
                    // culture, unlike the invariant culture used for properties below.
                    logMessage += string.Format("\r\n{0}: {1}", argsType.Name, argsType.IsEnum ? argsType.GetEnumName(args) : args.ToString());
                }
                else
                {
                    foreach
                    (
                        PropertyInfo property in // all public properties that we can get
                            argsType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.GetProperty))
                    {
                        // Each public instance property goes on its own tab-indented line.
                        logMessage += string.Format(CultureInfo.InvariantCulture, "\r\n\t{0}: {1}",
                            property.Name, property.GetValue(args, null));
                    }
                }
            }

            engine.Log(logMessage);
        }

        #endregion Internal Methods
    }
}
