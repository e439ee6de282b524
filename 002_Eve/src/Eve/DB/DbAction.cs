/*
 * Wraps an NHibernate session and an optional transaction for one unit of work, sharing one
 * session per async flow through an AsyncLocal slot. A DbAction binds a session passed in, reuses
 * the one already bound, or opens and binds a new one, and remembers only what it created itself.
 * Dispose undoes exactly that: it disposes its own transaction, restores the earlier binding and
 * disposes a session it opened. Nested actions have to be disposed in reverse order of creation,
 * as each one restores the binding it found.
 */
#nullable enable
using Quanedex.Common;

using NHibernate;

using NLog;

using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using ISession = NHibernate.ISession;

namespace Eve.DB
{
    /// <summary>
    /// Ressourcenfreigabe für Erzeugung/Verwendung von NHSessions
    /// </summary>
    public class DbAction : IDisposable
    {
        /// <summary>
        /// Holds the bound session for the current async flow; a value set inside a child async
        /// call does not flow back to its caller.
        /// </summary>
        private static readonly AsyncLocal<ISession?> _session = new();

        private readonly ITransaction? _transaction;
        private readonly bool _sessionBound;
        private readonly bool _isNewSession;
        private readonly ISession? _previousSession;
        private readonly static Logger _logger = LogManager.GetCurrentClassLogger();

        private static ISessionFactory? SessionFactory => EveMain.SessionFactory;
        public ISession Session { get; }
        /// <summary>
        /// Returns the transaction this instance began, and only while it is active; null when an
        /// outer transaction was already running.
        /// </summary>
        public ITransaction? Transaction => TryGetActiveTransaction(_transaction, out var activeTransaction) ? activeTransaction : null;

        public DbAction(ISession session, bool openTransaction = true)
        {
            var bindingEnabled = IsBindingEnabled();

            Session = session;

            var currentTransaction = session.GetCurrentTransaction();
            if ((!TryGetActiveTransaction(currentTransaction, out _)) & openTransaction)
            {
                _logger.Warn("Öffne eine neue Transaktion für die bereits bestehende DB-Session");
                _transaction = Session.BeginTransaction();
            }

            if (!bindingEnabled)
            {
                return;
            }

            // Binds the given session when nothing is bound or another session is bound. Dispose
            // then restores the earlier binding.
            if (!HasBind(SessionFactory) || !ReferenceEquals(GetCurrentSession, session))
            {
                _previousSession = GetCurrentSession;
                Bind(session);
                _sessionBound = true;
            }
        }

        public DbAction(bool openTransaction = true)
        {
            var bindingEnabled = IsBindingEnabled();
            // With binding enabled and a session already bound, that session is reused and is
            // neither unbound nor disposed later; a transaction is begun only when none is active
            // on it.
            if (bindingEnabled && HasBind(SessionFactory))
            {
                _logger.Info("Verwendung einer bereits bestehenden DB-Session");
                Session = GetCurrentSession;
                var currentTransaction = Session.GetCurrentTransaction();
                if ((!TryGetActiveTransaction(currentTransaction, out _)) & openTransaction)
                {
                    _logger.Warn("Öffne eine neue Transaktion für die bereits bestehende DB-Session");
                    _transaction = Session.BeginTransaction();
                }
                else
                {
                    _transaction = null;
                }
                return;
            }

            _logger.Info("Erstellung einer neuen DB-Session");
            _isNewSession = true;
            Session = SessionFactory.OpenSession();
            // If beginning the transaction fails, the new session is disposed before the exception
            // goes on, as no DbAction exists afterwards to dispose it.
            try
            {
                if (openTransaction)
                {
                    _transaction = Session.BeginTransaction();
                }
            }
            catch
            {
                Session.Dispose();
                throw;
            }
            if (bindingEnabled)
            {
                Bind(Session);
                _sessionBound = true;
            }
        }

        public void Dispose()
        {
            // The transaction is disposed before the session, and only if this instance began it.
            _transaction?.Dispose();
            if (_sessionBound)
            {
                Unbind(SessionFactory);
                if (_previousSession != null)
                {
                    Bind(_previousSession);
                }
            }
            if (_isNewSession)
            {
                Session.Dispose();
            }
        }

        private static bool? _sessionBindingEnabled;
        private static int _noBindingWarningLogged;

        private static bool IsBindingEnabled()
        {
            // The setting is read once and cached for the process; the Interlocked flag flips on
            // the first call, so the warning is logged at most once.
            var sessionBindingEnabled = _sessionBindingEnabled ??= !DConfiguration.SysDisableBoundSessions;
            if ((Interlocked.CompareExchange(ref _noBindingWarningLogged, 1, 0) == 0) && !sessionBindingEnabled)
            {
                _logger.Warn("Die Bindung der NHibernate-Sessions ist deaktiviert");
            }
            return sessionBindingEnabled;
        }

        [MemberNotNullWhen(true, nameof(GetCurrentSession))]
        private static bool HasBind(ISessionFactory? sessionFactory)
        {
            // The factory argument is not used; any session bound in the current flow counts.
            return _session.Value != null;
        }

        private static void Bind(ISession session)
        {
            _session.Value = session;
        }

        private static void Unbind(ISessionFactory? _)
        {
            _session.Value = null;
        }

        private static ISession? GetCurrentSession
        {
            get { return _session.Value; }
        }

        private bool TryGetActiveTransaction(ITransaction? currentTransaction, [NotNullWhen(true)] out ITransaction? activeTransaction)
        {
            if (!ReferenceEquals(currentTransaction, null) && currentTransaction.IsActive)
            {
                activeTransaction = currentTransaction;
                return true;
            }
            activeTransaction = null;
            return false;
        }

    }
}
#nullable disable
