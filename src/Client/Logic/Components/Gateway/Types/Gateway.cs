/*
 * Immutable gateway entry (id, address, protocol, weight) that a DataContract serializer maps to
 * the keys given in the attributes. Equality compares all four fields, and GetHashCode mixes the
 * same four, so equal values get equal hashes. The == and != operators delegate to Equals.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    [DataContract]
    public struct Gateway
    {
        [DataMember(Name = "id")]
        public readonly string Id;
        [DataMember(Name = "address")]
        public readonly string Address;
        [DataMember(Name = "protocol")]
        public readonly string Protocol;
        [DataMember(Name = "weight")]
        public readonly int Weight;

        public Gateway(string id, string address, string protocol, int weight)
        {
            Id = id;
            Address = address;
            Protocol = protocol;
            Weight = weight;
        }

        public override string ToString()
        {
            return string.Format("Id: {0}, Address: {1}, Protocol: {2}, Weight: {3}", Id, Address, Protocol, Weight);
        }

        private bool Equals(Gateway other)
        {
            // string.Equals treats two null strings as equal, so default-constructed values
            // compare equal.
            return Weight == other.Weight && string.Equals(Protocol, other.Protocol) && string.Equals(Address, other.Address) && string.Equals(Id, other.Id);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            // Only a boxed Gateway can match; any other type, including null, gives false.
            return obj is Gateway && Equals((Gateway)obj);
        }

        public override int GetHashCode()
        {
            // Wraparound is allowed on purpose so large hashes never throw. For example, with
            // Weight 1 and all three strings null, the hash is 1*397*397*397 = 62,570,773, because
            // each null field adds 0.
            unchecked
            {
                int hashCode = Weight;
                hashCode = (hashCode * 397) ^ (Protocol != null ? Protocol.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Address != null ? Address.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Id != null ? Id.GetHashCode() : 0);
                return hashCode;
            }
        }

        public static bool operator ==(Gateway left, Gateway right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(Gateway left, Gateway right)
        {
            return !left.Equals(right);
        }
    }
}
