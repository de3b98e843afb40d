/*
 * Lists duplicate match outcomes: no match, a definite match or a probable one.
 */
namespace PelvaZo.Domain.Enums;

public enum DuplicateConfidence
{
    None,
    Definite,
    Probable
}
