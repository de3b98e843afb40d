/*
 * Immutable count summary for one account; AwaitingVerification defaults to zero when omitted.
 */
namespace PelvaZo.Domain.Models;

public sealed record LastFmOwnershipSummary(
    string AccountKey,
    string Username,
    int CurrentAccount,
    int OtherAccounts,
    int Unassigned,
    int AwaitingVerification = 0);
