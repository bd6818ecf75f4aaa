namespace SoftphoneIntegrationPartInterface
{
    /// <summary>
    /// The state of a softphone integration: whether it is connected to its softphone and a text
    /// for the user. Two states with the same values are equal.
    /// </summary>
    public class IntegrationState
    {
        public IntegrationState(bool connected, string information)
        {
            this.Connected = connected;
            this.Information = information;
        }

        public bool Connected { get; private set; }

        public string Information { get; private set; }

        public bool Equals(IntegrationState other)
        {
            return other != null && this.Connected == other.Connected && this.Information == other.Information;
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as IntegrationState);
        }

        public override int GetHashCode()
        {
            return this.Connected.GetHashCode() ^ (this.Information ?? string.Empty).GetHashCode();
        }
    }
}
