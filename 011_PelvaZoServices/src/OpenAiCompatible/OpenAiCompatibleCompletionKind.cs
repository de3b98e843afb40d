namespace PelvaZo.Services.OpenAiCompatible;

/// <summary>
/// Only calls that return a model choice are authoritative; transport, overload, and capacity states never add evidence.
/// </summary>
public enum OpenAiCompatibleCompletionKind
{
    /// <summary>A model returned the requested chat message.</summary>
    Success,

    /// <summary>The account, model, endpoint, or route refused because of volume rather than meaning.</summary>
    RateLimited,

    /// <summary>The optional service is absent, stopped, or missing a precondition.</summary>
    CapabilityUnavailable,

    /// <summary>A committed provider failed or the request could not reach a model.</summary>
    ProviderFailure,

    /// <summary>The provider returned no text, with or without a refusal.</summary>
    EmptyContent,

    /// <summary>The provider returned an image, tool call, structured object, or another non-text content part.</summary>
    NonTextContent,

    /// <summary>The response body was not valid JSON.</summary>
    InvalidJson,

    /// <summary>Required payload structure was absent under both field-name conventions.</summary>
    SchemaMismatch,

    /// <summary>The model refused the requested task before producing usable content.</summary>
    Refused
}
