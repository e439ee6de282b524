namespace Quanedex.Common.OSTC
{
    /// <summary>
    /// The identity of a sender towards the trust centre and the receiving offices: its
    /// Betriebsnummer.
    /// </summary>
    public sealed class SenderId
    {
        private SenderId(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public static SenderId FromId(string id)
        {
            return new SenderId(id);
        }

        public override bool Equals(object obj) => obj is SenderId other && other.Id == Id;

        public override int GetHashCode() => Id?.GetHashCode() ?? 0;

        public override string ToString() => Id;
    }

    /// <summary>
    /// A receiving office (Annahmestelle) by its Betriebsnummer, whose certificate data is
    /// encrypted for.
    /// </summary>
    public sealed class ReceiverId
    {
        private ReceiverId(string bnr)
        {
            Bnr = bnr;
        }

        public string Bnr { get; }

        public static ReceiverId FromBnr(string bnr)
        {
            return new ReceiverId(bnr?.Trim());
        }

        public override bool Equals(object obj) => obj is ReceiverId other && other.Bnr == Bnr;

        public override int GetHashCode() => Bnr?.GetHashCode() ?? 0;

        public override string ToString() => Bnr;
    }
}
