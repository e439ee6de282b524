namespace Quanedex.Common.OSTC
{
    /// <summary>The sender of OSTC certificates, by its company number.</summary>
    public sealed class SenderId
    {
        private SenderId(string id)
        {
            Id = id;
        }

        public string Id { get; }

        public static SenderId FromId(string id)
        {
            return new SenderId(id?.Trim());
        }

        public override bool Equals(object obj) => obj is SenderId other && other.Id == Id;

        public override int GetHashCode() => Id?.GetHashCode() ?? 0;

        public override string ToString() => Id;
    }
}
