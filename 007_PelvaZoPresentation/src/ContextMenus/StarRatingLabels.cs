namespace PelvaZo.Presentation.ContextMenus;

/// <summary>Pure label formatting for the rating submenu (★/½/☆ across 5 cells).</summary>
public static class StarRatingLabels
{
    /// <summary>Format a rating given in half stars as a 5-cell row of stars: full ★, optional ½
    /// for the odd half-star, then ☆ to fill out 5 cells.</summary>
    public static string Format(int halfStars)
    {
        // Example: 7 half stars gives 3 full, one half and 1 empty cell, "★★★½☆".
        var full = halfStars / 2;
        var half = halfStars % 2 != 0;
        // Input above 10 or below 0 makes the empty count negative and the string constructor
        // throws.
        return new string('★', full) + (half ? "½" : "") + new string('☆', 5 - full - (half ? 1 : 0));
    }
}
