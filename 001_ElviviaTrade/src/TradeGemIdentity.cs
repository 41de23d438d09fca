namespace Elvivia.Trade
{
    // Identity of a gem to search; type, discriminator and display name are
    // kept separately.
    internal sealed class TradeGemIdentity
    {
        internal string Type { get; }
        internal string Discriminator { get; }
        internal string DisplayName { get; }
        /// <summary>
        /// Values are stored as given without null or empty checks.
        /// </summary>
        internal TradeGemIdentity(string type, string discriminator, string displayName)
            => (Type, Discriminator, DisplayName) = (type, discriminator, displayName);
    }
}
