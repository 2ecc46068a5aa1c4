/*
 * Wraps log4net so callers can write at five severity levels through one shared object, with or
 * without naming a logger. A lazily created instance keeps a cache of ILog objects keyed by name.
 * The cache starts with a default logger named after the assembly title, or the assembly file name
 * when there is no title. Each level method picks a logger from the cache, adding it on first use.
 * It formats and writes the message only if that level is enabled, and returns whether it wrote.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using log4net.Core;
using log4net.Repository.Hierarchy;

namespace GenetecVideoManager.Utility
{
    public sealed class Logger
    {
        #region Fields
        /// <summary>
        /// Maps logger names to log4net loggers so that LogManager is asked for a given name only
        /// once per instance; the constructor adds the default entry that the level methods look up
        /// when no name is passed.
        /// </summary>
        readonly Dictionary<string, ILog> logs;
        /// <summary>
        /// Filled on the first read of Instance.
        /// </summary>
        static Logger instance;
        #endregion

        public enum EventType
        {
            Fatal,
            Error,
            Warning,
            Info,
            Debug
        }

        public Logger()
        {
            logs = new Dictionary<string, ILog>();
            this.logs.Add(GetAssemblyTitle, LogManager.GetLogger(GetAssemblyTitle));
        }

        /// <summary>
        /// Re-read through reflection on every access: a non-empty AssemblyTitle wins, otherwise
        /// the CodeBase file name without extension, e.g. a CodeBase ending in "/Tool.exe" gives
        /// "Tool".
        /// </summary>
        private static string GetAssemblyTitle
        {
            get
            {
                object[] assemblies = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(AssemblyTitleAttribute), false);
                if (assemblies.Length > 0)
                {
                    AssemblyTitleAttribute titleAttribute = (AssemblyTitleAttribute)assemblies[0];
                    if (titleAttribute.Title != "")
                    {
                        return titleAttribute.Title;
                    }
                }
                return System.IO.Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
            }
        }

        /// <summary>
        /// The first read creates the Logger and later reads return that same object.
        /// </summary>
        public static Logger Instance
        {
            get
            {
                if (instance == null) instance = new Logger();

                return instance;
            }
        }

        /// <summary>
        /// A null or empty logger name selects the default logger; any other name is looked up and,
        /// if absent, fetched from LogManager and cached. Because logger and ex come before the
        /// params array, positional format arguments need both passed first, e.g. Debug("Camera {0}
        /// offline", null, null, 7) writes "Camera 7 offline".
        /// </summary>
        public bool Debug(string what, string logger = null, Exception ex = null, params object[] formatArguments)
        {
            ILog log;
            if (string.IsNullOrEmpty(logger))
            {
               log = logs[GetAssemblyTitle];
            }
            else
            {
                if (logs.ContainsKey(logger))
                {
                    log = logs[logger];
                }
                else
                {
                    log = LogManager.GetLogger(logger);
                    logs.Add(logger, log);
                }
            }
            // Formatting happens only inside this check, so a disabled level costs no
            // string.Format call and returns false.
            if (log.IsDebugEnabled)
            {
                log.Debug(string.Format(what, formatArguments), ex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same lookup and caching as Debug, gated on log4net's Info level.
        /// </summary>
        public bool Info(string what, string logger = null, Exception ex = null, params object[] formatArguments)
        {
            ILog log; 
            if (string.IsNullOrEmpty(logger))
            {
                log = logs[GetAssemblyTitle];
            }
            else
            {
                if (logs.ContainsKey(logger))
                {
                    log = logs[logger];
                }
                else
                {
                    log = LogManager.GetLogger(logger);
                    logs.Add(logger, log);
                }
            }
            if (log.IsInfoEnabled)
            {
                log.Info(string.Format(what, formatArguments), ex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same lookup as Debug; writes through log4net's Warn level.
        /// </summary>
        public bool Warning(string what, string logger = null, Exception ex = null, params object[] formatArguments)
        {
            ILog log; 
            if (string.IsNullOrEmpty(logger))
            {
                log = logs[GetAssemblyTitle];
            }
            else
            {
                if (logs.ContainsKey(logger))
                {
                    log = logs[logger];
                }
                else
                {
                    log = LogManager.GetLogger(logger);
                    logs.Add(logger, log);
                }
            }
            if (log.IsWarnEnabled)
            {
                log.Warn(string.Format(what, formatArguments), ex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same lookup as Debug, gated on the Error level; the exception, if given, is passed to
        /// log4net beside the message.
        /// </summary>
        public bool Error(string what, string logger = null, Exception ex = null, params object[] formatArguments)
        {
            ILog log; 
            if (string.IsNullOrEmpty(logger))
            {
                log = logs[GetAssemblyTitle];
            }
            else
            {
                if (logs.ContainsKey(logger))
                {
                    log = logs[logger];
                }
                else
                {
                    log = LogManager.GetLogger(logger);
                    logs.Add(logger, log);
                }
            }
            if (log.IsErrorEnabled)
            {
                log.Error(string.Format(what, formatArguments), ex);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Same lookup as Debug, gated on the Fatal level, the most severe of the five.
        /// </summary>
        public bool Fatal(string what, string logger = null, Exception ex = null, params object[] formatArguments)
        {
            ILog log;
            if (string.IsNullOrEmpty(logger))
            {
                log = logs[GetAssemblyTitle];
            }
            else
            {
                if (logs.ContainsKey(logger))
                {
                    log = logs[logger];
                }
                else
                {
                    log = LogManager.GetLogger(logger);
                    logs.Add(logger, log);
                }
            }
            if (log.IsFatalEnabled)
            {
                log.Fatal(string.Format(what, formatArguments), ex);
                return true;
            }
            return false;
        }
        
    }
}
