using System;

namespace GarveZa
{
	/// <summary>
	/// This type of exception is thrown when there's a problem parsing an argument.
	/// </summary>
	public class I30ArgumentException : ApplicationException
	{
		/// <summary>
		/// Default constructor of I30ArgumentException.
		/// </summary>
		public I30ArgumentException ()
		{
		}

		/// <summary>
		/// Overloaded constructor to allow pass a message of the exception.
		/// </summary>
		/// <param name="msg">Message of the exception.</param>
		public I30ArgumentException (string msg) : base (msg)
		{
		}

		/// <summary>
		/// Overloaded constructor to allow pass a message of the exception and the inner exception.
		/// </summary>
		/// <param name="msg">Message of the exception.</param>
		/// <param name="inner">Inner exception.</param>
		public I30ArgumentException (string msg, Exception inner) : base (msg, inner)
		{
		}
	}
}
