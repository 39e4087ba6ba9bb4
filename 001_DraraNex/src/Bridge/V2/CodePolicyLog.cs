/*
 * Writes one JSON line per code command verdict. Record stamps the UTC time, and Row turns the
 * compile result into a verdict, the policy version, blocked and report-only findings, sorted
 * consents and a short hash of the code. Append writes the line to a file under local application
 * data. Record swallows any exception from building or writing the row.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraraNex.Bridge.V2;

/// <summary>
/// The persistent usage record of the code command kind. It stores names and a short hash only,
/// never the code text; a failed write is ignored, the command result must not depend on it.
/// </summary>
public static class CodePolicyLog
{
    /// <summary>
    /// The screen rule whose match is the policy version; it is recorded as the row's policy and
    /// kept out of the blocked findings.
    /// </summary>
    public const string VersionRule = "policy-version";

    /// <summary>The folder below the user's local data that the plugin's state lives in.</summary>
    private const string StateFolder = "production";

    /// <summary>
    /// The path is built under LocalApplicationData/DraraNex/production/code-policy.jsonl.
    /// </summary>
    private static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DraraNex", StateFolder, "code-policy.jsonl");

    /// <summary>
    /// One JSONL row. The matching screen rules are recorded with their names and matches, so a
    /// rejection can be explained instead of recomputed.
    /// </summary>
    public static string Row(
        DateTimeOffset at, string commandId, string kind, string code,
        IEnumerable<string> consents, CompileResult compiled)
    {
        var findings = compiled.Screen.Findings;
        // Report-only matches go into "shadow" whether or not the screen blocked.
        var report = findings.Where(f => f.Rule.StartsWith("report-only:", StringComparison.Ordinal));
        // Only a blocked screen has findings worth persisting as blocking; report-only matches
        // are recorded separately.
        var blocked = compiled.Screen.Blocked
            ? findings.Where(f => f.Rule != VersionRule
                && !f.Rule.StartsWith("report-only:", StringComparison.Ordinal))
            : Enumerable.Empty<ScreenFinding>();
        // This is the SHA-256 of the UTF-8 code, written as lowercase hex and cut to its first 16
        // characters, which is 64 bits; a null code is hashed as empty text.
        var sha = Convert.ToHexString(SHA256.HashData(
            Encoding.UTF8.GetBytes(code ?? string.Empty))).ToLowerInvariant()[..16];
        // The verdict checks in this order: Ok gives "allowed", a blocked screen gives "blocked",
        // and anything else is "compile_error". The policy is null when no version finding exists.
        // Consents are sorted ordinally so the same set always gives the same array, and null
        // consents give an empty array.
        return new JsonObject
        {
            ["at"] = at.ToString("O"),
            ["commandId"] = commandId,
            ["kind"] = kind,
            ["policy"] = findings.FirstOrDefault(f => f.Rule == VersionRule)?.Match,
            ["verdict"] = compiled.Ok ? "allowed" : compiled.Screen.Blocked ? "blocked" : "compile_error",
            ["reasonCode"] = compiled.ReasonCode,
            ["codeSha256"] = sha,
            ["consents"] = new JsonArray((consents ?? Array.Empty<string>()).OrderBy(c => c, StringComparer.Ordinal)
                .Select(c => (JsonNode)JsonValue.Create(c)).ToArray()),
            ["blocked"] = Findings(blocked),
            ["shadow"] = Findings(report),
        }.ToJsonString();
    }

    /// <summary>
    /// Each finding is written as an object holding only its rule and match.
    /// </summary>
    private static JsonArray Findings(IEnumerable<ScreenFinding> findings) => new(findings
        .Select(f => (JsonNode)new JsonObject { ["rule"] = f.Rule, ["match"] = f.Match })
        .ToArray());

    public static void Append(string path, string row)
    {
        // The folder is created only when the path has a directory part.
        var folder = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        // Lines are written as UTF-8 without a byte order mark and end with a bare "\n".
        File.AppendAllText(path, row + "\n", new UTF8Encoding(false));
    }

    public static void Record(string commandId, string kind, string code, IEnumerable<string> consents, CompileResult compiled)
    {
        try { Append(DefaultPath, Row(DateTimeOffset.UtcNow, commandId, kind, code, consents, compiled)); }
        catch (Exception) { /* never break the command kind over the record */ }
    }
}
