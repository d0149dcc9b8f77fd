/*
 * Defines a plain exception type over Exception, with the usual message, inner-exception and
 * serialization constructors and no added state.
 */
using System;
using System.Runtime.Serialization;

namespace Communication.REST.Exceptions
{
	public class ModelApiProtocolException : Exception
	{

		public ModelApiProtocolException()
		{
		}

		public ModelApiProtocolException(string message) : base(message)
		{
		}

		/// <summary>
		/// Keeps the triggering exception as InnerException so its details stay reachable.
		/// </summary>
		public ModelApiProtocolException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected ModelApiProtocolException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
