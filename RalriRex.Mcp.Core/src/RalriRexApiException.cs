using System;

namespace RalriRex.Mcp.Core
{
    /// <summary>
    /// Falla al hablar con la API de RalriRex.
    /// </summary>
    /// <param name="statusCode">Código HTTP que devolvió RalriRex.</param>
    public sealed class RalriRexApiException(int statusCode, string message)
        : Exception(message)
    {
        /// <summary>
        /// Kept so callers can report the HTTP status with the message.
        /// </summary>
        public int StatusCode { get; } = statusCode;
    }
}
