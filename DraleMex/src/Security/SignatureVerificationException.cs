/*
 * Defines an exception type with the usual three constructors, each passing its message and inner
 * exception to the base class. It adds no members of its own.
 */
using System;

namespace DraleMex.Security
{
    public class SignatureVerificationException : Exception
    {
        public SignatureVerificationException()
        {
        }

        public SignatureVerificationException(string message) : base(message)
        {
        }

        public SignatureVerificationException(string message, Exception innerException) : base(message, innerException)
        {
        }
        
    }
}
