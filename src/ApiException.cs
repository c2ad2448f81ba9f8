/*
 * Carries the server's status code with the rejection message, and can be caught as an
 * InvalidOperationException.
 */
using System;

namespace ZentaTra
{
    /// <summary>
    /// The server rejected an exchange.
    /// </summary>
    internal sealed class ApiException : InvalidOperationException
    {
        public int StatusCode { get; private set; }

        public ApiException(int statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }
    }
}
