/*
 * Defines a plain exception type that adds no members beyond the usual Exception constructors.
 */
using System;
using System.Runtime.Serialization;

namespace Communication.REST.Exceptions
{
	public class TemplateParserException : Exception
	{
		
		/// <summary>
		/// Leaves Message to the default text that Exception supplies.
		/// </summary>
		public TemplateParserException()
		{
		}

		public TemplateParserException(string message) : base(message)
		{
		}

		public TemplateParserException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected TemplateParserException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
