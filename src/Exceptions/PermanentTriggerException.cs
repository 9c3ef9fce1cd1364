/*
 * An exception type with the three standard constructors. It adds no members, so catch blocks can
 * tell it apart only by its type.
 */
using System;

namespace TELMEVO.ModuleTriggerEngine.Exceptions
{
    public class PermanentTriggerException : Exception
    {
        public PermanentTriggerException()
        {
        }

        public PermanentTriggerException(string message)
            : base(message)
        {
        }

        public PermanentTriggerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
