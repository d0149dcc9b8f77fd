/*
 * Defines an exception type that carries an extra Json string alongside the usual Exception
 * constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Communication.REST.Exceptions
{
	public class ModelApiDataException : Exception
	{
		/// <summary>
		/// No constructor sets this, so it stays null unless the caller assigns it after
		/// construction.
		/// </summary>
		public string Json { get; set; }
		
		public ModelApiDataException()
		{
		}

		public ModelApiDataException(string message) : base(message)
		{
		}

		public ModelApiDataException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected ModelApiDataException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
