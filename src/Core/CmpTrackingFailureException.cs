/*
 * Raised when the CMP service refuses a tracking call, carrying the HTTP status it answered.
 */
using System.Net;

namespace EPiServer.Cms.DamIntegration.UI.Core;

public class CmpTrackingFailureException : Exception
{
    public CmpTrackingFailureException(string message, HttpStatusCode? statusCode = null, Exception? innerException = null)
        : base(message, innerException)
    {
        StatusCode = statusCode;
    }

    public HttpStatusCode? StatusCode { get; }
}

/// <summary>
/// Raised when the CMP service refuses to remove a tracking because it was made too recently.
/// </summary>
public class CmpUntrackTooEarlyException : CmpTrackingFailureException
{
    public CmpUntrackTooEarlyException(string message, HttpStatusCode? statusCode = null, Exception? innerException = null)
        : base(message, statusCode, innerException)
    {
    }
}
