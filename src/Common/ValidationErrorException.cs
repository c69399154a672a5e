/*
 * An exception for validation failures that carries only a message.
 */
using System;

namespace ZalteVik.Common
{
    public class ValidationErrorException : Exception
    {
        public ValidationErrorException(string message)
            : base(message)
        {
        }
    }
}
