/*
 * Exception for failures inside this module.
 */
using System;

internal class InternalException : Exception
{
    public InternalException(string message) : base(message)
    {
    }
}
