/*
 * Immutable id and address pair that serializes under the JSON names "id" and "address" and
 * compares by value. Two instances are equal when both strings match by ordinal comparison, and ==
 * and != use the same test.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public readonly struct ConnectionBroker
    {
        public ConnectionBroker(string id, string address)
        {
            Id = id;
            Address = address;
        }

        [JsonPropertyName("id")]
        public string Id { get; }

        [JsonPropertyName("address")]
        public string Address { get; }

        public override string ToString() => $"Id: {Id}, Address: {Address}";

        private bool Equals(ConnectionBroker other) => string.Equals(Address, other.Address) && string.Equals(Id, other.Id);

        public override bool Equals(object? obj) => obj is ConnectionBroker gw && Equals(gw);

        public override int GetHashCode()
        {
            unchecked
            {
                // Null strings hash as 0 and overflow wraps, so a default instance hashes to 0.
                return ((Address != null ? Address.GetHashCode() : 0) * 397) ^ (Id != null ? Id.GetHashCode() : 0);
            }
        }

        public static bool operator ==(ConnectionBroker left, ConnectionBroker right) => left.Equals(right);

        public static bool operator !=(ConnectionBroker left, ConnectionBroker right) => !left.Equals(right);
    }
}
