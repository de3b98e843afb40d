/*
 * Immutable result of a completion call: a required kind plus optional content, routing, request,
 * finish and token details, defaulting to null or false.
 */
namespace PelvaZo.Services.OpenAiCompatible;

public sealed record OpenAiCompatibleCompletionResult(
    OpenAiCompatibleCompletionKind Kind,
    string? Content = null,
    string? Message = null,
    string? RoutedModel = null,
    string? RoutedProvider = null,
    string? RequestId = null,
    string? FinishReason = null,
    int? TokensUsed = null,
    bool IsTokenLimitExhausted = false,
    string? UnparsedContent = null);
