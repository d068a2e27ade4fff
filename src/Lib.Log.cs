/*
 * Writes log messages to one NLog file per module name, building that module's file target the
 * first time the name is logged to and then caching its logger. Each level method builds a
 * pipe-separated line of domain name, timestamp, four-digit thread id, level name and message, and
 * passes it with any exception to the cached logger. Init must run before a module's first
 * message, because the root folder and the async choice are read only when that module's target is
 * built. Flush and Dispose act on the whole LogManager, not on one module.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text;
using System.Threading;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using LogLevel = NLog.LogLevel;

namespace Lib.Log
{
    public static class Logger
    {
        /// <summary>
        /// Defaults to the per-user folder from GetUserPath. Init can replace it, but targets
        /// already built keep their earlier path.
        /// </summary>
        private static string LogRoot;

        private static readonly ConcurrentDictionary<string, NLog.Logger> _dictionaryLog;
        private static readonly string _userDomainName;
        private static bool _isAsync;
        /// <summary>
        /// Serialises the check-then-add sequence on the shared NLog configuration in CreateLogger.
        /// </summary>
        private static readonly object _lock;

        static Logger()
        {
            LogRoot = GetUserPath();
            _dictionaryLog = new ConcurrentDictionary<string, NLog.Logger>();
            _userDomainName = Environment.UserDomainName;
            _lock = new object();
            // Starting from an empty configuration means only the rules added by CreateLogger
            // route any messages.
            LogManager.Configuration = new LoggingConfiguration();
        }

        public static void Init(string path, bool isAsync = true)
        {
            LogRoot = path;
            _isAsync = isAsync;
        }

        public static void Fatal(string moduleName, string msg, Exception ex = null)
        {
            // The null-conditional drops the message silently when CreateLogger failed and
            // returned null.
            GetLogger(moduleName)
                ?.Fatal(ex,
                    $"{_userDomainName}|{DateTime.Now:yyyy-MM-dd HH:mm:ss fffff}|{Thread.CurrentThread.ManagedThreadId:D4}|Fatal|{msg}");
        }

        public static void Error(string moduleName, string msg, Exception ex = null)
        {
            GetLogger(moduleName)
                ?.Error(ex,
                    $"{_userDomainName}|{DateTime.Now:yyyy-MM-dd HH:mm:ss fffff}|{Thread.CurrentThread.ManagedThreadId:D4}|Error|{msg}");
        }

        public static void Info(string moduleName, string msg, Exception ex = null)
        {
            GetLogger(moduleName)
                ?.Info(ex,
                    $"{_userDomainName}|{DateTime.Now:yyyy-MM-dd HH:mm:ss fffff}|{Thread.CurrentThread.ManagedThreadId:D4}|Info|{msg}");
        }

        public static void Warning(string moduleName, string msg, Exception ex = null)
        {
            GetLogger(moduleName)
                ?.Warn(ex,
                    $"{_userDomainName}|{DateTime.Now:yyyy-MM-dd HH:mm:ss fffff}|{Thread.CurrentThread.ManagedThreadId:D4}|Warning|{msg}");
        }

        public static void Debug(string moduleName, string msg, Exception ex = null)
        {
            GetLogger(moduleName)
                ?.Debug(ex,
                    $"{_userDomainName}|{DateTime.Now:yyyy-MM-dd HH:mm:ss fffff}|{Thread.CurrentThread.ManagedThreadId:D4}|Debug|{msg}");
        }

        private static NLog.Logger GetLogger(string moduleName)
        {
            // Two threads can both miss here and both call CreateLogger. The target-name check
            // under the lock adds the target only once, and TryAdd keeps the first logger. A null
            // result is never cached, so a later call tries again.
            if (_dictionaryLog.TryGetValue(moduleName, out var res)) return res;
            res = CreateLogger(moduleName);
            if (res != null) _dictionaryLog.TryAdd(moduleName, res);

            return res;
        }

        public static void Dispose()
        {
            // Flushing first lets queued or buffered events reach the files before Shutdown closes
            // the targets.
            Flush();
            LogManager.Shutdown();
        }

        public static void Flush()
        {
            LogManager.Flush();
        }

        public static string GetUserPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Simplylive");
        }

        internal static NLog.Logger CreateLogger(string moduleName)
        {
            try
            {
                lock (_lock)
                {
                    if (LogManager.Configuration != null)
                    {
                        // If a target with this name already exists, no rule is added and the
                        // existing named logger is returned.
                        if (LogManager.Configuration.FindTargetByName(moduleName) == null)
                        {
                            // 10485760 bytes is 10 MiB. Past that size the file is archived, and
                            // at most five archives are kept. The file name is the bare module
                            // name with no extension added.
                            var target = new FileTarget(moduleName)
                            {
                                FileName = Path.Combine(LogRoot, moduleName),
                                ArchiveAboveSize = 10485760,
                                MaxArchiveFiles = 5,
                                Layout = "${message} ${exception:format=toString,Data}",
                                Encoding = Encoding.UTF8,
                                KeepFileOpen = true
                            };

                            WrapperTargetBase wrapper;
                            // The async queue blocks callers when it is full, so no events are
                            // dropped. The buffering wrapper holds up to 100 events and writes
                            // them when full or after 10000 ms with no writes.
                            if (_isAsync)
                            {
                                wrapper = new AsyncTargetWrapper(moduleName, target)
                                {
                                    ForceLockingQueue = true,
                                    OverflowAction = AsyncTargetWrapperOverflowAction.Block
                                };
                            }
                            else
                            {
                                wrapper = new BufferingTargetWrapper(moduleName, target)
                                {
                                    OverflowAction = BufferingTargetWrapperOverflowAction.Flush,
                                    BufferSize = 100,
                                    FlushTimeout = 10000
                                };
                            }

                            // The rule's logger pattern is the module name, so only the logger
                            // with exactly that name writes to this target.
                            // ReconfigExistingLoggers applies the new rule to loggers that were
                            // already handed out.
                            LogManager.Configuration.AddRule(LogLevel.Debug, LogLevel.Fatal, wrapper, moduleName);
                            LogManager.Configuration.AddTarget(moduleName, wrapper);
                            LogManager.ReconfigExistingLoggers();
                        }
                    }

                    return LogManager.GetLogger(moduleName);
                }
            }
            catch
            {
                // Any exception during setup yields null, which GetLogger leaves out of the cache.
                return null;
            }
        }
    }
}
