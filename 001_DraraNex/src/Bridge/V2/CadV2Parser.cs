/*
 * Checks a protocol 2 message in a fixed order and returns a V2Parse that holds either a V2Message
 * or a refusal code with error text. LooksLikeV2 is a cheap routing test. Parse repeats the
 * version test, then checks size, text validity, type, id, envelope keys, timestamps, host,
 * document and nonce, and returns at the first failure. A cad.hello or cad.receipt.query result is
 * built inside Parse. A cad.command instead passes its payload to CadV2Token.Verify, and only the
 * command JSON that comes back goes to Command for the per-kind field rules. A refusal names as
 * much of the request as was read before it failed, so later failures carry more identity.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DraraNex.Bridge.V2
{
    /// <summary>Observes the protocol 2 wire and decides, without touching a host.
    /// It sits in front of the legacy parser: a message that is not an object
    /// with an integer "v" of 2 is not its business.</summary>
    public static class CadV2Parser
    {
        /// <summary>The keys a v2 envelope carries.</summary>
        private static readonly string[] EnvelopeKeys =
            { "v", "type", "id", "issuedAt", "expiresAt", "nonce", "host", "document", "payload" };

        /// <summary>
        /// A hello envelope has no host or document. ExactKeys against this list refuses a hello
        /// that carries either, just as EnvelopeKeys refuses a command or receipt query that lacks
        /// them.
        /// </summary>
        private static readonly string[] HelloKeys =
            { "v", "type", "id", "issuedAt", "expiresAt", "nonce", "payload" };

        /// <summary>
        /// Returns the exact payload key list for a verified command kind, and Command passes it to
        /// ExactKeys, so any field not listed is refused as unexpected. The default arm holds the
        /// fields that Command's capture branch reads, and any kind not named above receives it.
        /// The optional keys consents and viewRef are not listed here; Command appends them only
        /// when they are present.
        /// </summary>
        private static string[] PayloadKeys(string kind) =>
            kind switch
            {
                "execute" => new[] { "commandId", "planId", "stepId", "kind", "language", "code",
                    "summary", "snapshotPolicy", "timeBudgetMs", "scope" },
                "archicad" => new[] { "commandId", "planId", "stepId", "kind", "commands",
                    "summary", "snapshotPolicy", "timeBudgetMs", "scope" },
                "undo" => new[] { "commandId", "planId", "stepId", "kind", "target", "summary" },
                "restore_snapshot" => new[] { "commandId", "planId", "stepId", "kind",
                    "snapshotId", "summary", "acceptLostEdits" },
                "query" => new[] { "commandId", "planId", "stepId", "kind", "language", "code",
                    "summary", "timeBudgetMs" },
                // No scope: the exports only read.
                "export_model" => new[] { "commandId", "planId", "stepId", "kind", "summary",
                    "modelId", "uploadUrl", "maxBytes", "timeBudgetMs" },
                "export_document" => new[] { "commandId", "planId", "stepId", "kind", "summary",
                    "exportId", "format", "viewRefs", "uploadUrl", "maxBytes", "timeBudgetMs" },
                _ => new[] { "commandId", "planId", "stepId", "kind", "summary", "view", "angle",
                    "zoomTo", "level", "maxDimension", "format", "timeBudgetMs" },
            };

        // ── shape ───────────────────────────────────────────────────────────

        /// <summary>True when the raw text is an object whose "v" is the
        /// integer 2 — the cheapest test, run before anything else. An
        /// oversized message is judged by a plain text search; one that
        /// cannot be parsed reports <paramref name="unparseable"/>.</summary>
        public static bool LooksLikeV2(string raw, out bool unparseable)
        {
            // unparseable is set only for empty text and for text that fails to parse. The
            // oversized path below returns without parsing and leaves it false, even when the text
            // is not JSON at all.
            unparseable = false;
            if (string.IsNullOrEmpty(raw))
            {
                unparseable = true;
                return false;
            }
            // Above 262144 UTF-8 bytes the text is never parsed, and an ordinal substring search
            // decides instead, allowing zero or one space after the colon. A 300000-byte message
            // containing "v": 2 returns true, while one written as "v" : 2 returns false. Parse
            // still refuses such a message, because it applies the same byte limit before parsing.
            if (Encoding.UTF8.GetByteCount(raw) > 262144)
                return raw.Contains("\"v\":2", StringComparison.Ordinal)
                       || raw.Contains("\"v\": 2", StringComparison.Ordinal);
            try
            {
                // Default options are used here. A message nested deeper than the 32 levels Parse
                // allows, but within the default limit, can therefore report true, and Parse then
                // refuses it as not JSON.
                using var document = JsonDocument.Parse(raw);
                var root = document.RootElement;
                // Both the number kind and an exact Int32 read are required. A string "2", the
                // number 2.5 or a value beyond Int32 range all return false without setting
                // unparseable.
                return root.ValueKind == JsonValueKind.Object
                       && CadV2Token.TryField(document.RootElement, "v", out var v)
                       && v.ValueKind == JsonValueKind.Number
                       && v.TryGetInt32(out var version) && version == 2;
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException)
            {
                // Only JSON syntax and argument exceptions become an unparseable result; anything
                // else thrown while checking propagates to the caller.
                unparseable = true;
                return false;
            }
        }

        // ── parse ───────────────────────────────────────────────────────────

        /// <summary>Parse one protocol 2 request. Verification needs the raw
        /// message, so it runs here; on success the verified command is
        /// parsed strictly and rides with the envelope as the request.</summary>
        public static V2Parse Parse(string raw, CadV2Signing? signing = null)
        {
            // Fail is used here rather than Nested because nothing about the request is known yet.
            // The result carries no id or type, and IsV2 keeps its default.
            if (string.IsNullOrEmpty(raw))
                return Fail("INVALID_REQUEST", "empty message");
            // The count is of UTF-8 bytes, not characters. For example, 100000 characters that
            // each encode to three bytes count as 300000 and are refused here without parsing.
            var bytes = Encoding.UTF8.GetByteCount(raw);
            if (bytes > 262144)
                return Fail("INVALID_REQUEST",
                    $"message is {bytes} bytes; the limit is 196608");
            JsonDocument document;
            try
            {
                // MaxDepth 32 bounds nesting. Deeper input throws JsonException, which the catch
                // below turns into an INVALID_REQUEST starting with "not JSON".
                document = JsonDocument.Parse(raw, new JsonDocumentOptions { MaxDepth = 32 });
            }
            catch (Exception ex) when (ex is JsonException or ArgumentException)
            {
                return Fail("INVALID_REQUEST", "not JSON: " + Short(ex.Message));
            }

            // The document is disposed on every return from this block, including each early
            // refusal. No JsonElement taken from root may be kept in the result; only values read
            // out of the elements are stored.
            using (document)
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object)
                    return Fail("INVALID_REQUEST", "the message is not a JSON object");

                // id and type are read before the version test so that even a version refusal can
                // name them. An id that does not match CadV2.UuidPattern is kept as null rather
                // than echoed back.
                var rawId = Str("id");
                var id = rawId is not null && CadV2.UuidPattern.IsMatch(rawId) ? rawId : null;
                var type = Str("type");
                // A type longer than 64 characters is not echoed as RequestType. The full type
                // still drives the dispatch below and appears, trimmed by Short, in the
                // UNSUPPORTED message.
                var requestType = type is not null && type.Length <= 64 ? type : null;

                // Parse does not rely on LooksLikeV2 having run: it repeats the integer-2 test. It
                // refuses through Fail, so this refusal has IsV2 unset, unlike every refusal made
                // through Nested.
                if (!CadV2Token.TryField(root, "v", out var versionElement)
                    || versionElement.ValueKind != JsonValueKind.Number
                    || !versionElement.TryGetInt32(out var version) || version != 2)
                    return Fail("INVALID_REQUEST", "v must be 2", id, requestType);

                // Captured before the structural checks: a structural
                // INVALID_REQUEST that still names its commandId gives the
                // concentrator and the audit a command identity instead of
                // an anonymous failure.
                string? commandId = null;
                // These unverified values only ever reach refusals made through Nested. A
                // successful command gets its commandId and kind from Command, which reads them
                // again from the verified command JSON. A hello or receipt query leaves both null,
                // because the test below requires type cad.command.
                string? commandKind = null;
                if (type == "cad.command"
                    && CadV2Token.TryField(root, "payload", out var eagerPayload))
                {
                    (commandId, commandKind) = CadV2Token.Unverified(eagerPayload);
                }

                // The payload is skipped only for cad.command, whose payload is walked after
                // verification. For hello and receipt query, the payload value goes through the
                // same text check as every other envelope value.
                if (!EnvelopeIsText(root, type == "cad.command"))
                    return Nested("INVALID_REQUEST",
                        "the message has text that is not valid UTF-16 (an escaped lone surrogate)");

                // This second limit is applied after parsing so that the refusal can name id, type
                // and command identity. A 200000-byte message is refused here through Nested with
                // those names, while a 300000-byte one was already refused above through Fail with
                // none.
                if (bytes > 196608)
                    return Nested("INVALID_REQUEST",
                        $"message is {bytes} bytes; the limit is 196608");

                // "cad.receipt.query" never touches a host.
                if (type != "cad.hello" && type != "cad.command"
                    && type != "cad.receipt.query")
                    return Nested("UNSUPPORTED",
                        $"unknown v2 message type {Short(type ?? "<none>")}");
                // The id is checked after the type, so a message with both an unknown type and a
                // malformed id is refused as UNSUPPORTED. Every accepted type needs an id that
                // matches the uuid pattern.
                if (id is null)
                    return Nested("INVALID_REQUEST", "id must be a canonical uuid");

                // ExactKeys refuses missing, unexpected and duplicate keys, so once it passes,
                // every GetProperty on root below finds its property. A hello must match the seven
                // HelloKeys, and the other two types must match the nine EnvelopeKeys.
                if (!ExactKeys(root, type == "cad.hello" ? HelloKeys : EnvelopeKeys, out var problem))
                    return Nested("INVALID_REQUEST", "envelope: " + problem);
                // Both timestamps must parse, but Parse only carries them into the message. It
                // compares them neither with each other nor with the clock.
                if (!TryDate(root, "issuedAt", out var issued) || !TryDate(root, "expiresAt", out var expiresAt))
                    return Nested("INVALID_REQUEST", "issuedAt and expiresAt must be RFC 3339 timestamps with a zone");
                // A nonce that is not a string becomes an empty string here instead of a refusal.
                // Whether it is refused is then decided by the nonce pattern test in each branch
                // below.
                var nonce = root.GetProperty("nonce").ValueKind == JsonValueKind.String
                    ? root.GetProperty("nonce").GetString() ?? string.Empty
                    : string.Empty;

                // For hello and receipt query a non-object payload is refused at once. A command's
                // payload may be any JSON value at this point, because only CadV2Token.Verify
                // looks at it next.
                var payload = root.GetProperty("payload");
                // A signed command's payload rides inside the signed token
                // object; the object check for it runs after verification.
                if (payload.ValueKind != JsonValueKind.Object && type != "cad.command")
                    return Nested("INVALID_REQUEST", "payload must be an object");

                if (type == "cad.hello")
                {
                    // hello carries at most one integer minor.
                    int? helloMinor = null;
                    // Every property must be an Int32 named "minor", and only one may appear. {}
                    // gives a null minor and {"minor": 5} gives 5. {"minor": "2"} is refused, and
                    // so is {"minor": 2, "minor": 2}, because helloMinor is already set when the
                    // repeated name arrives.
                    foreach (var property in payload.EnumerateObject())
                    {
                        if (property.Name != "minor"
                            || property.Value.ValueKind != JsonValueKind.Number
                            || !property.Value.TryGetInt32(out var value)
                            || helloMinor is not null)
                            return Nested("INVALID_REQUEST", "cad.hello payload must be {\"minor\": 2}");
                        helloMinor = value;
                    }

                    // The nonce is tested after the payload. A hello with both a bad payload and a
                    // bad nonce is therefore refused as INVALID_REQUEST, not BAD_NONCE.
                    if (!CadV2.NoncePattern.IsMatch(nonce))
                        return Nested("BAD_NONCE", "nonce must be 64 lowercase hex characters");
                    // A hello result has no Host, Document or command fields, since its envelope
                    // carries no host or document.
                    return new V2Parse
                    {
                        IsV2 = true, Id = id, RequestType = type,
                        Message = new V2Message
                        {
                            Type = type, Id = id, IssuedAt = issued, ExpiresAt = expiresAt,
                            Nonce = nonce, RawBytes = bytes, HelloMinor = helloMinor,
                        },
                    };
                }

                // Host and document are required for both remaining types. A malformed host is
                // reported before the document, and problemHost names the first failing field.
                if (!TryHost(root.GetProperty("host"), out var host, out var problemHost))
                    return Nested("INVALID_REQUEST", "host: " + problemHost);
                if (!TryDocument(root.GetProperty("document"), out var doc, out var problemDoc))
                    return Nested("INVALID_REQUEST", "document: " + problemDoc);

                // A receipt query is not verified. It needs only a well-formed commandId and
                // nonce, and returns before CadV2Token.Verify is reached.
                if (type == "cad.receipt.query")
                {
                    // The payload is exactly {commandId}.
                    if (!ExactKeys(payload, new[] { "commandId" }, out var receiptProblem))
                        return Nested("INVALID_REQUEST", "payload: " + receiptProblem);
                    // GetString is reached only when the kind is String, because the || stops at
                    // the first true test. The null-forgiving operator is therefore not hit for
                    // other kinds.
                    var queried = payload.GetProperty("commandId");
                    if (queried.ValueKind != JsonValueKind.String
                        || !CadV2.CommandIdPattern.IsMatch(queried.GetString()!))
                        return Nested("INVALID_REQUEST", "payload.commandId is not a commandId");

                    if (!CadV2.NoncePattern.IsMatch(nonce))
                        return Nested("BAD_NONCE", "nonce must be 64 lowercase hex characters");
                    return new V2Parse
                    {
                        IsV2 = true, Id = id, RequestType = type,
                        Message = new V2Message
                        {
                            Type = type, Id = id, IssuedAt = issued, ExpiresAt = expiresAt,
                            Nonce = nonce, Host = host, Document = doc, RawBytes = bytes,
                            QueryCommandId = queried.GetString(),
                        },
                    };
                }

                // For a command the nonce is tested before the token, so a bad nonce is refused as
                // BAD_NONCE without running the signature check.
                if (!CadV2.NoncePattern.IsMatch(nonce))
                    return Nested("BAD_NONCE", "nonce must be 64 lowercase hex characters");

                // Verification runs before a single payload field is
                // trusted: on success the command inside the token object
                // is what the strict rules in Command parse.
                TokenVerdict verdict;
                try
                {
                    // A null signing argument falls back to CadV2Signing.None. The host and the
                    // document id are handed to the check along with the payload. doc and host are
                    // non-null here because TryHost and TryDocument succeeded above.
                    verdict = CadV2Token.Verify(payload, signing ?? CadV2Signing.None, host, doc!.Id);
                }
                catch (Exception ex)
                {
                    // A hostile token may make the check throw; it is
                    // refused without running the command.
                    return Nested("INTERNAL",
                        $"the token could not be checked ({ex.GetType().Name}: {Short(ex.Message)}); nothing ran");
                }
                // The verdict's own code and message are passed through unchanged, and the refusal
                // names only the unverified identity captured earlier.
                if (!verdict.Ok)
                    return Nested(verdict.Code, verdict.Message);

                // The verified command text is parsed as a separate document with the same depth
                // limit. The using keeps it alive until Command has built its result, which holds
                // only values read out of it.
                using var inner = JsonDocument.Parse(verdict.CommandJson,
                    new JsonDocumentOptions { MaxDepth = 32 });
                // The kid and policy mode from the verdict go into the message as SignedBy and
                // PolicyMode. The Envelope record carries the fields already checked above.
                return Command(inner.RootElement,
                    new Envelope(id, type!, issued, expiresAt, nonce, host!, doc, bytes), verdict.Kid,
                    verdict.PolicyMode);

                // A string field of the root, or null when it is missing or
                // not valid text.
                string? Str(string name) =>
                    CadV2Token.TryField(root, name, out var element)
                    && element.ValueKind == JsonValueKind.String
                    && CadV2Token.TryString(element, out var v)
                        ? v : null;

                // A refusal that names whatever of the request is known.
                V2Parse Nested(string code, string error) =>
                    new()
                    {
                        Code = code, Error = error, Id = id, RequestType = requestType,
                        CommandId = commandId, CommandKind = commandKind, IsV2 = true
                    };
            }
        }

        /// <summary>Whether every property name and string value of the
        /// envelope is valid .NET text. A command's payload is left for
        /// after verification.</summary>
        private static bool EnvelopeIsText(JsonElement root, bool withoutPayload)
        {
            // Each property name is decoded before its value is checked, and both must be valid
            // text for the envelope to pass.
            foreach (var property in root.EnumerateObject())
            {
                string? name;
                // The name getter throws InvalidOperationException when it cannot decode the name.
                // That counts here as not text instead of escaping to the caller.
                try { name = property.Name; }
                catch (InvalidOperationException) { return false; }
                if (withoutPayload && name == "payload") continue; // walked after verification
                if (!CadV2Token.IsText(property.Value)) return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the per-kind rules to the command JSON returned by verification. It first reads
        /// commandId, kind and planId only to name refusals. It then checks exact keys, consents,
        /// plan and step ids and summary, followed by the fields of the one kind branch that
        /// matches. Every refusal goes through Bad and is marked Verified. The success result
        /// merges the envelope with the fields the branch filled, and fields of other kinds keep
        /// their defaults.
        /// </summary>
        private static V2Parse Command(JsonElement payload, Envelope envelope, string? kid,
            CyriTra.PolicyMode? policyMode = null)
        {
            var id = envelope.Id;
            var type = envelope.Type;
            string? commandId = null;
            string? commandKind = null;
            string? readablePlan = null;
            // Bad captures commandId, commandKind and readablePlan. Each refusal therefore names
            // whichever of them passed its test, even when another of them failed.
            V2Parse Bad(string code, string error) =>
                // structural failures still name the command when they can
                new V2Parse { Code = code, Error = error, Id = id, RequestType = type, CommandId = commandId,
                    CommandKind = commandKind, PlanId = readablePlan, IsV2 = true, Verified = true };

            // Only enough of the payload is read for the refusal to name it.
            if (payload.TryGetProperty("commandId", out var commandIdElement)
                && commandIdElement.ValueKind == JsonValueKind.String
                && CadV2.CommandIdPattern.IsMatch(commandIdElement.GetString()!))
                commandId = commandIdElement.GetString();
            // A kind outside CadV2.Kinds leaves commandKind null and is refused below with the
            // full list. A malformed commandId is refused before the kind is reported.
            if (payload.TryGetProperty("kind", out var kindElement)
                && kindElement.ValueKind == JsonValueKind.String
                && CadV2.Kinds.Contains(kindElement.GetString()))
                commandKind = kindElement.GetString();
            // readablePlan only labels refusals. The planId stored in the result comes from
            // TryNullableToken, which also accepts an explicit null.
            if (payload.TryGetProperty("planId", out var planIdElement)
                && planIdElement.ValueKind == JsonValueKind.String
                && CadV2.IdTokenPattern.IsMatch(planIdElement.GetString()!))
                readablePlan = planIdElement.GetString();

            if (commandId is null)
                return Bad("INVALID_REQUEST", "payload.commandId is missing or malformed");
            if (commandKind is null)
                return Bad("INVALID_REQUEST",
                    "payload.kind must be one of " + string.Join(", ", CadV2.Kinds));

            // The cast lets Append extend the sequence without touching the array from
            // PayloadKeys. ToArray then turns the final sequence into the exact key set.
            var required = PayloadKeys(commandKind) as IEnumerable<string>;
            // An execute may carry a consent ledger and a capture may name
            // a view; each key is admitted only when present.
            if (commandKind == "execute" && payload.TryGetProperty("consents", out _))
                required = required.Append("consents");
            // For capture, viewRef becomes allowed only by being present. Its absence is handled
            // by the named-view rule in the capture branch.
            if (commandKind == "capture" && payload.TryGetProperty("viewRef", out _))
                required = required.Append("viewRef");
            // Once this passes, every required key is present exactly once, so each GetProperty
            // below finds its key. Any field outside the kind's list is refused by name.
            if (!ExactKeys(payload, required.ToArray(), out var problem))
                return Bad("INVALID_REQUEST", "payload: " + problem);

            // Only execute can carry a ledger. Every other kind, and an execute without consents,
            // gets ConsentSchema.None.
            var consents = ConsentSchema.None;
            if (commandKind == "execute" && payload.TryGetProperty("consents", out var consentsElement))
            {
                // The ledger's own error text is appended after "payload.consents". On success,
                // its Ids become the message's Consents.
                var ledger = ConsentSchema.Check(consentsElement);
                if (!ledger.Ok)
                    return Bad("INVALID_REQUEST", "payload.consents " + ledger.Error);
                consents = ledger.Ids;
            }

            // A null planId marks a card action for execute and archicad, and the scope rule below
            // depends on it. An explicit null is accepted as null, while a number is refused.
            if (!TryNullableToken(payload, "planId", out var planId))
                return Bad("INVALID_REQUEST", "payload.planId must be null or [A-Za-z0-9_-]{1,64}");
            if (!TryNullableToken(payload, "stepId", out var stepId))
                return Bad("INVALID_REQUEST", "payload.stepId must be null or [A-Za-z0-9_-]{1,64}");
            // Length is counted in UTF-16 code units. 400 is accepted and 401 refused, and an
            // empty string or a non-string value is refused.
            var summary = payload.GetProperty("summary").ValueKind == JsonValueKind.String
                ? payload.GetProperty("summary").GetString() : null;
            if (summary is null || summary.Length < 1 || summary.Length > 400)
                return Bad("INVALID_REQUEST", "payload.summary must be 1-400 characters");

            // Every kind-specific output starts at null, empty or zero and is set only in its own
            // kind's branch. An undo result therefore has TimeBudgetMs 0, and a query has no
            // SnapshotPolicy.
            string? language = null, code = null, snapshotPolicy = null, view = null, angle = null,
                    level = null, format = null, undoOf = null, plan = null, snapshotId = null,
                    viewRef = null, modelId = null, uploadUrl = null, exportId = null;
            IReadOnlyList<string> zoomTo = Array.Empty<string>();
            IReadOnlyList<string> viewRefs = Array.Empty<string>();
            int? acceptLostEdits = null;
            int timeBudgetMs = 0, maxDimension = 0, maxBytes = 0;
            V2Scope? scope = null;

            if (commandKind is "execute" or "archicad")
            {
                snapshotPolicy = payload.GetProperty("snapshotPolicy").ValueKind == JsonValueKind.String
                    ? payload.GetProperty("snapshotPolicy").GetString() : null;
                // The is-not pattern also refuses null, so a non-string snapshotPolicy falls into
                // the same refusal.
                if (snapshotPolicy is not ("before_action" or "before_plan" or "none"))
                    return Bad("INVALID_REQUEST", "payload.snapshotPolicy must be before_action, before_plan or none");

                // A card action (no planId) carries no scope; a plan step
                // write carries one.
                var scopeElement = payload.GetProperty("scope");
                // Scope depends on planId: a null planId needs a null scope, and a set planId
                // needs an object. For example, planId "p1" with scope null is refused, and planId
                // null with scope {} is refused before the scope is parsed.
                if (planId is null && scopeElement.ValueKind != JsonValueKind.Null)
                    return Bad("INVALID_REQUEST", "payload.scope must be null for a card action (planId null)");
                if (planId is not null && scopeElement.ValueKind != JsonValueKind.Object)
                    return Bad("INVALID_REQUEST", "payload.scope must be an object {ids, categories, fromPlans} for a plan step write (planId set)");
                if (scopeElement.ValueKind == JsonValueKind.Object
                    && !TryScope(scopeElement, out scope, out var scopeProblem))
                    return Bad("INVALID_REQUEST", "payload.scope: " + scopeProblem);
            }

            // export_model and export_document are reads and carry no
            // scope, but they may take longer than other commands.
            if (commandKind is "execute" or "archicad" or "query" or "capture"
                or "export_model" or "export_document")
            {
                // Exports get a ceiling of 120000 ms and the other kinds 30000 ms; undo and
                // restore_snapshot skip this block and keep 0. For example, a query with 45000 is
                // refused while an export_model with 45000 passes. 999 and fractional numbers are
                // refused for every kind.
                var timeBudgetCeiling = commandKind is "export_model" or "export_document"
                    ? 120000 : 30000;
                var timeBudget = payload.GetProperty("timeBudgetMs");
                if (timeBudget.ValueKind != JsonValueKind.Number
                    || !timeBudget.TryGetInt32(out timeBudgetMs)
                    || timeBudgetMs < 1000 || timeBudgetMs > timeBudgetCeiling)
                    return Bad("INVALID_REQUEST", $"payload.timeBudgetMs must be an integer 1000-{timeBudgetCeiling}");
            }

            if (commandKind is "execute" or "query")
            {
                language = payload.GetProperty("language").ValueKind == JsonValueKind.String
                    ? payload.GetProperty("language").GetString() : null;
                if (language is not ("csharp" or "python" or "ruby"))
                    return Bad("INVALID_REQUEST", "payload.language must be csharp, python or ruby");
                code = payload.GetProperty("code").ValueKind == JsonValueKind.String
                    ? payload.GetProperty("code").GetString() : null;
                if (string.IsNullOrEmpty(code))
                    return Bad("INVALID_REQUEST", "payload.code must be a non-empty string");
                // Both UTF-16 length and UTF-8 bytes are capped. 30000 characters that each take
                // three bytes pass the length test but count 90000 bytes, so they are refused with
                // the byte count in the message.
                var codeBytes = Encoding.UTF8.GetByteCount(code);
                if (code.Length > 65536 || codeBytes > 65536)
                    return Bad("INVALID_REQUEST", $"payload.code is {codeBytes} bytes; the limit is 65536");
            }
            else if (commandKind == "archicad")
            {
                // An empty commands array passes; only the array kind is tested.
                var commands = payload.GetProperty("commands");
                if (commands.ValueKind != JsonValueKind.Array)
                    return Bad("INVALID_REQUEST", "payload.commands must be an array");
                // The elements keep their shape.
            }
            else if (commandKind == "undo")
            {
                var target = payload.GetProperty("target");
                if (target.ValueKind != JsonValueKind.Object)
                    return Bad("INVALID_REQUEST", "payload.target must be an object");
                // The two ExactKeys errors are discarded so that a target failing both forms gets
                // one combined message. A target holding both commandId and planId fails each form
                // and is refused.
                if (ExactKeys(target, new[] { "commandId" }, out _))
                {
                    var targetId = target.GetProperty("commandId");
                    if (targetId.ValueKind != JsonValueKind.String || !CadV2.CommandIdPattern.IsMatch(targetId.GetString()!))
                        return Bad("INVALID_REQUEST", "payload.target.commandId is not a commandId");
                    undoOf = targetId.GetString();
                }
                else if (ExactKeys(target, new[] { "planId" }, out _))
                {
                    var targetPlan = target.GetProperty("planId");
                    if (targetPlan.ValueKind != JsonValueKind.String || !CadV2.IdTokenPattern.IsMatch(targetPlan.GetString()!))
                        return Bad("INVALID_REQUEST", "payload.target.planId must be [A-Za-z0-9_-]{1,64}");
                    plan = targetPlan.GetString();
                }
                else
                {
                    return Bad("INVALID_REQUEST", "payload.target must be exactly {commandId} or {planId}");
                }
            }
            else if (commandKind == "restore_snapshot")
            {
                var snapshot = payload.GetProperty("snapshotId");
                // snapshotId must be a string matching CadV2.IdTokenPattern. A null or a number is
                // refused with the same message.
                if (snapshot.ValueKind != JsonValueKind.String || !CadV2.IdTokenPattern.IsMatch(snapshot.GetString()!))
                    return Bad("INVALID_REQUEST", "payload.snapshotId must be [A-Za-z0-9_-]{1,64}");
                snapshotId = snapshot.GetString();
                var accept = payload.GetProperty("acceptLostEdits");
                // null keeps acceptLostEdits null, and 0 or a positive Int32 is stored. -1, 1.5, a
                // string, or a number beyond Int32 range is refused.
                if (accept.ValueKind == JsonValueKind.Number && accept.TryGetInt32(out var n) && n >= 0)
                    acceptLostEdits = n;
                else if (accept.ValueKind != JsonValueKind.Null)
                    return Bad("INVALID_REQUEST", "payload.acceptLostEdits must be null or an integer >= 0");
            }
            else if (commandKind == "capture")
            {
                var viewElement = payload.GetProperty("view");
                view = viewElement.ValueKind == JsonValueKind.String ? viewElement.GetString() : null;
                // view must be in CadV2.Views, and the named-view, 3d and plan rules below are all
                // keyed on this value.
                if (view is null || !CadV2.Views.Contains(view))
                    return Bad("INVALID_REQUEST", "payload.view must be plan, 3d, current or named");
                // viewRef and view are tied both ways: a viewRef with view "plan" is refused, and
                // view "named" without a viewRef is refused. A whitespace-only viewRef is also
                // refused even though its length passes.
                if (payload.TryGetProperty("viewRef", out var viewRefElement))
                {
                    if (view != "named")
                        return Bad("INVALID_REQUEST", "payload.viewRef is only for view named");
                    viewRef = viewRefElement.ValueKind == JsonValueKind.String ? viewRefElement.GetString() : null;
                    if (viewRef is null || viewRef.Length is < 1 or > 160 || string.IsNullOrWhiteSpace(viewRef))
                        return Bad("INVALID_REQUEST", "payload.viewRef must be a view id or name of 1-160 characters");
                }
                else if (view == "named")
                {
                    return Bad("INVALID_REQUEST", "payload.viewRef is required for view named");
                }
                var angleElement = payload.GetProperty("angle");
                // angle must be one of CadV2.Angles for view 3d and null for every other view, so
                // an angle string with view "plan" is refused.
                if (view == "3d")
                {
                    angle = angleElement.ValueKind == JsonValueKind.String ? angleElement.GetString() : null;
                    if (angle is null || !CadV2.Angles.Contains(angle))
                        return Bad("INVALID_REQUEST", "payload.angle must be one of " + string.Join(", ", CadV2.Angles) + " for view 3d");
                }
                else if (angleElement.ValueKind != JsonValueKind.Null)
                {
                    return Bad("INVALID_REQUEST", "payload.angle must be null unless view is 3d");
                }
                var zoomToElement = payload.GetProperty("zoomTo");
                if (zoomToElement.ValueKind != JsonValueKind.Array)
                    return Bad("INVALID_REQUEST", "payload.zoomTo must be an array");
                // Entries are checked in order for kind, length and ordinal uniqueness, so "A" and
                // "a" both pass. The count limit is tested after the loop, so 101 distinct valid
                // ids are refused only after all of them have been read.
                var ids = new List<string>();
                foreach (var entry in zoomToElement.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.String
                        || entry.GetString() is not { Length: >= 1 and <= 160 } zoomId)
                        return Bad("INVALID_REQUEST", "payload.zoomTo entries must be strings of 1-160 characters");
                    if (ids.Contains(zoomId, StringComparer.Ordinal))
                        return Bad("INVALID_REQUEST", "payload.zoomTo entries must be unique");
                    ids.Add(zoomId);
                }
                if (ids.Count > 100)
                    return Bad("INVALID_REQUEST", "payload.zoomTo has more than 100 ids");
                zoomTo = ids;
                // level may be null for any view. A string level is accepted only with view
                // "plan", and its length is tested before the view.
                var levelElement = payload.GetProperty("level");
                if (levelElement.ValueKind == JsonValueKind.String)
                {
                    level = levelElement.GetString();
                    if (level is null || level.Length is < 1 or > 160)
                        return Bad("INVALID_REQUEST", "payload.level must be null or 1-160 characters");
                    if (view != "plan")
                        return Bad("INVALID_REQUEST", "payload.level is only for view plan");
                }
                else if (levelElement.ValueKind != JsonValueKind.Null)
                {
                    return Bad("INVALID_REQUEST", "payload.level must be null or a string");
                }
                var maxDimensionElement = payload.GetProperty("maxDimension");
                // 256 and 2048 pass. 255, 2049 and fractional numbers are refused.
                if (maxDimensionElement.ValueKind != JsonValueKind.Number
                    || !maxDimensionElement.TryGetInt32(out maxDimension)
                    || maxDimension < 256 || maxDimension > 2048)
                    return Bad("INVALID_REQUEST", "payload.maxDimension must be an integer 256-2048");
                var formatElement = payload.GetProperty("format");
                format = formatElement.ValueKind == JsonValueKind.String ? formatElement.GetString() : null;
                if (format is null || !CadV2.Formats.Contains(format))
                    return Bad("INVALID_REQUEST", "payload.format must be png or jpeg");
            }
            else if (commandKind == "export_model")
            {
                // The model id's form is enforced here, once.
                var modelElement = payload.GetProperty("modelId");
                modelId = modelElement.ValueKind == JsonValueKind.String ? modelElement.GetString() : null;
                if (modelId is null || !CadV2.ModelIdPattern.IsMatch(modelId))
                    return Bad("INVALID_REQUEST", "payload.modelId must be a lowercase uuid v4");
                var uploadElement = payload.GetProperty("uploadUrl");
                uploadUrl = uploadElement.ValueKind == JsonValueKind.String ? uploadElement.GetString() : null;
                // The out value of TryUploadUrl is discarded, and the stored UploadUrl is the
                // original string that passed the test.
                if (!CadV2.TryUploadUrl(uploadUrl, out _))
                    return Bad("INVALID_REQUEST",
                        "payload.uploadUrl must be an https URL, or http on 127.0.0.1 or localhost, of at most 4096 characters");
                var maxBytesElement = payload.GetProperty("maxBytes");
                // For a model export, 1 through 209715200 inclusive pass. 0 and values beyond
                // Int32 range are refused.
                if (maxBytesElement.ValueKind != JsonValueKind.Number
                    || !maxBytesElement.TryGetInt32(out maxBytes)
                    || maxBytes < 1 || maxBytes > 209715200)
                    return Bad("INVALID_REQUEST", "payload.maxBytes must be an integer 1-209715200");
            }
            else if (commandKind == "export_document")
            {
                var exportElement = payload.GetProperty("exportId");
                exportId = exportElement.ValueKind == JsonValueKind.String ? exportElement.GetString() : null;
                // exportId must match CadV2.ExportIdPattern, and the string that passed is stored
                // as ExportId.
                if (exportId is null || !CadV2.ExportIdPattern.IsMatch(exportId))
                    return Bad("INVALID_REQUEST", "payload.exportId must be a lowercase uuid v4");
                var formatText = payload.GetProperty("format");
                // pdf is the only value; anything else is UNSUPPORTED,
                // never coerced.
                format = formatText.ValueKind == JsonValueKind.String ? formatText.GetString() : null;
                // The comparison is ordinal and case-sensitive, so "PDF" is refused as
                // UNSUPPORTED, and so is a non-string format.
                if (!string.Equals(format, "pdf", StringComparison.Ordinal))
                    return Bad("UNSUPPORTED", "payload.format must be pdf; nothing was exported");
                var refsElement = payload.GetProperty("viewRefs");
                if (refsElement.ValueKind != JsonValueKind.Array)
                    return Bad("INVALID_REQUEST", "payload.viewRefs must be an array");
                var refs = new List<string>();
                foreach (var entry in refsElement.EnumerateArray())
                {
                    if (entry.ValueKind != JsonValueKind.String
                        || entry.GetString() is not { Length: >= 1 and <= 160 } entryRef
                        || string.IsNullOrWhiteSpace(entryRef))
                        return Bad("INVALID_REQUEST",
                            "payload.viewRefs entries must be view ids, names or sheet numbers of 1-160 characters with a non-space character");
                    if (refs.Contains(entryRef, StringComparer.Ordinal))
                        return Bad("INVALID_REQUEST", "payload.viewRefs entries must be unique");
                    refs.Add(entryRef);
                }
                // The range test comes first, so zero or nine entries get the 1-8 message, while
                // two to eight get the one-per-command message below. Entry checks run before
                // either test, so a duplicate is reported before the count.
                if (refs.Count < 1 || refs.Count > 8)
                    return Bad("INVALID_REQUEST",
                        "payload.viewRefs must hold 1-8 entries");
                // One view or sheet per command.
                if (refs.Count > 1)
                    return Bad("INVALID_REQUEST",
                        $"this host exports one view or sheet per command; payload.viewRefs has {refs.Count}");
                viewRefs = refs;
                var uploadElement = payload.GetProperty("uploadUrl");
                uploadUrl = uploadElement.ValueKind == JsonValueKind.String ? uploadElement.GetString() : null;
                if (!CadV2.TryUploadUrl(uploadUrl, out _))
                    return Bad("INVALID_REQUEST",
                        "payload.uploadUrl must be an https URL, or http on 127.0.0.1 or localhost, of at most 4096 characters");
                var maxBytesElement = payload.GetProperty("maxBytes");
                // The document export ceiling is lower: 50331648 passes and 50331649 is refused.
                if (maxBytesElement.ValueKind != JsonValueKind.Number
                    || !maxBytesElement.TryGetInt32(out maxBytes)
                    || maxBytes < 1 || maxBytes > 50331648)
                    return Bad("INVALID_REQUEST", "payload.maxBytes must be an integer 1-50331648");
            }

            // The success result repeats CommandId, kind and PlanId on V2Parse itself as well as
            // inside Message, and marks the parse Verified.
            return new V2Parse
            {
                IsV2 = true, Id = id, RequestType = type, CommandId = commandId,
                CommandKind = commandKind, PlanId = planId, Verified = true,
                Message = new V2Message
                {
                    Type = type, Id = id, IssuedAt = envelope.IssuedAt,
                    ExpiresAt = envelope.ExpiresAt, Nonce = envelope.Nonce,
                    Host = envelope.Host, Document = envelope.Document,
                    RawBytes = envelope.Bytes, CommandId = commandId, PlanId = planId,
                    StepId = stepId, Kind = commandKind, Language = language, Code = code,
                    Summary = summary, SnapshotPolicy = snapshotPolicy,
                    TimeBudgetMs = timeBudgetMs, Scope = scope, UndoTargetCommandId = undoOf,
                    UndoTargetPlanId = plan, SnapshotId = snapshotId, AcceptLostEdits = acceptLostEdits,
                    View = view, Angle = angle, ZoomTo = zoomTo, Level = level,
                    MaxDimension = maxDimension, Format = format, ViewRef = viewRef,
                    ModelId = modelId, UploadUrl = uploadUrl, MaxBytes = maxBytes,
                    ExportId = exportId, ViewRefs = viewRefs,
                    SignedBy = kid, Consents = consents, PolicyMode = policyMode,
                },
            };
        }

        // ── helpers ─────────────────────────────────────────────────────────

        private static V2Parse Fail(string code, string error,
            string? id = null, string? requestType = null) =>
            new() { Code = code, Error = error, Id = id, RequestType = requestType };

        /// <summary>
        /// Text of 120 characters or fewer is returned as is. Longer text keeps its first 120
        /// UTF-16 units and gains an ellipsis.
        /// </summary>
        private static string Short(string s) => s.Length > 120 ? s[..120] + "…" : s;

        /// <summary>Refuses unknown keys and missing keys without consuming
        /// their values.</summary>
        public static bool ExactKeys(JsonElement element, string[] names, out string error)
        {
            // Unknown keys are reported before duplicates, and both before missing ones; only the
            // first problem found is returned. With names {"a","b"}, {"a":1,"c":2} gives
            // "unexpected key c", {"a":1,"a":2} gives "duplicate key a", and {"a":1} gives
            // "missing b". The error is empty when the method returns true, and EnumerateObject
            // throws if the element is not an object.
            error = string.Empty;
            var allowed = new HashSet<string>(names, StringComparer.Ordinal);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in element.EnumerateObject())
            {
                if (!allowed.Contains(property.Name))
                {
                    error = "unexpected key " + Short(property.Name);
                    return false;
                }
                if (!seen.Add(property.Name))
                {
                    error = "duplicate key " + Short(property.Name);
                    return false;
                }
            }

            // Missing keys are listed comma-separated, in the order of names rather than the order
            // of the JSON.
            var missing = names.Where(n => !seen.Contains(n)).ToArray();
            if (missing.Length != 0)
            {
                error = "missing " + string.Join(", ", missing);
                return false;
            }
            return true;
        }

        /// <summary>RFC 3339 timestamp with a zone, at most 40 characters
        /// and of the timestamp pattern's shape.</summary>
        private static bool TryDate(JsonElement root, string name, out DateTimeOffset value)
        {
            value = default;
            // The 40-character cap is tested before the pattern, so a longer string never reaches
            // the regex. Parsing uses the invariant culture, so the result does not depend on the
            // machine's settings.
            if (root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String
                && element.GetString() is { Length: <= 40 } text && CadV2.TimestampPattern.IsMatch(text))
                return DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
                    DateTimeStyles.RoundtripKind, out value);
            return false;
        }

        /// <summary>The host identity: kind, bridge instance and session,
        /// each checked here because a direct client is not validated
        /// elsewhere.</summary>
        private static bool TryHost(JsonElement el, out V2Host? host, out string error)
        {
            // Fields are tested in the order kind, bridgeInstanceId, sessionId, and error names
            // the first one that fails. When the key set itself is wrong, the error from ExactKeys
            // is used.
            host = null;
            if (el.ValueKind != JsonValueKind.Object)
            {
                error = "must be an object";
                return false;
            }
            if (!ExactKeys(el, new[] { "kind", "bridgeInstanceId", "sessionId" }, out error))
                return false;
            var kind = el.GetProperty("kind");
            var bridge = el.GetProperty("bridgeInstanceId");
            var session = el.GetProperty("sessionId");
            // kind must be one of four lowercase host names, so "Revit" is refused.
            if (kind.ValueKind != JsonValueKind.String
                || kind.GetString() is not ("revit" or "archicad" or "rhino" or "sketchup"))
            {
                error = "kind";
                return false;
            }
            // Lengths are in UTF-16 code units, 1 to 128 for both bridgeInstanceId and sessionId,
            // so an empty string is refused.
            if (bridge.ValueKind != JsonValueKind.String
                || bridge.GetString() is not { Length: >= 1 and <= 128 })
            {
                error = "bridgeInstanceId";
                return false;
            }
            if (session.ValueKind != JsonValueKind.String
                || session.GetString() is not { Length: >= 1 and <= 128 })
            {
                error = "sessionId";
                return false;
            }
            host = new V2Host
            {
                Kind = kind.GetString()!,
                BridgeInstanceId = bridge.GetString()!,
                SessionId = session.GetString()!,
            };
            return true;
        }

        /// <summary>The document identity: an id and a revision of the
        /// revision pattern's shape.</summary>
        private static bool TryDocument(JsonElement el, out V2Document? document, out string error)
        {
            document = null;
            if (el.ValueKind != JsonValueKind.Object)
            {
                error = "must be an object";
                return false;
            }
            if (!ExactKeys(el, new[] { "id", "revision" }, out error))
                return false;
            var id = el.GetProperty("id");
            var revision = el.GetProperty("revision");
            // The id may be 1 to 256 UTF-16 units and has no pattern. The revision, unlike the id,
            // must match CadV2.RevisionPattern.
            if (id.ValueKind != JsonValueKind.String
                || id.GetString() is not { Length: >= 1 and <= 256 })
            {
                error = "id";
                return false;
            }
            if (revision.ValueKind != JsonValueKind.String
                || !CadV2.RevisionPattern.IsMatch(revision.GetString()!))
            {
                error = "revision must be r<8 hex>-<n> (bridge protocol 2.1)";
                return false;
            }
            document = new V2Document
            {
                Id = id.GetString()!,
                Revision = revision.GetString()!,
            };
            return true;
        }

        private static bool TryNullableToken(JsonElement payload, string name, out string? value)
        {
            value = null;
            // GetProperty throws when the key is missing, so this relies on ExactKeys having
            // confirmed the key. An explicit JSON null succeeds with a null value, and any
            // non-string fails.
            var element = payload.GetProperty(name);
            if (element.ValueKind == JsonValueKind.Null) return true;
            if (element.ValueKind != JsonValueKind.String
                || !CadV2.IdTokenPattern.IsMatch(element.GetString()!))
                return false;
            value = element.GetString();
            return true;
        }

        private static bool TryScope(JsonElement el, out V2Scope? scope, out string error)
        {
            scope = null;
            // The two migration fields are optional and paired: modifyIds
            // needs modifyPlans.
            var hasModifyPlans = el.TryGetProperty("modifyPlans", out _);
            var hasModifyIds = el.TryGetProperty("modifyIds", out _);
            if (hasModifyIds && !hasModifyPlans)
            {
                error = "modifyIds is only allowed with modifyPlans";
                return false;
            }
            var keys = new List<string> { "ids", "categories", "fromPlans" };
            if (hasModifyPlans) keys.Add("modifyPlans");
            if (hasModifyIds) keys.Add("modifyIds");
            if (!ExactKeys(el, keys.ToArray(), out error)) return false;
            // The limits are ids 500, categories 20, fromPlans 4, modifyPlans 16 and modifyIds
            // 500. The lists are checked in that order, and the first failure's error is returned.
            if (!TryList(el.GetProperty("ids"), "ids", 500, CadV2.ScopeIdPattern, out var ids, out error)) return false;
            if (!TryList(el.GetProperty("categories"), "categories", 20, CadV2.CategoryPattern, out var categories, out error)) return false;
            if (!TryList(el.GetProperty("fromPlans"), "fromPlans", 4, CadV2.IdTokenPattern, out var fromPlans, out error)) return false;
            // Absent optional lists stay empty, and ModifyPlansPresent tells an absent modifyPlans
            // apart from an empty array.
            var modifyPlans = new List<string>();
            var modifyIds = new List<string>();
            if (hasModifyPlans && !TryList(el.GetProperty("modifyPlans"), "modifyPlans", 16, CadV2.IdTokenPattern, out modifyPlans, out error)) return false;
            if (hasModifyIds && !TryList(el.GetProperty("modifyIds"), "modifyIds", 500, CadV2.ScopeIdPattern, out modifyIds, out error)) return false;
            scope = new V2Scope
            {
                Ids = ids, Categories = categories, FromPlans = fromPlans,
                ModifyPlans = modifyPlans, ModifyPlansPresent = hasModifyPlans, ModifyIds = modifyIds,
            };
            return true;
        }

        private static bool TryList(JsonElement el, string name, int max, Regex pattern,
            out List<string> list, out string error)
        {
            // Entries must be strings matching the pattern and unique by ordinal comparison, and
            // they keep their order. The count is tested after the loop, so an over-long list that
            // also holds a bad entry reports the entry, not the count.
            list = new List<string>();
            error = string.Empty;
            if (el.ValueKind != JsonValueKind.Array)
            {
                error = name + " must be an array";
                return false;
            }
            foreach (var entry in el.EnumerateArray())
            {
                if (entry.ValueKind != JsonValueKind.String || !pattern.IsMatch(entry.GetString()!))
                {
                    // The message shows the regex through its ToString, which is the pattern text.
                    error = $"{name} entries must match {pattern}";
                    return false;
                }
                if (list.Contains(entry.GetString()!, StringComparer.Ordinal))
                {
                    error = name + " entries must be unique";
                    return false;
                }
                list.Add(entry.GetString()!);
            }
            if (list.Count > max)
            {
                error = $"{name} has more than {max} entries";
                return false;
            }
            return true;
        }

        /// <summary>The envelope fields a command carries into
        /// <see cref="Command"/>.</summary>
        private sealed record Envelope(string Id, string Type, DateTimeOffset IssuedAt,
            DateTimeOffset ExpiresAt, string Nonce, V2Host Host, V2Document Document, int Bytes);
    }
}
