/*
 * Carries an API failure's HTTP status and error details. The constructor maps a blank error code
 * to "unknown", a blank component or database code to null, and a null missing-configuration list
 * to an empty one, so readers need no blank checks.
 */
using System.Net;

namespace NorreZa.Core;

public sealed class GalvirenApiException : Exception
{
    public GalvirenApiException(HttpStatusCode statusCode, string errorCode, string message, string? component = null, IReadOnlyList<string>? missingConfiguration = null, string? databaseCode = null) : base(message)
    {
        StatusCode = statusCode;
        ErrorCode = string.IsNullOrWhiteSpace(errorCode) ? "unknown" : errorCode;
        Component = string.IsNullOrWhiteSpace(component) ? null : component;
        MissingConfiguration = missingConfiguration ?? Array.Empty<string>();
        DatabaseCode = string.IsNullOrWhiteSpace(databaseCode) ? null : databaseCode;
    }

    public HttpStatusCode StatusCode { get; }
    public string ErrorCode { get; }
    public string? Component { get; }
    public IReadOnlyList<string> MissingConfiguration { get; }
    public string? DatabaseCode { get; }
}
