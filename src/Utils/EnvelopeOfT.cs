using System;
using System.Linq;

namespace Sage.PL.RMK.ApplicationLayer.Utils
{
    public class Envelope<T>
    {
        /// <summary>
        /// The resulting object from the request to Dispatch()
        /// </summary>
        public T Result { get; }

        /// <summary>
        /// The error message indicating what the user should be informed of
        /// </summary>
        public string ErrorMessage { get; }
        
        /// <summary>
        /// The time at which the response was generated
        /// </summary>
        public DateTime TimeGenerated { get; }
        
        protected internal Envelope(T result, string errorMessage)
        {
            Result = result;
            ErrorMessage = errorMessage;
            // Stamped in UTC at construction, not when the envelope is read.
            TimeGenerated = DateTime.UtcNow;
        }
    }
}
