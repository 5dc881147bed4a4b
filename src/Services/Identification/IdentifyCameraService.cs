using System.Collections.Generic;
using System.Linq;

namespace VelroTia.Services.Identification;

public sealed record IdentityEvidence(
    string Source,        // which probe produced this signal
    string? Manufacturer, // can be null when this probe doesn't give us a manufacturer
    string? Model,
    int Confidence,       // 0..100, how trustworthy this single signal is
    string Detail,        // human-readable raw string we matched on
    string? Label = null) // original probe string
{
    public override string ToString()
    {
        // Null or empty parts are dropped so a lone model or maker joins without stray spaces.
        var parts = new[] { Manufacturer, Model }.Where(s => !string.IsNullOrEmpty(s));
        var head = string.Join(" ", parts);
        // With neither maker nor model, the label stands in, and "?" if that is null too.
        if (head.Length == 0) head = Label ?? "?";
        // For example, Source "snmp", only Model "X" and 80 give "snmp: X (80%) - " then the
        // detail.
        return $"{Source}: {head} ({Confidence}%) - {Detail}";
    }
}

/// <summary>
/// Best identity guess for a single device after all probes returned.
/// </summary>
public sealed record IdentityGuess(
    string? Manufacturer,
    string? Model,
    string? Label,        // user-readable label, e.g. "Hikvision TurboHD camera" or "Ubiquiti AP/router"
    int Confidence,        // 0..100
    string? Source,        // which signal won (or null when only fallback)
    IReadOnlyList<IdentityEvidence> Evidence)
{
    /// <summary>Convenience for callers that just want a single string.</summary>
    public string Name => Manufacturer ?? Label!;
}
