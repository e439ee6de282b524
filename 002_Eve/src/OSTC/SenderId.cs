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
}
