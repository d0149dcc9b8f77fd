using System;

namespace Communication.REST.ModelApi.Data.Shared
{
     /// <summary>
     /// Immutable carrier for a single property value of an object; the object ID and property name
     /// are required, while the value itself may be null.
     /// </summary>
     internal readonly struct PropertyValue
    {
        /// <summary>
        /// Gets the object ID.
        /// </summary>
        public string ObjectId { get; }

        /// <summary>
        /// Gets the property name.
        /// </summary>
        public string PropertyName { get; }

        /// <summary>
        /// Gets the value.
        /// </summary>
        public object Value { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="PropertyValue"/> struct.
        /// </summary>
        /// <param name="objectId">The object ID.</param>
        /// <param name="propertyName">The property name.</param>
        /// <param name="value">The value.</param>
        public PropertyValue(string objectId, string propertyName, object value)
        {
            ObjectId = objectId ?? throw new ArgumentNullException(nameof(objectId));
            PropertyName = propertyName ?? throw new ArgumentNullException(nameof(propertyName));
            // The value is not checked, so null is a valid value here.
            Value = value;
        }
    }
}
