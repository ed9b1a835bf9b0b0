using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace FmLlm;

/// <summary>
/// Signatures of a form as the game shows it, for the reply checker and the contract selector. Pure (no Unity, no interop).
/// </summary>
internal static class FormSigCore
{
    /// <summary>The kind of rows left out of the signature.</summary>
    public const string FlagKind = "flag";

    /// <summary>One line per row — section, label, value and raw value joined by '|' — leaving out rows of the flag kind.</summary>
    public static string Sig(IEnumerable<(string Section, string Label, string Value, long? Raw, string Kind)> rows) =>
        string.Join('\n', rows.Where(r => r.Kind != FlagKind).Select(r => $"{r.Section}|{r.Label}|{r.Value}|{r.Raw}"));

    /// <summary>The person suffix shared by the checker and the selector: "#" and the slot number, or, for slot 0, "#" and the name
    /// (nothing when there is no name).</summary>
    public static string PersonSuffix(uint person, string name) =>
        person == 0 ? (string.IsNullOrEmpty(name) ? "" : "#" + name) : "#" + person;

    /// <summary>SHA-256 in hex of the rows serialized as JSON arrays — (section, kind, left name, right name, raw value) per row.</summary>
    public static string ContractSig(IEnumerable<(string Section, string Kind, string LeftName, string RightName, long? Raw)> rows) =>
        Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(rows.Select(r => new object?[]
            { r.Section, r.Kind, r.LeftName, r.RightName, r.Raw }))));

    /// <summary>True for a blank choice cell: no section, kind "choice", no value and no raw value.</summary>
    public static bool NoTerm(string? section, string kind, string? value, long? raw) =>
        string.IsNullOrEmpty(section) && kind == "choice" && string.IsNullOrWhiteSpace(value) && raw == null;
}
