using System;

namespace XeroSync.CommandLineParser
{
    /// <summary>
    /// Lets callers catch switch-parsing failures apart from other errors, though a catch of
    /// Exception still takes it. Each constructor hands its arguments straight to the matching
    /// Exception constructor, so Message and InnerException behave as in the base class.
    /// </summary>
    public class SwitchParsingException : Exception
    {
        //
        // Summary:
        //     Initializes a new instance of the System.Exception class.
        public SwitchParsingException() : base() { }
        //
        // Summary:
        //     Initialize a new instance of the System.Exception class with a specified error
        //     message.
        //
        // Parameters:
        //   message:
        //     The message that describes the error.
        public SwitchParsingException(string message) : base(message) { }
        //
        // Summary:
        //     Initializes a new instance of the System.Exception class with a specified error
        //     message and a reference to the inner exception that is the cause of this exception.
        //
        // Parameters:
        //   message:
        //     The error message that explains the reason for the exception.
        //
        //   innerException:
        //     The exception that is the cause of the current exception, or a null reference
        //     (Nothing in Visual Basic) if no inner exception is specified.
        public SwitchParsingException(string message, Exception innerException) : base(message, innerException) { }
    }
}
