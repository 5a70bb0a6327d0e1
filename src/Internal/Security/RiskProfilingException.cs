using System;

namespace Intuit.Spc.Authorization.Internal.Security
{
    /// <summary>
    /// Thrown when risk profiling fails; it carries the session id that was in use, so the payload
    /// can still name it.
    /// </summary>
    [Serializable]
    internal class RiskProfilingException : Exception
    {
        public RiskProfilingException(string sessionId, string message, Exception innerException)
            : base(message, innerException)
        {
            SessionId = sessionId;
        }

        public string SessionId { get; private set; }
    }
}
