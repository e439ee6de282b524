/*
 * Application-level exception for this module, with the standard constructor set.
 */
using System;
using System.Runtime.Serialization;

namespace Eve
{
    [Serializable]
    public class EveException : ApplicationException
    {
        #region Constructors and Destructors

        public EveException()
        {
        }

        public EveException(string message) : base(message)
        {
        }

        public EveException(string message, System.Exception inner) : base(message, inner)
        {
        }

        /// <summary>
        /// Serialization constructor required by the Serializable pattern.
        /// </summary>
        protected EveException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        #endregion
    }
}
