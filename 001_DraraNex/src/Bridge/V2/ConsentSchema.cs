/*
 * Validates the "consents" value of a v2 batch. Check stops at the first problem and returns a
 * refusal carrying the shared empty set None. When nothing is wrong, it returns the ids it
 * collected. IsId checks an id's shape with a single scan of its characters instead of a regex.
 */
using System.Text.Json;

namespace DraraNex.Bridge.V2;

/// <summary>
/// Vocabulary of the consent ids sent with a v2 batch: at most 8 unique ids, each at most 64
/// characters in the form ^[a-z0-9-]+(\.[a-z0-9-]+)+$.
/// </summary>
public static class ConsentSchema
{
    public const int MaxIds = 8;
    public const int MaxIdLength = 64;

    /// <summary>
    /// "consents" must be an array of 1..MaxIds unique ids.
    /// </summary>
    public static ConsentCheck Check(JsonElement consents)
    {
        // Anything that is not an array, including a JSON null, is refused.
        if (consents.ValueKind != JsonValueKind.Array)
            return Refuse("must be an array");
        var count = consents.GetArrayLength();
        if (count == 0)
            return Refuse("must not be empty (leave the key out)");
        // The count is checked before any entry is read, so nine well-formed ids are still
        // refused.
        if (count > MaxIds)
            return Refuse($"has {count} ids; the limit is {MaxIds}");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var element in consents.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.String)
                return Refuse("entries must be strings");
            string id;
            // A string value that cannot be decoded into text makes GetString throw, and that is
            // returned as a refusal.
            try { id = element.GetString()!; }
            catch (InvalidOperationException) { return Refuse("entries must be valid text"); }
            if (!IsId(id))
                return Refuse($"entries must match ^[a-z0-9-]+(\\.[a-z0-9-]+)+$ with at most {MaxIdLength} characters");
            // Duplicates are compared ordinally, and the first repeat ends the check.
            if (!seen.Add(id))
                return Refuse("entries must be unique");
        }
        // The set of ids seen while checking becomes the accepted ids.
        return new ConsentCheck(true, seen, null);
    }

    /// <summary>
    /// ^[a-z0-9-]+(\.[a-z0-9-]+)+$ with at most <see cref="MaxIdLength"/> characters:
    /// lowercase words of letters, digits and hyphens joined by at least one dot.
    /// </summary>
    public static bool IsId(string id)
    {
        // The length bound is checked before the scan.
        if (id.Length == 0 || id.Length > MaxIdLength)
            return false;
        var words = 0;          // ≥1 once a word is terminated by a dot
        var wordLength = 0;     // characters of the current (possibly not yet terminated) word
        foreach (var c in id)
        {
            if (c == '.')
            {
                if (wordLength == 0)
                    return false;   // leading / consecutive dot: the word is empty
                // A dot closes the current word. For example, "a.b" gives one closed word and then
                // a last word of length 1, so it is accepted, while "ab" has no dot and "a." has
                // an empty last word, so both are refused.
                words++;
                wordLength = 0;
            }
            else if (c is >= 'a' and <= 'z' or >= '0' and <= '9' or '-')
            {
                wordLength++;
            }
            else
            {
                return false;       // a character outside the class
            }
        }
        return words >= 1 && wordLength > 0;   // at least 2 words overall (≥1 dot, then a last word)
    }

    /// <summary>
    /// Every refusal carries the same shared empty set, so callers never get a null Ids.
    /// </summary>
    private static ConsentCheck Refuse(string why) => new(false, None, why);

    /// <summary>The empty consent id set.</summary>
    public static readonly IReadOnlySet<string> None = new HashSet<string>(StringComparer.Ordinal);
}

/// <summary>
/// The outcome of a consent check: the accepted ids, or the reason the value was refused.
/// </summary>
public sealed record ConsentCheck(bool Ok, IReadOnlySet<string> Ids, string? Error);
