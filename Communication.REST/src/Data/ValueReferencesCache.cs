/*
 * Holds optional value descriptors for customer fields and lists the ids of the descriptors that
 * are set.
 */
using System.Collections.Generic;
using Communication.Common.Values;

namespace Communication.REST.Data;

internal class ValueReferencesCache
{
    public IValueDescriptor CustomerFirstName { get; set; }
    public IValueDescriptor CustomerLastName { get; set; }
    public IValueDescriptor CustomerAddressStreet { get; set; }
    public IValueDescriptor CustomerAddressPostalCode { get; set; }
    public IValueDescriptor CustomerAddressCity { get; set; }
    public IValueDescriptor CustomerId { get; set; }

    /// <summary>
    /// Yields ids lazily in a fixed order (first name, last name, street, postal code, city,
    /// customer id) and skips null descriptors. Because this is an iterator, the properties are
    /// read at enumeration time, not when the method is called.
    /// </summary>
    public IEnumerable<string> GetCustomerPropertyValueIds()
    {
        if (CustomerFirstName != null)
            yield return CustomerFirstName.Id;

        if (CustomerLastName != null)
            yield return CustomerLastName.Id;

        if (CustomerAddressStreet != null)
            yield return CustomerAddressStreet.Id;

        if (CustomerAddressPostalCode != null)
            yield return CustomerAddressPostalCode.Id;

        if (CustomerAddressCity != null)
            yield return CustomerAddressCity.Id;

        if (CustomerId != null)
            yield return CustomerId.Id;
    }
}
