/*
 * Exception type that ComConnection raises to wrap port failures, with the standard three
 * constructors.
 */
using System;

namespace NetSerialWrapper
{
    public class ComConnectionException : Exception
    {
        public ComConnectionException() { }
        public ComConnectionException(string message) : base(message) { }
        public ComConnectionException(string message, Exception inner) : base(message, inner) { }
    }
}
