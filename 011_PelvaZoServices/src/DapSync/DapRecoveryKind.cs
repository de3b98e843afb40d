/*
 * Lists three internal recovery outcomes; with no explicit values, they number zero to two in
 * declaration order.
 */
namespace PelvaZo.Services.DapSync;

internal enum DapRecoveryKind
{
    FinishCheckpoint,
    RestartCopy,
    Conflict
}
