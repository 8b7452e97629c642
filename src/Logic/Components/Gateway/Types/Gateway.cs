/*
 * Immutable gateway entry of id, address, protocol and integer weight, serialized under matching
 * JSON names and compared by value. Equals checks all four fields with ordinal string comparison,
 * and the == and != operators delegate to it.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct Gateway
    {
        public Gateway(string id, string address, string protocol, int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }

        [JsonPropertyName("id")]
        public string Id { get; }

        [JsonPropertyName("address")]
        public string Address { get; }

        [JsonPropertyName("protocol")]
        public string Protocol { get; }

        [JsonPropertyName("weight")]
        public int Weight { get; }

        public override string ToString() => $"Id: {Id}, Address: {Address}, Protocol: {Protocol}, Weight: {Weight}";

        private bool Equals(Gateway other) => Weight == other.Weight
                                              && string.Equals(Protocol, other.Protocol)
                                              && string.Equals(Address, other.Address)
                                              && string.Equals(Id, other.Id);

        public override bool Equals(object? obj) => obj is Gateway gw && Equals(gw);

        public override int GetHashCode()
        {
            unchecked
            {
                // The weight seeds the hash, and each string is folded in by multiplying by 397
                // and xoring, with null counting as 0. For weight 2 and all strings null the
                // result is 2 × 397³ = 125141546, and a default instance hashes to 0.
                var hashCode = Weight;
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(Gateway left, Gateway right) => left.Equals(right);

        public static bool operator !=(Gateway left, Gateway right) => !left.Equals(right);
    }
}
