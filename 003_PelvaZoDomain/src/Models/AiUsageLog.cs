/*
 * Records one AI provider call: which provider and feature, an optional token count, and when it
 * happened.
 */
using System;

namespace PelvaZo.Domain.Models;

public class AiUsageLog
{
    public int Id { get; set; }
    public string Provider { get; set; } = "";
    public string Feature { get; set; } = "";
    public int? TokensUsed { get; set; }
    /// <summary>
    /// Defaults to the UTC time at which the object is constructed.
    /// </summary>
    public DateTime CalledAt { get; set; } = DateTime.UtcNow;
}
