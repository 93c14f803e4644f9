/*
 * Keeps a per-conversation journal of transfer attempts as one small JSON file, so a new attempt
 * can only start once the previous one is known to be transferred, proven returned, manually
 * resolved, or allowed by policy. Begin locks the journal, checks it against the hash the caller
 * last saw, archives the old record under history, writes any return evidence or manual
 * confirmation, and then writes a new "unconfirmed" record. Confirm turns that record into
 * "transferred", and Guard runs an action while the file is locked and still matches the attempt.
 * The recovery validators match a journal, or its archived predecessor, against a verification
 * context. Every change identifies records by their content hash and depends on exclusive file
 * handles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

internal static class TransferAttemptJournal {
    /// <summary>
    /// Status is "unknown" for a stored "unconfirmed" record, "transferred" for a confirmed one,
    /// and null with a null Hash when no journal exists; Hash is computed over the raw Bytes
    /// exactly as read.
    /// </summary>
    internal sealed class Snapshot { internal string Hash, Status; internal byte[] Bytes; internal Dictionary<string, object> State; }
    /// <summary>
    /// Returned by Begin; Hash is the content hash of the bytes written, and Confirm and Guard use
    /// it to detect any change to the journal made since then.
    /// </summary>
    internal sealed class Attempt { internal string Path, Hash, Scope; }
    internal sealed class Resolution {
        internal string ConfirmationId, ExpectedHash;
        /// <summary>
        /// A null input returns null, meaning no manual resolution. Anything else must have exactly
        /// the three known keys, with confirmedNotTransferred literally true, or it throws
        /// manual_resolution_invalid.
        /// </summary>
        internal static Resolution Parse(object raw) {
            if (raw == null) return null;
            var fields = TransferPolicy.Obj(raw);
            TransferPolicy.Require(fields.Count == 3 && fields.Keys.All(key => key == "confirmedNotTransferred" || key == "confirmationId" || key == "expectedJournalHash") && TransferPolicy.Get(fields, "confirmedNotTransferred") is bool && (bool)fields["confirmedNotTransferred"], "manual_resolution_invalid");
            Resolution resolution = new Resolution { ConfirmationId = TransferPolicy.Text(fields, "confirmationId"), ExpectedHash = TransferPolicy.Text(fields, "expectedJournalHash") };
            TransferPolicy.Require(TransferPolicy.Plain(resolution.ConfirmationId, 255) && IsHash(resolution.ExpectedHash), "manual_resolution_invalid");
            return resolution;
        }
    }

    /// <summary>
    /// Returns the message's sendTime only when it is a genuine inbound message from the buyer to
    /// the logged-in account in this conversation: status zero, identities and nick matching on
    /// both sides, a conversation code prefixed by the buyer id and ".1-", the fixed
    /// business-domain strings, and none of the four flags set to "1". Any other message gives 0,
    /// which the caller treats as "not inbound".
    /// </summary>
    static long CurrentInboundAt(Dictionary<string, object> message, TransferPolicy.Request request) {
        long at = 0; var login = TransferPolicy.Get(message, "loginid") as Dictionary<string, object>; var from = TransferPolicy.Get(message, "fromid") as Dictionary<string, object>; var to = TransferPolicy.Get(message, "toid") as Dictionary<string, object>; var ext = TransferPolicy.Get(message, "ext") as Dictionary<string, object>; var business = TransferPolicy.Get(ext, "bizDataExt") as Dictionary<string, object>;
        bool native = TransferPolicy.Zero(TransferPolicy.Get(message, "status")) && TransferPolicy.NumberId(TransferPolicy.Get(login, "targetId")) == request.LoginId && TransferPolicy.Text(login, "nick") == request.LoginNick && TransferPolicy.Text(TransferPolicy.Get(message, "cid") as Dictionary<string, object>, "ccode") == request.Conversation && request.Conversation.StartsWith(request.BuyerId + ".1-", StringComparison.Ordinal) && TransferPolicy.NumberId(TransferPolicy.Get(from, "targetId")) == request.BuyerId && TransferPolicy.NumberId(TransferPolicy.Get(to, "targetId")) == request.LoginId && TransferPolicy.Text(to, "nick") == request.LoginNick && TransferPolicy.Text(ext, "senderBizDomain") == "taobao" && TransferPolicy.Text(ext, "receiverBizDomain") == "taobao" && TransferPolicy.Text(ext, "receiver_nick") == "cntaobao" + request.LoginNick && !new[] { "is_sysmsg", "es_forward_msg", "send_self", "server_reply" }.Any(key => TransferPolicy.Text(business, key) == "1") && long.TryParse(Convert.ToString(TransferPolicy.Get(message, "sendTime"), CultureInfo.InvariantCulture), out at) && at > 0;
        // A send time more than 5000 ms ahead of the local clock, or a message id that is missing
        // or outside 1 to 128 safe characters, also yields 0.
        if (!native || at > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 5000) return 0; string mid = TransferPolicy.Text(TransferPolicy.Get(message, "mcode") as Dictionary<string, object>, "messageId"); return mid is null || !Regex.IsMatch(mid, @"^[A-Za-z0-9._:-]{1,128}$") ? 0 : at;
    }

    /// <summary>
    /// Builds evidence that the buyer spoke again after the unconfirmed attempt was submitted,
    /// which lets Begin supersede it without manual resolution. It applies only when the request
    /// carries a new anchor, because an anchor hash equal to the stored one returns null.
    /// </summary>
    internal static object ReturnedEvidence(Snapshot previous, TransferPolicy.Request request, Dictionary<string, object>[] messages) {
        if (previous.Status != "unknown" || previous.Hash is null || messages == null || TransferPolicy.Text(previous.State, "scopeHash") != Scope(request) || TransferPolicy.Text(previous.State, "anchorHash") == TransferPolicy.Hash(request.Anchor)) return null;
        // The stored submission time must parse, be positive and not lie in the future; otherwise
        // there is no reference point and no evidence.
        DateTimeOffset submitted; if (!DateTimeOffset.TryParse(TransferPolicy.Text(previous.State, "at"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out submitted) || submitted.ToUnixTimeMilliseconds() <= 0 || submitted.ToUnixTimeMilliseconds() > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()) return null;
        // The anchor message must appear exactly once in the supplied messages; its sendTime is
        // the upper bound for the inbound message being searched for.
        var anchor = messages.Where(row => TransferPolicy.Text(TransferPolicy.Get(row, "mcode") as Dictionary<string, object>, "messageId") == request.Anchor).ToArray(); long anchorAt; if (anchor.Length != 1 || !long.TryParse(Convert.ToString(TransferPolicy.Get(anchor[0], "sendTime"), CultureInfo.InvariantCulture), out anchorAt)) return null;
        // Takes the latest qualifying buyer message strictly after submission and at or before the
        // anchor. Example: submitted=1000, anchorAt=5000, inbound rows at 2000 and 4000 give
        // at=4000.
        var rows = messages.Select(row => new { Message = row, At = TransferAttemptJournal.CurrentInboundAt(row, request) }).Where(row => row.At > submitted.ToUnixTimeMilliseconds() && row.At <= anchorAt).OrderByDescending(row => row.At).ToArray(); if (rows.Length == 0) return null;
        var inbound = rows[0].Message; var at = rows[0].At;
        // Every message must have a parseable sendTime, and no other message may share the chosen
        // timestamp, so the ordering is unambiguous. Messages at or before the chosen time need no
        // further checks.
        foreach (var message in messages) { long sent; if (!long.TryParse(Convert.ToString(TransferPolicy.Get(message, "sendTime"), CultureInfo.InvariantCulture), out sent) || (sent == at && !object.ReferenceEquals(message, inbound))) return null; if (sent <= at) continue;
            var from = TransferPolicy.Get(message, "fromid") as Dictionary<string, object>; var to = TransferPolicy.Get(message, "toid") as Dictionary<string, object>; var login = TransferPolicy.Get(message, "loginid") as Dictionary<string, object>; var ext = TransferPolicy.Get(message, "ext") as Dictionary<string, object>; var business = TransferPolicy.Get(ext, "bizDataExt") as Dictionary<string, object>;
            // Each message after the chosen inbound one must be an outgoing message from the login
            // to the buyer with the same domain and flag checks. In the example, a buyer message
            // at 4500 would make the result null.
            if (!(TransferPolicy.Zero(TransferPolicy.Get(message, "status")) && sent <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 5000 && TransferPolicy.NumberId(TransferPolicy.Get(login, "targetId")) == request.LoginId && TransferPolicy.Text(login, "nick") == request.LoginNick && TransferPolicy.Text(TransferPolicy.Get(message, "cid") as Dictionary<string, object>, "ccode") == request.Conversation && TransferPolicy.NumberId(TransferPolicy.Get(from, "targetId")) == request.LoginId && TransferPolicy.Text(from, "nick") == request.LoginNick && TransferPolicy.NumberId(TransferPolicy.Get(to, "targetId")) == request.BuyerId && TransferPolicy.Text(ext, "senderBizDomain") == "taobao" && TransferPolicy.Text(ext, "receiverBizDomain") == "taobao" && TransferPolicy.Text(ext, "receiver_nick") == "cntaobao" + request.BuyerNick && !new[] { "is_sysmsg", "es_forward_msg", "send_self", "server_reply" }.Any(key => TransferPolicy.Text(business, key) == "1"))) return null; }
        // The returned anonymous object is serialized by Begin into the returns folder and
        // embedded in the new journal record.
        return new { type = "verified_return", source = "qianniu_native_routing", submittedAttemptHash = previous.Hash, scopeHash = Scope(request), messageId = TransferPolicy.Text(TransferPolicy.Get(inbound, "mcode") as Dictionary<string, object>, "messageId"), sendTime = at, recordedAt = submitted.ToUnixTimeMilliseconds(), anchorHash = TransferPolicy.Hash(request.Anchor) };
    }
    /// <summary>
    /// Accepts only 64 lowercase hex characters; uppercase or shorter values are rejected.
    /// </summary>
    static bool IsHash(string value) { return value != null && Regex.IsMatch(value, @"^[a-f0-9]{64}$"); }
    /// <summary>
    /// Joining with U+001F keeps field boundaries distinct before hashing, so the same identities
    /// always map to the same journal file name.
    /// </summary>
    internal static string Scope(TransferPolicy.Request request) { return TransferPolicy.Hash(string.Join("\u001f", request.LoginId, request.ShopId, request.BuyerId, request.Conversation, request.Recipient)); }
    /// <summary>
    /// Already prefixed paths are returned unchanged. Others are made absolute and must begin with
    /// a drive letter, for example C:\data\x.json becomes \\?\C:\data\x.json; UNC paths fail with
    /// attempt_directory_invalid.
    /// </summary>
    static string FilePath(string value) {
        if (value.StartsWith(@"\\?\", StringComparison.Ordinal)) return value;
        string full = Path.GetFullPath(value); TransferPolicy.Require(Regex.IsMatch(full, @"^[A-Za-z]:\\"), "attempt_directory_invalid");
        return @"\\?\" + full;
    }
    internal static string PathFor(string directory, TransferPolicy.Request request) { return FilePath(Path.Combine(directory, Scope(request) + ".json")); }
    /// <summary>
    /// Rejects empty files and files over 8192 bytes, and loops until the whole length is read; a
    /// zero-byte read before the end throws rather than returning a short buffer.
    /// </summary>
    static byte[] ReadBytes(FileStream stream) { TransferPolicy.Require(stream.Length > 0 && stream.Length <= 8192, "attempt_journal_invalid"); byte[] bytes = new byte[stream.Length]; stream.Position = 0; int n = 0; while (n < bytes.Length) { int r = stream.Read(bytes, n, bytes.Length - n); TransferPolicy.Require(r > 0, "attempt_journal_invalid"); n += r; } return bytes; }
    /// <summary>
    /// Decoding throws on invalid UTF-8 and strips a leading BOM. A stored record must have
    /// submitted=true, a valid anchorHash and a matching scope; only a "transferred" record may
    /// lack a scope.
    /// </summary>
    static Snapshot Decode(byte[] bytes, string scope) { var state = NativeIdentity.Json.Deserialize<Dictionary<string, object>>(new UTF8Encoding(false, true).GetString(bytes).TrimStart('\ufeff')); string status = TransferPolicy.Text(state, "status"), storedScope = TransferPolicy.Text(state, "scopeHash"); TransferPolicy.Require(state != null && TransferPolicy.Get(state, "submitted") is bool && (bool)state["submitted"] && (status == "unconfirmed" || status == "transferred") && IsHash(TransferPolicy.Text(state, "anchorHash")) && (storedScope == scope || (status == "transferred" && storedScope == null)), "attempt_journal_invalid"); return new Snapshot { Bytes = bytes, Hash = TransferPolicy.HashBytes(bytes), Status = status == "unconfirmed" ? "unknown" : "transferred", State = state }; }
    /// <summary>
    /// FileShare.None makes this read fail while another handle, such as Begin's or Guard's, holds
    /// the journal. A missing file or directory means no journal and returns an empty snapshot.
    /// </summary>
    internal static Snapshot Observe(string directory, TransferPolicy.Request request) { string path = PathFor(directory, request); try { using (FileStream f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) return Decode(ReadBytes(f), Scope(request)); } catch (FileNotFoundException) { return new Snapshot(); } catch (DirectoryNotFoundException) { return new Snapshot(); } }
    /// <summary>
    /// Write-once storage: an existing file is accepted only if its contents hash the same as the
    /// new bytes, so a retried identical write succeeds and different bytes throw
    /// attempt_archive_changed. New files are created with CreateNew and flushed to disk.
    /// </summary>
    static void SaveImmutable(string path, byte[] bytes) { path = FilePath(path); Directory.CreateDirectory(Path.GetDirectoryName(path)); if (File.Exists(path)) { TransferPolicy.Require(TransferPolicy.HashBytes(File.ReadAllBytes(path)) == TransferPolicy.HashBytes(bytes), "attempt_archive_changed"); } else using (FileStream f = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(bytes, 0, bytes.Length); f.Flush(true); } }
    /// <summary>
    /// Archives are named by the content hash of the record, which ValidateReadOnlyRecovery uses to
    /// find the exact unconfirmed record behind a transferred one.
    /// </summary>
    static void Archive(string directory, string scope, Snapshot previous) { SaveImmutable(Path.Combine(directory, "history", previous.Hash + ".json"), previous.Bytes); }
    /// <summary>
    /// Gives the caller a chance to act at each named stage of Begin; a null callback does nothing.
    /// </summary>
    static void Fault(Action<string> fault, string stage) { if (fault != null) fault(stage); }

    /// <summary>
    /// Writes UTF-8 without a BOM, so the bytes hashed here match what ReadBytes later returns.
    /// </summary>
    static byte[] Encode(object value) { return new UTF8Encoding(false).GetBytes(NativeIdentity.Json.Serialize(value)); }

    /// <summary>
    /// preparedHash is the journal hash the caller observed, or null when it expects no journal;
    /// Begin throws if the file has changed since then.
    /// </summary>
    internal static Attempt Begin(string directory, TransferPolicy.Request request, string preparedHash, Resolution resolution, Action<string> fault = null, TransferPolicy.VerificationContext verification = null, Dictionary<string, object>[] currentMessages = null) {
        TransferPolicy.Require(preparedHash == null || IsHash(preparedHash), "attempt_hash_invalid");
        Directory.CreateDirectory(FilePath(directory));
        string scope = Scope(request), path = PathFor(directory, request);
        // Whether the file existed is captured before OpenOrCreate creates it. A pre-existing
        // zero-length file therefore goes through Decode and fails in ReadBytes instead of
        // counting as empty.
        bool empty = !File.Exists(path);
        using (FileStream file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
            // Return evidence is only looked for when no manual resolution is given; the two ways
            // of superseding an attempt are used one at a time.
            Snapshot previous = empty && file.Length == 0 ? new Snapshot() : Decode(ReadBytes(file), scope); TransferPolicy.Require(previous.Hash == preparedHash, "attempt_journal_changed"); object returned = resolution == null ? ReturnedEvidence(previous, request, currentMessages) : null;
            // A manual resolution must name the current unconfirmed record by hash and carry a
            // stored scope. Without one, a previous record blocks the new attempt unless return
            // evidence exists or the policy allows starting after that status and anchor.
            if (resolution != null) TransferPolicy.Require(previous.Status == "unknown" && previous.Hash == resolution.ExpectedHash && TransferPolicy.Text(previous.State, "scopeHash") == scope, "manual_resolution_scope_changed"); else TransferPolicy.Require(previous.Hash == null || returned != null || TransferPolicy.MayStartAfterJournal(TransferPolicy.Text(previous.State, "status"), TransferPolicy.Text(previous.State, "anchorHash"), TransferPolicy.Hash(request.Anchor)), "previous_attempt_unresolved");
            // The old record is archived before anything overwrites it, so its hash stays
            // resolvable from previousAttemptHash in the new record.
            if (previous.Hash != null) { Archive(directory, scope, previous); Fault(fault, "after_archive"); }
            // Keyed by the previous hash plus the new anchor, so repeating Begin with the same
            // evidence rewrites identical bytes and passes SaveImmutable.
            if (returned != null) { SaveImmutable(Path.Combine(directory, "returns", TransferPolicy.Hash(previous.Hash + ":" + request.Anchor) + ".json"), Encode(returned)); Fault(fault, "after_return"); }
            // Each confirmation id can be used once: the existence check throws
            // manual_confirmation_used, and CreateNew also refuses an existing file.
            if (resolution != null) { string confirmation = FilePath(Path.Combine(directory, "resolutions", TransferPolicy.Hash(resolution.ConfirmationId) + ".json")); Directory.CreateDirectory(Path.GetDirectoryName(confirmation)); TransferPolicy.Require(!File.Exists(confirmation), "manual_confirmation_used"); byte[] confirmed = Encode(new { type = "confirmed_not_transferred", confirmationId = resolution.ConfirmationId, submittedAttemptHash = previous.Hash, scopeHash = scope, anchorHash = TransferPolicy.Text(previous.State, "anchorHash"), operatorIdentityHash = TransferPolicy.Hash(request.LoginId), recordedAt = DateTimeOffset.UtcNow.ToString("O") }); using (FileStream f = new FileStream(confirmation, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { f.Write(confirmed, 0, confirmed.Length); f.Flush(true); } Fault(fault, "after_resolution"); }
            // When a verification context is supplied, its SubmittedAt becomes the record's time,
            // which ValidateRecovery later requires to be within 2000 ms of the context.
            Fault(fault, "before_write"); byte[] next = Encode(new { submitted = true, status = "unconfirmed", at = verification == null ? DateTimeOffset.UtcNow.ToString("O") : DateTimeOffset.FromUnixTimeMilliseconds(verification.SubmittedAt).ToString("O"), scopeHash = scope, anchorHash = TransferPolicy.Hash(request.Anchor), attemptId = Guid.NewGuid().ToString("N"), previousAttemptHash = previous.Hash, returnedTransferEvidence = returned, manualConfirmationId = resolution == null ? null : resolution.ConfirmationId, verificationContext = verification == null ? null : verification.JsonValue(), verificationBinding = verification == null ? null : TransferPolicy.VerificationBinding(request) });
            // Truncation happens before writing, so an interruption after it leaves a zero-length
            // journal that later reads reject as attempt_journal_invalid.
            file.Position = 0; file.SetLength(0); Fault(fault, "after_truncate"); file.Write(next, 0, next.Length); file.Flush(true); Fault(fault, "after_persist");
            return new Attempt { Path = path, Hash = TransferPolicy.HashBytes(next), Scope = scope };
        }
    }
    /// <summary>
    /// Only the exact unconfirmed record written by this attempt, for the same scope and anchor,
    /// can be confirmed. The caller's Attempt.Hash is updated so later Guard calls match the new
    /// "transferred" record.
    /// </summary>
    internal static void Confirm(string directory, TransferPolicy.Request request, Attempt attempt, string source) {
        // The new record keeps attemptId and the hash of the unconfirmed record, which
        // ValidateReadOnlyRecovery uses to find and cross-check the archived copy.
        using (FileStream file = new FileStream(attempt.Path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { Snapshot current = Decode(ReadBytes(file), Scope(request)); TransferPolicy.Require(current.Status == "unknown" && current.Hash == attempt.Hash && attempt.Scope == Scope(request) && TransferPolicy.Text(current.State, "anchorHash") == TransferPolicy.Hash(request.Anchor), "attempt_journal_changed"); Archive(directory, attempt.Scope, current); byte[] bytes = Encode(new { submitted = true, status = "transferred", source, at = DateTimeOffset.UtcNow.ToString("O"), scopeHash = attempt.Scope, anchorHash = TransferPolicy.Hash(request.Anchor), attemptId = TransferPolicy.Text(current.State, "attemptId"), submittedAttemptHash = current.Hash, cloudUsed = false }); file.Position = 0; file.SetLength(0); file.Write(bytes, 0, bytes.Length); file.Flush(true); attempt.Hash = TransferPolicy.HashBytes(bytes); }
    }
    /// <summary>
    /// Returns true when the record stores a verification context matching the given one and false
    /// when it stores none. Any partial or mismatching data throws.
    /// </summary>
    internal static bool ValidateRecovery(Snapshot previous, TransferPolicy.Request request, string expectedHash, TransferPolicy.VerificationContext context) {
        TransferPolicy.Require(previous != null && previous.Status == "unknown" && IsHash(expectedHash) && previous.Hash == expectedHash && TransferPolicy.Text(previous.State, "scopeHash") == Scope(request) && TransferPolicy.Text(previous.State, "anchorHash") == TransferPolicy.Hash(request.Anchor), "verification_attempt_mismatch");
        // Allows up to 2000 ms between the recorded submission time and the context's SubmittedAt;
        // for example, 10000 against 11500 passes and 10000 against 12500 fails.
        DateTimeOffset completed; TransferPolicy.Require(DateTimeOffset.TryParse(TransferPolicy.Text(previous.State, "at"), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out completed) && Math.Abs(completed.ToUnixTimeMilliseconds() - context.SubmittedAt) <= 2000, "verification_time_mismatch");
        object rawContext = TransferPolicy.Get(previous.State, "verificationContext");
        // A record without a context must also lack a binding; a binding on its own is treated as
        // a mismatch.
        if (rawContext == null) { TransferPolicy.Require(TransferPolicy.Get(previous.State, "verificationBinding") == null, "verification_context_mismatch"); return false; }
        TransferPolicy.Require(TransferPolicy.Text(previous.State, "verificationBinding") == TransferPolicy.VerificationBinding(request) && TransferPolicy.VerificationContext.Parse(rawContext, request).Fingerprint() == context.Fingerprint(), "verification_context_mismatch"); return true;
    }
    /// <summary>
    /// Confirmed reports whether the journal has already moved to "transferred"; SubmittedHash
    /// names the unconfirmed record and JournalHash the current file.
    /// </summary>
    internal sealed class ReadOnlyRecovery { internal bool Confirmed, ContextStored; internal string SubmittedHash, JournalHash; }

    internal static ReadOnlyRecovery ValidateReadOnlyRecovery(string directory, TransferPolicy.Request request, string submittedHash, TransferPolicy.VerificationContext context) {
        Snapshot current = Observe(directory, request);
        // An attempt that is still unconfirmed is validated in place, and the result is not
        // confirmed.
        if (current.Status == "unknown") return new ReadOnlyRecovery { Confirmed = false, ContextStored = ValidateRecovery(current, request, submittedHash, context), SubmittedHash = submittedHash, JournalHash = current.Hash };
        // Otherwise the current record must be "transferred" and point back to submittedHash for
        // the same scope and anchor.
        TransferPolicy.Require(current.Status == "transferred" && IsHash(submittedHash) && TransferPolicy.Text(current.State, "submittedAttemptHash") == submittedHash && TransferPolicy.Text(current.State, "scopeHash") == Scope(request) && TransferPolicy.Text(current.State, "anchorHash") == TransferPolicy.Hash(request.Anchor), "verification_attempt_mismatch");
        string historyDirectory = FilePath(Path.Combine(directory, "history")), path = FilePath(Path.Combine(directory, "history", submittedHash + ".json")); Snapshot archived;
        // Both the history folder and the archive file must not be reparse points; a missing
        // archive is reported as transfer_verification_archive_missing.
        try { TransferPolicy.Require((File.GetAttributes(historyDirectory) & FileAttributes.ReparsePoint) == 0 && (File.GetAttributes(path) & FileAttributes.ReparsePoint) == 0, "verification_archive_invalid"); using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None)) archived = Decode(ReadBytes(file), Scope(request)); } catch (FileNotFoundException) { throw new InvalidOperationException("transfer_verification_archive_missing"); } catch (DirectoryNotFoundException) { throw new InvalidOperationException("transfer_verification_archive_missing"); }
        // The archive must still hash to its file name and must itself carry the stored
        // verification context; a record without one cannot confirm a verification.
        TransferPolicy.Require(archived.Hash == submittedHash, "verification_archive_changed"); TransferPolicy.Require(ValidateRecovery(archived, request, submittedHash, context), "verification_stored_context_required");
        // The attempt id must be 32 lowercase hex characters, the Guid "N" format Begin writes,
        // and must be the same in the archived and current records.
        string attemptId = TransferPolicy.Text(archived.State, "attemptId"); TransferPolicy.Require(attemptId != null && Regex.IsMatch(attemptId, @"^[a-f0-9]{32}$") && TransferPolicy.Text(current.State, "attemptId") == attemptId, "verification_attempt_identity_mismatch");
        return new ReadOnlyRecovery { Confirmed = true, ContextStored = true, SubmittedHash = submittedHash, JournalHash = current.Hash };
    }

    internal static ReadOnlyRecovery GuardVerification(string directory, TransferPolicy.Request request, string submittedHash, TransferPolicy.VerificationContext context) {
        return ValidateReadOnlyRecovery(directory, request, submittedHash, context);
    }
    /// <summary>
    /// The journal stays open with FileShare.None while action runs, so Begin, Confirm and Observe
    /// on the same file cannot open it during the action. The action only runs if the file still
    /// holds this attempt's unconfirmed record.
    /// </summary>
    internal static void Guard(string directory, TransferPolicy.Request request, Attempt attempt, Action action) {
        TransferPolicy.Require(attempt != null && attempt.Path == PathFor(directory, request) && attempt.Scope == Scope(request), "attempt_journal_changed");
        using (FileStream f = new FileStream(attempt.Path, FileMode.Open, FileAccess.Read, FileShare.None)) { Snapshot current = Decode(ReadBytes(f), attempt.Scope); TransferPolicy.Require(current.Status == "unknown" && current.Hash == attempt.Hash && TransferPolicy.Text(current.State, "anchorHash") == TransferPolicy.Hash(request.Anchor), "attempt_journal_changed"); action(); }
    }
}
