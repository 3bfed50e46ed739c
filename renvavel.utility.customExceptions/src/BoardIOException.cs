/*
 * An IOException subtype that adds no state; each constructor passes its message, inner exception
 * or serialized data to the base.
 */
using System;
using System.IO;

namespace renvavel.utility.customExceptions {
	[Serializable]
	public class BoardIOException : IOException {
		public BoardIOException () {}
		public BoardIOException (string message) : base(message) {}
		public BoardIOException (string message, Exception innerException) : 
			base(message, innerException) {}
		/// <summary>
		/// Rebuilds an instance during deserialization; the base restores the message and inner
		/// exception.
		/// </summary>
		protected BoardIOException (System.Runtime.Serialization.SerializationInfo info, 
			System.Runtime.Serialization.StreamingContext context) :
			base (info, context) {}
	}
}
