/*
 * Result of a gapless preload: ready, ineligible, cancelled or failed.
 */
namespace PelvaZo.Domain.Models;

public enum GaplessPreloadResult
{
    Ready,
    Ineligible,
    Cancelled,
    Failed
}
