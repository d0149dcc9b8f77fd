namespace Communication.Common.Api.Requests.Info
{
    /// <summary>
    /// Postal address of a customer, as stored on the controller and in file headers. Compared by
    /// value.
    /// </summary>
    public class Address : IEquatable<Address>, ICloneable
    {
        public string Street { get; set; }
        public string ZipCode { get; set; }
        public string City { get; set; }
        public string Country { get; set; }

        /// <summary>
        /// True for null or when no field holds text.
        /// </summary>
        public static bool IsNullOrEmpty(Address address)
        {
            return address == null
                   || (string.IsNullOrEmpty(address.Street) && string.IsNullOrEmpty(address.ZipCode)
                       && string.IsNullOrEmpty(address.City) && string.IsNullOrEmpty(address.Country));
        }

        public object Clone()
        {
            return MemberwiseClone();
        }

        public bool Equals(Address other)
        {
            if (other is null)
            {
                return false;
            }

            return Street == other.Street && ZipCode == other.ZipCode && City == other.City && Country == other.Country;
        }

        public override bool Equals(object obj)
        {
            return obj is Address other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(Street, ZipCode, City, Country);
        }

        /// <summary>
        /// For example "Main St 1, 1234 Town, AT"; empty fields are left out.
        /// </summary>
        public override string ToString()
        {
            string cityLine = string.Join(" ", new[] { ZipCode, City }.Where(x => !string.IsNullOrEmpty(x)));
            return string.Join(", ", new[] { Street, cityLine, Country }.Where(x => !string.IsNullOrEmpty(x)));
        }
    }
}
