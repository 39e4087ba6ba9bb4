/*
 * Reads a JSON policy document into a PolicyData for one host kind, and carries a gate's findings
 * back out as a PolicyResult. Embedded takes the document from the assembly's manifest resources
 * once per host kind and passes its bytes to Load. Load parses them and calls Read, which first
 * checks the declared sha256 against ComputeSha256. Read then fills the shared net and generated
 * sections and the chosen host's mode, rules, allow-lists and capability map. Load turns JSON,
 * missing-key and wrong-kind errors into PolicyDataException. RestrictedType, HostRule and
 * AllowList are the field bags Read fills.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CyriTra;

/// <summary>
/// One rule the editor refused: the family that named it, the finding, and the
/// grammar-specific tail the caller adds to the Hint line.
/// </summary>
public sealed record PolicyFinding(string Rule, string Match, string Hint, PolicyLayer Layer, string Why);

/// <summary>
/// What a walk found. <see cref="Refusals"/> refuse in enforce mode; <see cref="Shadow"/>
/// is what would refuse in enforce mode, collected on any run as the promotion evidence.
/// Lines carry <see cref="ReportOnlyPrefix"/> when the run is not enforced.
/// </summary>
public sealed class PolicyResult
{
    /// <summary>
    /// The version and hash are copied off the policy here, so each result carries the fingerprint
    /// of the data it was judged against. The two finding lists are stored as passed in.
    /// </summary>
    public PolicyResult(IReadOnlyList<PolicyFinding> refusals, IReadOnlyList<PolicyFinding> shadow,
        PolicyData policy, PolicyMode mode)
    {
        Refusals = refusals;
        Shadow = shadow;
        Version = policy.Version;
        Sha256 = policy.Sha256;
        Mode = mode;
    }

    /// <summary>The prefix marking a line a report-only (or passed) run found but did not refuse on.</summary>
    public const string ReportOnlyPrefix = "report-only:";

    public IReadOnlyList<PolicyFinding> Refusals { get; }
    public IReadOnlyList<PolicyFinding> Shadow { get; }
    public string Version { get; }
    public string Sha256 { get; }
    public PolicyMode Mode { get; }

    /// <summary>The refusals as the single string an enforce-mode refusal event carries.</summary>
    public string RefusalText() => CodePolicy.RefusalText(Refusals);
}

/// <summary>The embedded policy data could not be loaded or trusted as intact.</summary>
public sealed class PolicyDataException : Exception
{
    public PolicyDataException(string message) : base(message) { }
}

/// <summary>
/// The embedded policy data version 1: the mode per host, the .NET surface, the
/// surface header verbatim, the host sets, the helper set, the
/// event-handler parameter rule, the slots of every rule, the two-line refusal the
/// generated handler emits, and the allow-lists. <see cref="Load"/> parses and verifies a
/// document; the plugin loads exactly the embedded one, the harness loads the
/// neighbour one so an edit can be proven in effect.
/// </summary>
public sealed class PolicyData
{
    /// <summary>
    /// Embedded looks up the manifest resource by this exact name; if the name matches no embedded
    /// resource, Embedded throws instead of falling back.
    /// </summary>
    public const string ResourceName = "code-policy.v1.json";

    /// <summary>The policy version the document declares.</summary>
    public string Version { get; private set; } = string.Empty;

    /// <summary>The document's own SHA-256, the fingerprint the promotion manifest carries.</summary>
    public string Sha256 { get; private set; } = string.Empty;

    /// <summary>The host kind the document was loaded as — one document serves both hosts.</summary>
    public string HostKind { get; private set; } = string.Empty;

    /// <summary>The mode this host's gate holds, from the data — never a knob.</summary>
    public PolicyMode Mode { get; private set; }

    /// <summary>Every <c>gateResolved</c> capability id the data declares on this host's canvases.</summary>
    public IReadOnlyCollection<string> CapabilityIds =>
        Gated.Values.Select(g => g.Item1).Distinct(StringComparer.Ordinal).ToArray();

    // The .NET surface — layer 2's denominator made data.
    internal HashSet<string> NetNamespaces = new(StringComparer.Ordinal);
    internal HashSet<string> NetTypes = new(StringComparer.Ordinal);
    internal HashSet<string> NetDelegates = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by restricted type name; if the document repeats a key under net.restricted, the later
    /// entry replaces the earlier one.
    /// </summary>
    internal Dictionary<string, RestrictedType> NetRestricted = new(StringComparer.Ordinal);
    internal string[] NoSetterNamespaces = Array.Empty<string>();
    internal string[] NoSetterMembers = Array.Empty<string>();
    internal Dictionary<string, string> NetHints = new(StringComparer.Ordinal);
    internal string DefaultHint = string.Empty;

    // The refusal the generated handler emits.
    internal string GeneratedNamespace = string.Empty;
    internal string EntryType = string.Empty;
    internal string GeneratedHint = string.Empty;

    // What a host publishes from generated code (spec_executor).
    internal string[] HostNamespaces = Array.Empty<string>();
    internal string ApiName = string.Empty;

    // The on-canvas shadow scope.
    internal HashSet<PolicyLayer> ShadowLayers = new();
    internal HashSet<string> Helpers = new(StringComparer.Ordinal);
    /// <summary>
    /// Read from the host's required eventRule object and kept apart from Rules, so RuleNames
    /// includes its rule name but NamedSymbols does not walk its sets.
    /// </summary>
    internal HostRule EventRule = new();
    internal List<HostRule> Rules = new();
    internal List<AllowList> AllowLists = new();
    /// <summary>
    /// Maps a member name to its capability id and hint, built only from capabilities whose hosts
    /// list names this host kind. A member listed by two such capabilities keeps the one read
    /// later.
    /// </summary>
    internal Dictionary<string, (string Capability, string Hint)> Gated = new(StringComparer.Ordinal);

    /// <summary>
    /// Every name the gate records a finding on, with the grammar part it belongs to —
    /// the surface the surface test certifies against the shipped API.
    /// </summary>
    public IEnumerable<(string Part, string Token)> NamedSymbols()
    {
        // A lazy iterator, so each enumeration reads the lists as they stand; rules come first in
        // document order, then allow-lists.
        foreach (HostRule r in Rules)
        {
            foreach (string ns in r.Namespaces) yield return ("namespace", ns);
            foreach (string ns in r.SetterNamespaces) yield return ("namespace", ns);
            foreach (string t in r.Types) yield return ("type", t);
            foreach (string t in r.ExceptTypes) yield return ("type", t);
            foreach (string m in r.Members) yield return ("member", m);
            foreach (string m in r.Setters) yield return ("setter", m);
        }

        foreach (AllowList a in AllowLists)
        {
            // A type-scoped list yields qualified names: type Foo with member Bar yields
            // ("member", "Foo.Bar"). A namespace-scoped list yields the bare member, and an entry
            // with both set yields each member twice, once in each form.
            if (a.Type is not null)
                foreach (string m in a.Members) yield return ("member", a.Type + "." + m);
            if (a.Namespace is not null)
                foreach (string m in a.Members) yield return ("member", m);
        }
    }

    /// <summary>Every rule name the data declares — the four SPEC_EXECUTOR_REJECTED details the harness may name.</summary>
    public IEnumerable<string> RuleNames() =>
        Rules.Select(r => r.Rule).Concat(AllowLists.Select(a => a.Rule)).Append(EventRule.Rule)
             .Distinct(StringComparer.Ordinal);

    /// <summary>
    /// One parsed document per host kind, keyed ordinally; the dictionary is also the lock that
    /// guards it.
    /// </summary>
    private static readonly Dictionary<string, PolicyData> EmbeddedCache = new(StringComparer.Ordinal);

    /// <summary>
    /// The policy data embedded in this assembly, loaded once per host kind. A broken
    /// document is fatal by design: a gate without its data must refuse, not admit.
    /// </summary>
    public static PolicyData Embedded(string hostKind)
    {
        // The lock is held across the read and the parse, so concurrent first calls for one host
        // kind load once. A throw caches nothing, so the next call tries the load again.
        lock (EmbeddedCache)
        {
            if (EmbeddedCache.TryGetValue(hostKind, out PolicyData? cached)) return cached;

            using Stream stream = typeof(PolicyData).Assembly.GetManifestResourceStream(ResourceName)
                ?? throw new PolicyDataException("the embedded " + ResourceName + " is missing from this build");
            // Load needs the whole document as one byte array because it both parses and hashes
            // the same bytes.
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            PolicyData data = Load(ms.ToArray(), hostKind);
            EmbeddedCache[hostKind] = data;
            return data;
        }
    }

    /// <summary>
    /// Matches only a stamp of exactly sixty-four lowercase hex digits. Any stamp in another form
    /// is not zeroed, and since the computed hash is always sixty-four lowercase hex digits, Read's
    /// ordinal comparison then fails.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex ShaField =
        new("\"sha256\"\\s*:\\s*\"[0-9a-f]{64}\"", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// The SHA-256 the data stamps itself with: of its own bytes with its <c>sha256</c>
    /// line held to sixty-four zeros. Holding the line rather than blanking it keeps the
    /// document's byte length fixed, so a consumer holding the reported offset of a
    /// malformed document computes the same positions this reader does.
    /// </summary>
    public static string ComputeSha256(byte[] json)
    {
        // CRLF is turned into LF first, so the same document checked out with either line ending
        // hashes alike.
        string text = Encoding.UTF8.GetString(json).Replace("\r\n", "\n");
        // Only the first match is replaced, so a later sha256 key stays in the hashed text as
        // written. The replacement writes one space after the colon whatever spacing matched. For
        // example, a stamped document and a copy with that value set to sixty-four zeros hash the
        // same.
        string unstamped = ShaField.Replace(text, "\"sha256\": \"" + new string('0', 64) + "\"", count: 1);
        // Lowercased so the result compares ordinally with the stamp the regex accepts.
        return System.Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(unstamped))).ToLowerInvariant();
    }

    /// <summary>Parses and verifies a policy document — its JSON, its hash, and its version.</summary>
    public static PolicyData Load(byte[] json, string hostKind)
    {
        System.Text.Json.JsonDocument doc;
        // A parse failure is reported with the parser's own message, which includes the position
        // of the error.
        try { doc = System.Text.Json.JsonDocument.Parse(json); }
        catch (System.Text.Json.JsonException ex)
        { throw new PolicyDataException("the policy data is not JSON: " + ex.Message); }

        // Read copies every value it keeps into strings, arrays and sets, so nothing taken from
        // the document is used after it is disposed here.
        using (doc)
        {
            // The filter wraps the errors GetProperty and the typed getters throw for a missing
            // key or a value of the wrong kind. A PolicyDataException thrown inside Read is not in
            // the filter and passes through with its own message.
            try { return Read(doc.RootElement, json, hostKind); }
            catch (Exception ex) when (ex is KeyNotFoundException or InvalidOperationException or ArgumentException)
            { throw new PolicyDataException("the policy data is malformed: " + ex.Message); }
        }
    }

    private static PolicyData Read(System.Text.Json.JsonElement root, byte[] json, string hostKind)
    {
        string version = root.GetProperty("version").GetString() ?? string.Empty;
        string declared = root.GetProperty("sha256").GetString() ?? string.Empty;
        // The hash is checked over the raw bytes before any host or rule data is read, so an
        // edited but unrestamped document is refused before its contents shape anything. The
        // stored Sha256 is the declared value, which equals the computed one past this point.
        string computed = ComputeSha256(json);
        if (!string.Equals(declared, computed, StringComparison.Ordinal))
            throw new PolicyDataException("the policy data's sha256 is " + declared +
                "; its content hashes to " + computed);

        // A top-level mode is refused outright; the mode may come only from the host's own
        // section.
        if (root.TryGetProperty("mode", out _))
            throw new PolicyDataException("the policy data has a mode for both hosts; each host holds its own");
        System.Text.Json.JsonElement hosts = root.GetProperty("hosts");
        // An unknown host kind is refused rather than given a default.
        if (!hosts.TryGetProperty(hostKind, out System.Text.Json.JsonElement host))
            throw new PolicyDataException("the policy data has no host " + hostKind);
        string modeName = host.GetProperty("mode").GetString() ?? string.Empty;
        // Mode names match case-sensitively: "Enforce" or a missing string (read as empty) throws.
        PolicyMode mode = modeName switch
        {
            "report" => PolicyMode.Report,
            "enforce" => PolicyMode.Enforce,
            _ => throw new PolicyDataException("the policy data's mode for " + hostKind +
                " is " + modeName + "; it must be report or enforce"),
        };

        // The net and generated sections are shared by every host kind; only the hosts entry
        // differs per host.
        System.Text.Json.JsonElement net = root.GetProperty("net");
        System.Text.Json.JsonElement generated = root.GetProperty("generated");

        var data = new PolicyData
        {
            Version = version,
            Sha256 = declared,
            HostKind = hostKind,
            Mode = mode,
            NetNamespaces = Set(net, "namespaces"),
            NetTypes = Set(net, "types"),
            NetDelegates = Set(net, "delegates"),
            NoSetterNamespaces = Strings(net, "noSetterNamespaces"),
            NoSetterMembers = Strings(net, "noSetterMembers"),
            DefaultHint = net.GetProperty("defaultHint").GetString() ?? string.Empty,
            GeneratedNamespace = generated.GetProperty("namespace").GetString() ?? string.Empty,
            EntryType = generated.GetProperty("entryType").GetString() ?? string.Empty,
            GeneratedHint = generated.GetProperty("hint").GetString() ?? string.Empty,
            HostNamespaces = Strings(host, "hostNamespaces"),
            ApiName = host.GetProperty("apiName").GetString() ?? string.Empty,
            Helpers = Set(host, "helpers"),
            EventRule = ReadRule(host.GetProperty("eventRule")),
        };
        // shadowLayers is optional, but any name in it that is not a known layer makes the load
        // fail.
        foreach (string layer in Strings(host, "shadowLayers")) data.ShadowLayers.Add(ParseLayer(layer));

        System.Text.Json.JsonElement restricted = net.GetProperty("restricted");
        foreach (System.Text.Json.JsonProperty prop in restricted.EnumerateObject())
        {
            // Each restricted entry needs asType as a JSON boolean and a hint string; its members
            // list may be absent.
            data.NetRestricted[prop.Name] = new RestrictedType(
                prop.Value.GetProperty("asType").GetBoolean(),
                Set(prop.Value, "members"),
                prop.Value.GetProperty("hint").GetString() ?? string.Empty);
        }

        System.Text.Json.JsonElement hints = net.GetProperty("hints");
        // Hint values must be strings or null; null becomes an empty hint, and a repeated key
        // keeps the later value.
        foreach (System.Text.Json.JsonProperty prop in hints.EnumerateObject())
            data.NetHints[prop.Name] = prop.Value.GetString() ?? string.Empty;

        System.Text.Json.JsonElement rules = host.GetProperty("rules");
        // Rules keep document order, which is also the order NamedSymbols and RuleNames yield them
        // in.
        foreach (System.Text.Json.JsonElement el in rules.EnumerateArray())
            data.Rules.Add(ReadRule(el));

        System.Text.Json.JsonElement allowLists = host.GetProperty("allowLists");
        foreach (System.Text.Json.JsonElement el in allowLists.EnumerateArray())
        {
            var a = new AllowList
            {
                Layer = ParseLayer(el.GetProperty("layer").GetString() ?? string.Empty),
                Rule = el.GetProperty("rule").GetString() ?? string.Empty,
                Hint = el.GetProperty("hint").GetString() ?? string.Empty,
                Namespace = el.TryGetProperty("namespace", out var ns) ? ns.GetString() : null,
                Type = el.TryGetProperty("type", out var t) ? t.GetString() : null,
                Members = Set(el, "members"),
            };
            data.AllowLists.Add(a);
        }

        System.Text.Json.JsonElement capabilities = root.GetProperty("capabilities");
        foreach (System.Text.Json.JsonProperty prop in capabilities.EnumerateObject())
        {
            // A capability applies only if its hosts list names this host kind exactly; one
            // without a hosts list applies to no host.
            if (!Strings(prop.Value, "hosts").Contains(hostKind, StringComparer.Ordinal)) continue;
            string hint = prop.Value.GetProperty("hint").GetString() ?? string.Empty;
            foreach (string member in Strings(prop.Value, "members"))
                data.Gated[member] = (prop.Name, hint);
        }

        return data;
    }

    /// <summary>
    /// Layer, rule and hint are required; every list is optional and reads as empty when absent.
    /// </summary>
    private static HostRule ReadRule(System.Text.Json.JsonElement el) => new()
    {
        Layer = ParseLayer(el.GetProperty("layer").GetString() ?? string.Empty),
        Rule = el.GetProperty("rule").GetString() ?? string.Empty,
        Hint = el.GetProperty("hint").GetString() ?? string.Empty,
        Namespaces = Strings(el, "namespaces"),
        ExceptTypes = Set(el, "exceptTypes"),
        Types = Set(el, "types"),
        Members = Set(el, "members"),
        MemberNames = Set(el, "memberNames"),
        MemberPrefixes = Strings(el, "memberPrefixes"),
        Setters = Set(el, "setters"),
        SetterNamespaces = Strings(el, "setterNamespaces"),
    };

    /// <summary>
    /// Only the three lowercase names are accepted. The exception for any other name is a
    /// PolicyDataException, so Load lets it through unwrapped.
    /// </summary>
    private static PolicyLayer ParseLayer(string name) => name switch
    {
        "envelope" => PolicyLayer.Envelope,
        "host" => PolicyLayer.Host,
        "net" => PolicyLayer.Net,
        _ => throw new PolicyDataException("the policy data names the layer " + name),
    };

    /// <summary>
    /// An absent property gives an empty array and a null entry gives an empty string. A present
    /// value that is not an array of strings throws InvalidOperationException, which Load reports
    /// as malformed data.
    /// </summary>
    private static string[] Strings(System.Text.Json.JsonElement el, string name) =>
        !el.TryGetProperty(name, out System.Text.Json.JsonElement v) ? Array.Empty<string>()
        : v.EnumerateArray().Select(x => x.GetString() ?? string.Empty).ToArray();

    /// <summary>
    /// Duplicate entries collapse into one, compared ordinally.
    /// </summary>
    private static HashSet<string> Set(System.Text.Json.JsonElement el, string name) =>
        new(Strings(el, name), StringComparer.Ordinal);
}

/// <summary>
/// One entry of the net.restricted map: the asType flag, the member names and the hint, set once by
/// Read.
/// </summary>
internal sealed class RestrictedType
{
    public RestrictedType(bool asType, HashSet<string> members, string hint)
    { AsType = asType; Members = members; Hint = hint; }

    public bool AsType { get; }
    public HashSet<string> Members { get; }
    public string Hint { get; }
}

/// <summary>
/// A field bag Read fills through an object initializer; the defaults are empty, so a rule that
/// omits a list reads as having none.
/// </summary>
internal sealed class HostRule
{
    public PolicyLayer Layer;
    public string Rule = string.Empty;
    public string Hint = string.Empty;
    public string[] Namespaces = Array.Empty<string>();
    public HashSet<string> ExceptTypes = new(StringComparer.Ordinal);
    public HashSet<string> Types = new(StringComparer.Ordinal);
    public HashSet<string> Members = new(StringComparer.Ordinal);
    public HashSet<string> MemberNames = new(StringComparer.Ordinal);
    public string[] MemberPrefixes = Array.Empty<string>();
    public HashSet<string> Setters = new(StringComparer.Ordinal);
    public string[] SetterNamespaces = Array.Empty<string>();
}

/// <summary>
/// Namespace and Type stay null when the document's entry lacks them; NamedSymbols uses that null
/// to pick bare or qualified member names.
/// </summary>
internal sealed class AllowList
{
    public PolicyLayer Layer;
    public string Rule = string.Empty;
    public string? Namespace;
    public string? Type;
    public HashSet<string> Members = new(StringComparer.Ordinal);
    public string Hint = string.Empty;
}
