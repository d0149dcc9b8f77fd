/*
 * Defines an exception type that adds nothing to Exception and offers the usual message,
 * inner-exception and serialization constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Communication.REST.Exceptions
{
	public class MandatoryValueException : Exception
	{
		public MandatoryValueException()
		{
		}

		public MandatoryValueException(string message) : base(message)
		{
		}

		public MandatoryValueException(string message, Exception innerException) : base(message, innerException)
		{
		}

		/// <summary>
		/// Restores the message and inner exception from serialized data.
		/// </summary>
		protected MandatoryValueException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
