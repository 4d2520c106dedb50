/*
 * Carries either a success value or a service error code with a message and an optional retry
 * delay, and IsSuccess is true exactly when the code is None. The factories enforce that pairing:
 * Success refuses a null value, while Failure refuses None, turns a null message into an empty
 * string and leaves Value at its default.
 */
using System;
using DradeFen.Rendezvous.Contracts;

namespace DradeFen.Rendezvous.Client
{
    public sealed class RendezvousClientResult<T>
    {
        internal RendezvousClientResult(RendezvousErrorCode error, T value, string message, int? retryAfterSeconds)
        {
            Error = error;
            Value = value;
            Message = message;
            RetryAfterSeconds = retryAfterSeconds;
        }

        public bool IsSuccess => Error == RendezvousErrorCode.None;
        public RendezvousErrorCode Error { get; }
        public T Value { get; }
        public string Message { get; }
        /// <summary>
        /// Set only through Failure's optional argument; Success always leaves it null.
        /// </summary>
        public int? RetryAfterSeconds { get; }
    }

    public static class RendezvousClientResult
    {
        public static RendezvousClientResult<T> Success<T>(T value)
        {
            if (value == null) throw new ArgumentNullException(nameof(value));
            return new RendezvousClientResult<T>(RendezvousErrorCode.None, value, string.Empty, null);
        }

        public static RendezvousClientResult<T> Failure<T>(
            RendezvousErrorCode error,
            string message,
            int? retryAfterSeconds = null)
        {
            if (error == RendezvousErrorCode.None) throw new ArgumentException("A failure requires a non-success error.", nameof(error));
            return new RendezvousClientResult<T>(error, default, message ?? string.Empty, retryAfterSeconds);
        }
    }
}
