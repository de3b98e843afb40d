/*
 * A rectangle given by its X, Y origin and its size.
 */
namespace PelvaZo.Domain.Interfaces;

public record ScreenBounds(double X, double Y, double Width, double Height);
