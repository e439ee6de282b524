/*
 * Loads the sender of the current Mandant in a short NHibernate session and wraps it, so callers
 * can read it and check whether it has a Betriebsnummer.
 */
using NHibernate;
using Quanedex.Common;
using Quanedex.Common.Database;
using Quanedex.Entities;

namespace Quanedex.SocialInsurance.SocialInsuranceCertificates
{
    public interface ISenderInformation
    {
        /// <summary>Whether the sender is set up for online sending: it has a Betriebsnummer.</summary>
        bool IsInitialized { get; }

        AbsenderOnlineversand Sender { get; }
    }

    public interface ISenderInformationAccessor
    {
        ISenderInformation Load();
    }

    /// <summary>The sender of the current Mandant (<see cref="DOffice.MandantId"/>).</summary>
    public class DefaultSenderInformationAccessor : ISenderInformationAccessor
    {
        private readonly IDatabase _database;

        public DefaultSenderInformationAccessor(IDatabase database)
        {
            _database = database;
        }

        public ISenderInformation Load()
        {
            using (var session = _database.SessionFactory.OpenSession())
            {
                // A missing Mandant, or a Mandant without a sender, gives a null Sender and
                // IsInitialized false.
                var sender = session.Get<Mandant>(DOffice.MandantId)?.Absender;
                // The sender is loaded while the session is still open, so its properties can be
                // read after the session is disposed.
                NHibernateUtil.Initialize(sender);
                return new SenderInformation(sender);
            }
        }

        private sealed class SenderInformation : ISenderInformation
        {
            public SenderInformation(AbsenderOnlineversand sender)
            {
                Sender = sender;
            }

            /// <summary>
            /// A Betriebsnummer that is empty or only whitespace counts as not set up.
            /// </summary>
            public bool IsInitialized => !string.IsNullOrWhiteSpace(Sender?.Betriebsnummer);

            public AbsenderOnlineversand Sender { get; }
        }
    }
}
