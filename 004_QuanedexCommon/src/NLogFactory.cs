/*
 * Routes NHibernate's logging into NLog. The factory creates one NLog-backed logger per name, and
 * each logger translates NHibernate levels into NLog levels before forwarding the message format,
 * arguments and exception. IsEnabled uses the same translation, so NHibernate can skip work for
 * levels NLog would discard.
 */
using System;
using System.Runtime.CompilerServices;
using Quanedex.Common.Logging;
using NHibernate;
using NLog;

namespace Quanedex.Common;

public class NLogLogger : INHibernateLogger
{
    private readonly Logger _logger;
    public NLogLogger(Logger logger)
    {
        _logger = logger;
    }

    public void Log(NHibernateLogLevel logLevel, NHibernateLogValues state, Exception? exception)
    {
        _logger.Log(GetLogLevel(logLevel), exception, state.Format, state.Args);
    }

    public bool IsEnabled(NHibernateLogLevel logLevel)
    {
        return _logger.IsEnabled(GetLogLevel(logLevel));
    }

    /// <summary>
    /// None maps to Off; any value outside the listed ones falls back to Info.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static LogLevel GetLogLevel(NHibernateLogLevel logLevel) => logLevel switch
    {
        NHibernateLogLevel.Trace => LogLevel.Trace,
        NHibernateLogLevel.Debug => LogLevel.Debug,
        NHibernateLogLevel.Info => LogLevel.Info,
        NHibernateLogLevel.Warn => LogLevel.Warn,
        NHibernateLogLevel.Error => LogLevel.Error,
        NHibernateLogLevel.Fatal => LogLevel.Fatal,
        NHibernateLogLevel.None => LogLevel.Off,
        _ => LogLevel.Info
    };
}

/// <summary>
/// Warum diese Klasse? Um besser Statements in der Trace sehen zu können.
/// </summary>
public class NLogFactory : INHibernateLoggerFactory
{
    public INHibernateLogger LoggerFor(Type type)
    {
        return LoggerFor(type.FullName!);
    }

    public INHibernateLogger LoggerFor(string keyName)
    {
        // The session implementation's logger is wrapped in SessionStatusLogger; every other name
        // gets the plain NLogLogger.
        if (keyName == "NHibernate.Impl.SessionImpl")
        {
            return new SessionStatusLogger(LogManager.GetLogger(keyName));
        }
        return new NLogLogger(LogManager.GetLogger(keyName));
    }
}
