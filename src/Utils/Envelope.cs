using System;

namespace Sage.PL.RMK.ApplicationLayer.Utils
{
    /// <summary>
    /// Envelope is returned to indicate a success or failure
    /// </summary>
    public sealed class Envelope : Envelope<string>
    {
        /// <summary>
        /// Creates an OK response to indicate success
        /// </summary>
        public static Envelope<T> Ok<T>(T result)
        {
            // The result is carried and the error stays null, so callers treat this as success.
            return new Envelope<T>(result, null);
        }

        /// <summary>
        /// Creates an OK response to indicate success
        /// </summary>
        public static Envelope Ok()
        {
            // IsValid is true because the error message is null.
            return new Envelope(null);
        }

        /// <summary>
        /// Creates an OK response (with Id) to indicate success
        /// </summary>
        public static Envelope OkWithId(Guid id)
        {
            // Success that also carries the identifier of the created item.
            return new Envelope(id, null);
        }
        private Envelope(string errorMessage)
            : base(null, errorMessage)
        {
            // Any non-empty message marks the envelope invalid; an empty string still counts as
            // success.
            IsValid = string.IsNullOrEmpty(errorMessage);
        }

        private Envelope(Guid id, string errorMessage)
            : base(null, errorMessage)
        {
            Id = id;
            IsValid = string.IsNullOrEmpty(errorMessage);
        }
        public Guid Id { get; }

        public bool IsValid { get; }

        /// <summary>
        /// Error Envelope typically contains a user-consumable error message
        /// </summary>
        public static Envelope Error(string errorMessage)
        {
            return new Envelope(errorMessage);
        }
    }
}
