/*
 * Validates transfer requests given as parsed JSON dictionaries, then checks each later
 * observation against the request before a chat transfer counts as done. Request.Parse builds a
 * Request with a SHA-256 fingerprint. The roster readers build BackgroundAgent lists, which
 * SelectBackgroundAgent narrows to one agent. A Lease issues a single-use token that must be
 * consumed and then marked submitted, in that order. PollReceipts reads messages until
 * ReadTransferReceipt and MatchesTransferReceipt accept one that is absent from the
 * VerificationContext baseline. The other static predicates check UI rows, geometry and click
 * points, and each failed rule throws through Require with a reason prefixed "transfer_".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using NativeIdentity;

/// <summary>
/// Holds no state; every member is a nested type or a static check, so callers pass all context in
/// explicitly and a failed check always surfaces as an InvalidOperationException.
/// </summary>
internal static class TransferPolicy {
    /// <summary>
    /// A validated transfer target built only by Parse; after Parse returns, the identity fields
    /// have passed the Id or Plain checks and Fingerprint covers them.
    /// </summary>
    internal sealed class Request {
        internal int Pid;
        /// <summary>
        /// Zero only for a background-detached group or fixed-agent request without auto-locate;
        /// otherwise strictly positive.
        /// </summary>
        internal long Window;
        internal long StartTicks;
        internal string LoginId;
        internal string LoginNick;
        internal string ShopId;
        internal string BuyerId;
        internal string BuyerNick;
        internal string Conversation;
        internal string Anchor;
        internal string Recipient;
        internal string ReadDirectory;
        /// <summary>
        /// Display labels, full or alias form, whose accounts must not receive the transfer; an
        /// empty array when the key is absent.
        /// </summary>
        internal string[] ExcludedAgents;
        internal string[] ExcludedPlatformAgentIds;
        /// <summary>
        /// Null when the key is absent, which differs from an empty array: null skips the group
        /// check in SelectBackgroundAgent, while an empty array requires the selected agent to have
        /// no groups.
        /// </summary>
        internal string[] RecipientGroupNames;
        internal string StateDirectory;
        /// <summary>
        /// Defaults to "agent" when missing; Parse accepts only "agent" or "group".
        /// </summary>
        internal string RecipientKind;
        internal string RecipientPlatformId;
        internal string RecipientGroupId;
        /// <summary>
        /// Lowercase SHA-256 hex over the validated fields, later extended by the optional lists.
        /// </summary>
        internal string Fingerprint;
        internal bool AutoLocateBuyer;

        /// <summary>
        /// Validation order matters: the key allow-list and flag types come first, then the target
        /// process fields, then identities, recipient exclusions and finally the fingerprint, so an
        /// unexpected key fails before any value is read.
        /// </summary>
        internal static Request Parse(Dictionary<string, object> raw) {
            // Explicit allow-list keeps the helper from silently ignoring renamed targets.
            var allowed = new HashSet<string>(new[] { "operation", "pid", "window", "processStartTimeTicks", "loginId", "loginNick", "shopId", "buyerId",
                "buyerNick", "ccode", "anchorMessageId", "recipientDisplayName", "readDirectory", "excludedAgents", "stateDirectory", "recipientKind", "recipientPlatformId", "recipientGroupId", "autoLocateBuyer", "backgroundOnly", "excludedPlatformAgentIds", "recipientGroupNames" });
            // Checked before the null check on the next line so that a non-bool backgroundOnly
            // reports its own reason; a null raw passes here and fails on the next line.
            TransferPolicy.Require(raw == null || !raw.ContainsKey("backgroundOnly") || TransferPolicy.Get(raw, "backgroundOnly") is bool, "background_flag_invalid");
            TransferPolicy.Require(raw != null && raw.Keys.All(allowed.Contains), "parameter_not_allowed");
            object pidValue = TransferPolicy.Get(raw, "pid");
            // Only a literal true counts; a missing or non-bool flag means foreground.
            bool jsonBackground = TransferPolicy.Get(raw, "backgroundOnly") is bool && (bool)raw["backgroundOnly"];
            // True only for a background request whose recipient is a group, or an agent with a
            // valid numeric platform id, and which does not ask to auto-locate the buyer; only
            // this case lets window be zero below.
            bool detachedBuyerFromController = jsonBackground && (TransferPolicy.Text(raw, "recipientKind") == "group" || TransferPolicy.Text(raw, "recipientKind") == "agent" && TransferPolicy.Id(TransferPolicy.Text(raw, "recipientPlatformId"))) && !((TransferPolicy.Get(raw, "autoLocateBuyer") is bool) && (bool)raw["autoLocateBuyer"]);
            // prepare requires the process and concrete CEF window from the provider capture.
            // An all-zero identity remains rejected for ordinary app/agent actions; only a
            // fully specified background-detached group or fixed-agent roster with the default
            // no-auto-locate mode can bypass it, and its concrete pid/start-time remain required.
            TransferPolicy.Require((pidValue is int) && (int)pidValue > 0 && long.TryParse(TransferPolicy.Text(raw, "window"), out long window)
                && (window > 0 || (window == 0 && detachedBuyerFromController))
                && long.TryParse(TransferPolicy.Text(raw, "processStartTimeTicks"), out long processStart) && processStart > 0, "target_required");
            // Repeats the parse so window and processStart hold values outside the Require
            // expression; the Require above has already proved both strings parse.
            window = long.Parse(TransferPolicy.Text(raw, "window"));
            processStart = long.Parse(TransferPolicy.Text(raw, "processStartTimeTicks"));
            var request = new Request { Pid = (int)pidValue, Window = window, StartTicks = processStart,
                LoginId = TransferPolicy.Text(raw, "loginId"), LoginNick = TransferPolicy.Text(raw, "loginNick"),
                ShopId = TransferPolicy.Text(raw, "shopId"), BuyerId = TransferPolicy.Text(raw, "buyerId"), BuyerNick = TransferPolicy.Text(raw, "buyerNick"),
                Conversation = TransferPolicy.Text(raw, "ccode"), Anchor = TransferPolicy.Text(raw, "anchorMessageId"), Recipient = TransferPolicy.Text(raw, "recipientDisplayName"),
                ReadDirectory = TransferPolicy.Text(raw, "readDirectory") };
            // A present autoLocateBuyer must be a bool, mirroring the backgroundOnly check; a
            // missing key means false.
            TransferPolicy.Require(!raw.ContainsKey("autoLocateBuyer") || TransferPolicy.Get(raw, "autoLocateBuyer") is bool, "auto_locate_flag_invalid");
            request.AutoLocateBuyer = (TransferPolicy.Get(raw, "autoLocateBuyer") is bool) && (bool)raw["autoLocateBuyer"];
            // Auto-locate is allowed only when the operation is "prepare" or "verify-attempt"; for
            // example, operation "commit" with autoLocateBuyer true fails here.
            TransferPolicy.Require(!(request.AutoLocateBuyer && TransferPolicy.Text(raw, "operation") != "prepare") || TransferPolicy.Text(raw, "operation") == "verify-attempt", "auto_locate_prepare_required");
            // At most 100 entries; non-string entries become null and are rejected by the Plain
            // check further down.
            request.ExcludedAgents = raw.ContainsKey("excludedAgents") ? TransferPolicy.Rows(raw["excludedAgents"], 100).Select(value => value as string).ToArray() : new string[0];
            request.ExcludedPlatformAgentIds = raw.ContainsKey("excludedPlatformAgentIds") ? TransferPolicy.Rows(raw["excludedPlatformAgentIds"], 100).Select(value => value as string).ToArray() : new string[0];
            // Each excluded platform id must be a canonical positive decimal id, so a null from a
            // non-string entry fails here.
            TransferPolicy.Require(request.ExcludedPlatformAgentIds.All(TransferPolicy.Id), "excluded_agent_ids_invalid");
            request.StateDirectory = TransferPolicy.Text(raw, "stateDirectory");
            // Only a supplied key is checked; an absent stateDirectory stays null and enters the
            // fingerprint as an empty string.
            TransferPolicy.Require(!raw.ContainsKey("stateDirectory") || TransferPolicy.Plain(request.StateDirectory, 2048), "state_directory_invalid");
            request.RecipientKind = TransferPolicy.Text(raw, "recipientKind") ?? "agent";
            request.RecipientPlatformId = TransferPolicy.Text(raw, "recipientPlatformId");
            request.RecipientGroupId = TransferPolicy.Text(raw, "recipientGroupId");
            request.RecipientGroupNames = raw.ContainsKey("recipientGroupNames") ? TransferPolicy.Rows(raw["recipientGroupNames"], 100).Select(value => value as string).ToArray() : null;
            // Group names are allowed only for an agent recipient; each must be plain text of at
            // most 255 characters, and duplicates under ordinal comparison are rejected.
            TransferPolicy.Require(request.RecipientGroupNames == null || (request.RecipientKind == "agent" && request.RecipientGroupNames.All(value => TransferPolicy.Plain(value, 255)) && request.RecipientGroupNames.Distinct(StringComparer.Ordinal).Count() == request.RecipientGroupNames.Length), "recipient_groups_invalid");
            // Ties each optional id to its kind: recipientPlatformId may appear only with "agent",
            // and recipientGroupId only with "group", and each must be a valid Id.
            TransferPolicy.Require((request.RecipientKind == "agent" || request.RecipientKind == "group") && (!raw.ContainsKey("recipientPlatformId") || (request.RecipientKind == "agent" && TransferPolicy.Id(request.RecipientPlatformId))) && (!raw.ContainsKey("recipientGroupId") || (request.RecipientKind == "group" && TransferPolicy.Id(request.RecipientGroupId))), "recipient_kind_invalid");
            // The buyer must differ from the login account and the recipient display name from the
            // login nick; the anchor must use the same 1 to 128 character id alphabet that the
            // verification baseline uses.
            TransferPolicy.Require(TransferPolicy.Id(request.LoginId) && TransferPolicy.Id(request.ShopId) && TransferPolicy.Id(request.BuyerId)
                && request.LoginId != request.BuyerId && TransferPolicy.Plain(request.LoginNick, 255) && TransferPolicy.Plain(request.BuyerNick, 255)
                && TransferPolicy.Plain(request.Conversation, 1023) && TransferPolicy.Plain(request.Recipient, 255) && request.Recipient != request.LoginNick
                && TransferPolicy.Plain(request.ReadDirectory, 2048) && request.Anchor != null && Regex.IsMatch(request.Anchor, @"^[A-Za-z0-9._:-]{1,128}$"), "identity_required");
            // The text after the first colon, so "store:bob" gives "bob"; a nick without a colon
            // is used whole.
            string loginAlias = request.LoginNick.Contains(":") ? request.LoginNick.Substring(request.LoginNick.IndexOf(':') + 1) : request.LoginNick;
            // Rejects a recipient that is listed as excluded, equals the login alias, or whose
            // platform id is the login, the buyer or an excluded id; an agent recipient shaped
            // like an account label must also not be an excluded account.
            TransferPolicy.Require(request.ExcludedAgents.All(value => TransferPolicy.Plain(value, 255)) && !request.ExcludedAgents.Contains(request.Recipient) && request.Recipient != loginAlias
                && (request.RecipientPlatformId == null || (request.RecipientPlatformId != request.LoginId && request.RecipientPlatformId != request.BuyerId && !request.ExcludedPlatformAgentIds.Contains(request.RecipientPlatformId)))
                && (!(request.RecipientKind == "agent" && TransferPolicy.IsAccountLabel(request.Recipient, request.LoginNick)) || !TransferPolicy.IsExcludedAccount(request.Recipient, request.LoginNick, request.ExcludedAgents)), "recipient_excluded");
            // A group transfer is permitted only when every excluded entry names the logged-in
            // user, because GroupExclusionsOnlySelf accepts nothing else.
            TransferPolicy.Require(request.RecipientKind != "group" || TransferPolicy.GroupExclusionsOnlySelf(request.ExcludedAgents, request.LoginNick, request.LoginId), "group_other_ai_exclusions_unverified");
            // Fields are joined with U+001F and list items with U+001E, and the excluded list is
            // sorted ordinally, so the fingerprint does not depend on the order of that list;
            // operation and backgroundOnly are not part of it.
            request.Fingerprint = TransferPolicy.Hash(String.Join("\u001F", new[] { request.Pid.ToString(), request.Window.ToString(), request.StartTicks.ToString(),
                request.LoginId, request.LoginNick, request.ShopId, request.BuyerId, request.BuyerNick, request.Conversation, request.Anchor, request.Recipient, request.ReadDirectory,
                String.Join("\u001E", request.ExcludedAgents.OrderBy(value => value, StringComparer.Ordinal)), request.StateDirectory ?? "", request.RecipientKind, request.RecipientPlatformId ?? "", request.RecipientGroupId ?? "", request.AutoLocateBuyer.ToString() }));
            // Rehashed only when the list is non-empty, so a request without excluded platform ids
            // keeps the base fingerprint.
            if (request.ExcludedPlatformAgentIds.Length > 0)
                request.Fingerprint = TransferPolicy.Hash(request.Fingerprint + "\u001F" + String.Join("\u001E", request.ExcludedPlatformAgentIds.OrderBy(value => value, StringComparer.Ordinal)));
            // A tagged segment keeps group names from producing the same input as an excluded-id
            // list with identical text.
            if (request.RecipientGroupNames != null)
                request.Fingerprint = TransferPolicy.Hash(request.Fingerprint + "\u001Frecipient-groups\u001F" + String.Join("\u001E", request.RecipientGroupNames.OrderBy(value => value, StringComparer.Ordinal)));
            return request;
        }
    }

    /// <summary>
    /// One selectable account from a background roster, built by BackgroundAgents or
    /// ReadBackgroundAgents.
    /// </summary>
    internal sealed class BackgroundAgent {
        internal string Id;
        internal string Account;
        internal string Availability;
        internal string[] Groups;
        internal bool CanTransfer;
        /// <summary>
        /// Null when the roster carries no count; ReadBackgroundAgents always leaves it null.
        /// </summary>
        internal int? UnansweredCount;

        /// <summary>
        /// Writes updatedAt and sourcePath as explicit nulls, so the serialized shape always has
        /// the same keys.
        /// </summary>
        internal object JsonValue() { return new { id = Id, account = Account, availability = Availability, canTransfer = CanTransfer, groups = Groups, unansweredCount = UnansweredCount, updatedAt = (string)null, sourcePath = (string)null }; }
        /// <summary>
        /// Leaves out UnansweredCount, so a change in load alone does not change the fingerprint;
        /// groups are sorted so their order does not matter.
        /// </summary>
        internal string Fingerprint() { return TransferPolicy.Hash(Id + "\u001F" + Account + "\u001F" + Availability + "\u001F" + CanTransfer + "\u001F" + String.Join("\u001E", Groups.OrderBy(value => value, StringComparer.Ordinal))); }
    }

    /// <summary>
    /// A recipient as read from a transfer dialog label.
    /// </summary>
    internal sealed class Candidate {
        internal string Label;
        internal string Name;
        internal string Runtime;
        internal bool Enabled;
        internal bool Offscreen;
        internal string Availability;

        /// <summary>
        /// Accepts only labels of the form name, then a parenthesized number, then the fixed
        /// suffix; the captured name must be plain text of at most 255 characters, and a disabled
        /// control is marked "unavailable" instead of "unknown".
        /// </summary>
        internal static Candidate FromLabel(string label, bool enabled, bool offscreen, string runtime) {
            var match = Regex.Match(label ?? "", @"^(?<name>.+)\((?<load>[0-9]+)人接待中\)$");
            TransferPolicy.Require(match.Success && TransferPolicy.Plain(match.Groups["name"].Value, 255), "candidate_label_unknown");
            return new Candidate { Label = label, Name = match.Groups["name"].Value, Runtime = runtime, Enabled = enabled, Offscreen = offscreen, Availability = enabled ? "unknown" : "unavailable" };
        }

        /// <summary>
        /// Used for labels in the "&lt;master&gt;:&lt;alias&gt;" account form, where the whole
        /// label serves as the name.
        /// </summary>
        internal static Candidate FromAccountLabel(string label, string loginNick, bool enabled, bool offscreen, string runtime) {
            TransferPolicy.Require(TransferPolicy.IsAccountLabel(label, loginNick), "candidate_account_unknown");
            return new Candidate { Label = label, Name = label, Runtime = runtime, Enabled = enabled, Offscreen = offscreen, Availability = enabled ? "unknown" : "unavailable" };
        }
    }

    /// <summary>
    /// Right and Bottom add in long, so X plus Width cannot overflow int for extreme provider
    /// values.
    /// </summary>
    internal sealed class Area { internal int X; internal int Y; internal int Width; internal int Height; internal long Right { get { return (long)X + Width; } } internal long Bottom { get { return (long)Y + Height; } } }
    /// <summary>
    /// StableFingerprint leaves out Runtime, so two reads of the same row compare equal even if the
    /// runtime id string differs; KnownBuyerRow still checks the Runtime shape separately.
    /// </summary>
    internal sealed class BuyerRow { internal int Pid; internal string Window; internal string StartTicks; internal string Account; internal string BuyerNick; internal string ListPath; internal string ListRuntime; internal string ParentBinding; internal string Runtime; internal string ControlType; internal bool Enabled; internal bool Offscreen; internal bool InvokeSupported; internal Area Bounds; internal Area ListBounds; internal string StableFingerprint() { return Hash(String.Join("\u001F", new[] { Pid.ToString(), Window, StartTicks, Account, BuyerNick, ListPath, ListRuntime, ParentBinding, ControlType, Enabled.ToString(), Offscreen.ToString(), InvokeSupported.ToString(), Bounds.X.ToString(), Bounds.Y.ToString(), Bounds.Width.ToString(), Bounds.Height.ToString(), ListBounds.X.ToString(), ListBounds.Y.ToString(), ListBounds.Width.ToString(), ListBounds.Height.ToString() })); } }
    /// <summary>
    /// StableFingerprint includes PopupRuntime but not Runtime, which lets MayRebindGroupRow accept
    /// a changed row runtime while every other identity field matches.
    /// </summary>
    internal sealed class GroupRow { internal string Mode; internal string Name; internal string Label; internal string Runtime; internal string PopupRuntime; internal string PopupWindow; internal string PopupOwner; internal string MainWindow; internal string StartTicks; internal string PopupClass; internal string NativeClass; internal string ControlType; internal int Pid; internal bool Enabled; internal bool Offscreen; internal Area Bounds; internal string StableFingerprint() { return Hash(String.Join("\u001F", new[] { Mode, Name, Label, PopupRuntime, PopupWindow, PopupOwner, MainWindow, StartTicks, Pid.ToString(), PopupClass, NativeClass, ControlType, Enabled.ToString(), Offscreen.ToString(), Bounds.X.ToString(), Bounds.Y.ToString(), Bounds.Width.ToString(), Bounds.Height.ToString() })); } }

    /// <summary>
    /// The baseline snapshot of message ids taken at submission; later receipts must be new
    /// relative to it.
    /// </summary>
    internal sealed class VerificationContext {
        internal long SubmittedAt;
        internal HashSet<string> Baseline;
        // Empty string is background-mode's absent-receipt-context sentinel.
        internal string ReceiptAppCid;

        internal object JsonValue() {
            // Baseline ids are emitted in ordinal order, so equal contexts serialize identically.
            var value = new Dictionary<string, object> { { "submittedAt", SubmittedAt }, { "baselineMessageIds", Baseline.OrderBy(id => id, StringComparer.Ordinal).ToArray() } };
            if (ReceiptAppCid != null) value.Add("receiptAppCid", ReceiptAppCid);
            return value;
        }
        /// <summary>
        /// The trailing marker keeps a background context from hashing the same as a foreground one
        /// with equal time and baseline.
        /// </summary>
        internal string Fingerprint() { return Hash(SubmittedAt.ToString(CultureInfo.InvariantCulture) + ":" + String.Join("\u001F", Baseline.OrderBy(value => value, StringComparer.Ordinal)) + (ReceiptAppCid == null ? "" : ":background-empty-appcid")); }
        /// <summary>
        /// Builds the same dictionary shape that Parse reads and passes it through Parse, so a
        /// context built here goes through the same validation as one loaded from JSON.
        /// </summary>
        internal static VerificationContext Create(Request request, long at, IEnumerable<string> baseline, bool background = false) { var raw = new Dictionary<string, object> { { "submittedAt", at }, { "baselineMessageIds", baseline.ToArray() } }; if (background) raw.Add("receiptAppCid", ""); return Parse(raw, request); }
        /// <summary>
        /// Enforces an exact key set: two keys in foreground form, three when receiptAppCid is
        /// present, with no extras allowed.
        /// </summary>
        internal static VerificationContext Parse(object raw, Request request) {
            var context = Obj(raw); var submitted = Get(context, "submittedAt"); bool background = context.ContainsKey("receiptAppCid");
            Require(context.Count == (background ? 3 : 2) && context.Keys.All(key => key == "submittedAt" || key == "baselineMessageIds" || key == "receiptAppCid") && (submitted is long || submitted is int), "verification_context_invalid");
            // The sentinel is valid only for the group receipt model.
            Require(!background || (Text(context, "receiptAppCid") == "" && request.RecipientKind == "group" && Id(request.RecipientGroupId)), "verification_background_context_invalid");
            // The baseline must hold 1 to 40 distinct ids of the anchor alphabet and must include
            // the request's anchor, which binds the context to the anchor.
            var baseline = Rows(Get(context, "baselineMessageIds"), 40).Select(item => item as string).ToArray(); Require(baseline.Length > 0 && baseline.All(id => id != null && Regex.IsMatch(id, @"^[A-Za-z0-9._:-]{1,128}$")) && baseline.Distinct(StringComparer.Ordinal).Count() == baseline.Length && baseline.Contains(request.Anchor), "verification_baseline_invalid");
            // The upper bound is 2^53 − 1, the largest integer a double holds exactly, so the
            // timestamp survives a JSON round trip.
            long timestamp = Convert.ToInt64(submitted, CultureInfo.InvariantCulture); Require(timestamp > 0 && timestamp <= 9007199254740991, "verification_context_invalid");
            return new VerificationContext { SubmittedAt = timestamp, Baseline = new HashSet<string>(baseline, StringComparer.Ordinal), ReceiptAppCid = background ? "" : null };
        }
    }
    /// <summary>
    /// Attempts counts completed reads, including the final one that found receipts.
    /// </summary>
    internal sealed class PollResult { internal NativeReceipt[] Receipts; internal int Attempts; }

    /// <summary>
    /// A single-use authorization tied to a context binding and the last-input value seen when it
    /// was issued.
    /// </summary>
    internal sealed class Lease {
        internal readonly string Token;
        internal readonly string Binding;
        internal readonly uint LastInput;
        internal readonly long IssuedAt;
        /// <summary>
        /// Set before any other check in Consume, so even a failed attempt spends the lease.
        /// </summary>
        internal bool Consumed;
        internal bool Submitted;

        internal Lease(string binding, uint lastInput, long now) {
            Binding = binding;
            LastInput = lastInput;
            IssuedAt = now;
            // 32 random bytes give a 64-character lowercase hex token.
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) {
                random.GetBytes(bytes);
            }
            Token = BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Marks the lease consumed first, then checks token, age, binding and input in that order;
        /// any failure throws and leaves the lease used, so a caller cannot retry with corrected
        /// values.
        /// </summary>
        internal void Consume(string token, string binding, uint lastInput, long now) {
            Require(!Consumed, "token_used");
            Consumed = true;
            // XORs each character pair and ORs the results, so the whole token is always compared
            // and equality holds only when every pair matches; the length check must come first
            // because Zip stops at the shorter input.
            Require(token != null && token.Length == Token.Length
                && token.Zip(Token, (left, right) => left ^ right).Aggregate(0, (left, right) => left | right) == 0, "token_invalid");
            // The lease expires 20000 units of the caller's clock after issue; a clock that moved
            // backwards also fails.
            Require(now >= IssuedAt && now - IssuedAt <= 20000, "token_expired");
            Require(binding == Binding, "context_changed");
            // A different last-input value means someone used the machine between issue and use.
            Require(lastInput == LastInput, "user_interference");
        }

        /// <summary>
        /// Allowed once and only after a successful Consume.
        /// </summary>
        internal void MarkSubmitted() {
            Require(Consumed && !Submitted, "submission_invalid");
            Submitted = true;
        }
    }

    /// <summary>
    /// Facts gathered around a UI transfer action; MatchesPlatformActionReceipt requires every flag
    /// to be true.
    /// </summary>
    internal sealed class UiReceipt {
        internal string Toast;
        internal string Binding;
        internal string Kind;
        internal long SubmittedAt;
        internal long ObservedAt;
        internal bool AbsentBeforeCommit;
        internal bool SameProcessAndAccount;
        internal bool BuyerDisabledAfter;
        internal bool InputUnchanged;
        internal bool ModeVerified;
    }

    /// <summary>
    /// A transfer notice parsed from a chat message by ReadTransferReceipt; Kind is "agent" or
    /// "group", and GroupId is null for agents.
    /// </summary>
    internal sealed class NativeReceipt {
        internal string MessageId;
        internal string AgentId;
        internal string AgentNick;
        internal string AgentName;
        internal string GroupId;
        internal string Kind;
        internal long SentAt;
    }

    /// <summary>
    /// Every rule in this class fails through here, so all errors share the prefix "transfer_".
    /// </summary>
    internal static void Require(bool value, string reason) { if (!value) throw new InvalidOperationException("transfer_" + reason); }
    /// <summary>
    /// Returns null for a null dictionary, a missing key or a non-string value.
    /// </summary>
    internal static string Text(IDictionary<string, object> value, string key) { object found; return value != null && value.TryGetValue(key, out found) ? found as string : null; }
    internal static Dictionary<string, object> Obj(object value) { var result = value as Dictionary<string, object>; Require(result != null, "invalid_object"); return result; }
    internal static object Get(IDictionary<string, object> value, string key) { object found; return value != null && value.TryGetValue(key, out found) ? found : null; }
    /// <summary>
    /// Only a boxed int zero counts; a long zero returns false.
    /// </summary>
    internal static bool Zero(object value) { return value is int && (int)value == 0; }
    /// <summary>
    /// Accepts an id given as a string or a number; a string is returned unchanged and is not
    /// validated.
    /// </summary>
    internal static string NumberId(object value) { return value is string ? (string)value : value is int || value is long ? Convert.ToString(value, CultureInfo.InvariantCulture) : null; }
    /// <summary>
    /// Accepts any IList of at most max items, a JSON array for example; anything else, including
    /// null, throws invalid_rows.
    /// </summary>
    internal static object[] Rows(object value, int max) { IList rows = value as IList; Require(rows != null && rows.Count <= max, "invalid_rows"); return rows.Cast<object>().ToArray(); }
    /// <summary>
    /// SHA-256 in lowercase hex, always 64 characters.
    /// </summary>
    internal static string HashBytes(byte[] value) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); }
    internal static string Hash(string value) { return HashBytes(Encoding.UTF8.GetBytes(value)); }
    /// <summary>
    /// Null, empty or whitespace-only values fail, as does any control character or a length over
    /// maximum.
    /// </summary>
    internal static bool Plain(string value, int maximum) { return !String.IsNullOrWhiteSpace(value) && value.Length <= maximum && !value.Any(char.IsControl); }
    /// <summary>
    /// One to 32 decimal digits without a leading zero, so "0" and "007" both fail.
    /// </summary>
    internal static bool Id(string value) { return value != null && Regex.IsMatch(value, @"^[1-9][0-9]{0,31}$"); }
    /// <summary>
    /// Parses a caller-supplied roster of up to 1000 rows, each requiring groupNames as an array;
    /// unlike ReadBackgroundAgents, it keeps unansweredCount.
    /// </summary>
    internal static BackgroundAgent[] BackgroundAgents(Request request, object raw) {
        var rows = Rows(raw, 1000).Select(Obj).ToArray();
        var agents = rows.Select(row => {
            string id = Text(row, "platformAgentId"), account = Text(row, "accountName"), availability = Text(row, "availability");
            var groups = Rows(Get(row, "groupNames"), 100).Select(value => value as string).ToArray();
            var unanswered = Get(row, "unansweredCount");
            // Each account must be in the login's "<master>:" form, availability must be one of
            // three fixed words, and canTransfer must be a real bool.
            Require(Id(id) && IsAccountLabel(account, request.LoginNick)
                && new[] { "online", "offline", "unknown" }.Contains(availability) && Get(row, "canTransfer") is bool
                && groups.All(value => Plain(value, 255)) && groups.Distinct(StringComparer.Ordinal).Count() == groups.Length
                && (unanswered == null || (unanswered is int && (int)unanswered >= 0)), "background_agent_roster_invalid");
            return new BackgroundAgent { Id = id, Account = account, Availability = availability, Groups = groups, CanTransfer = (bool)row["canTransfer"],
                UnansweredCount = unanswered == null ? (int?)null : (int)unanswered };
        }).ToArray();
        // Ids and account names must each be unique across the roster, so later lookups by either
        // are unambiguous.
        Require(agents.Select(value => value.Id).Distinct(StringComparer.Ordinal).Count() == agents.Length
            && agents.Select(value => value.Account).Distinct(StringComparer.Ordinal).Count() == agents.Length, "background_agent_roster_ambiguous");
        return agents;
    }
    /// <summary>
    /// Reads a platform API response: checks the envelope, parses the JSON string in data.result,
    /// and merges group-scoped account lists into one agent per account id.
    /// </summary>
    internal static BackgroundAgent[] ReadBackgroundAgents(Request request, Dictionary<string, object> response) {
        var ret = Rows(Get(response, "ret"), 1);
        // Exactly one ret entry is allowed, and it must start with "SUCCESS::"; the api name must
        // equal the fixed value.
        Require(Text(response, "api") == "mtop.taobao.qianniu.cloudkefu.dispatchgroups.get" && ret.Length == 1
            && ret[0] is string && ((string)ret[0]).StartsWith("SUCCESS::", StringComparison.Ordinal), "background_roster_failed");
        string result = Text(Obj(Get(response, "data")), "result");
        // The inner JSON string is capped at 1048576 characters before parsing.
        Require(result != null && result.Length <= 1048576, "background_roster_invalid");
        var data = Json.Deserialize<Dictionary<string, object>>(result);
        Require(Zero(Get(data, "errorCode")) && (Get(data, "success") is bool) && (bool)data["success"], "background_roster_failed");
        // Any key outside the four known ones counts as incomplete, so an unexpected field fails
        // instead of being ignored.
        Require(data.Keys.All(key => key == "errorCode" || key == "errorMap" || key == "module" || key == "success"), "background_roster_incomplete");
        var groups = Rows(Get(data, "module"), 100).Select(Obj).ToArray();
        var agents = new Dictionary<string, BackgroundAgent>(StringComparer.Ordinal);
        var labels = new Dictionary<string, string>(StringComparer.Ordinal);
        string expectedShop = null;
        // The master part of the login nick; "store:bob" gives "store".
        string selfMasterAccount = request.LoginNick.Split(':')[0];
        foreach (var group in groups) {
            string groupName = Text(group, "groupName"), shopId = NumberId(Get(group, "userId"));
            // Every group must report the same shop id; expectedShop is set by the first group and
            // then compared.
            Require(Plain(groupName, 255) && Id(shopId) && (expectedShop == null || expectedShop == shopId), "background_roster_shop_changed");
            expectedShop = shopId;
            // A missing accounts or status list counts as empty, and each may hold up to 1000
            // rows.
            var accounts = Get(group, "accounts") == null ? new Dictionary<string, object>[0] : Rows(group["accounts"], 1000).Select(Obj).ToArray();
            var states = Get(group, "accountStatusList") == null ? new Dictionary<string, object>[0] : Rows(group["accountStatusList"], 1000).Select(Obj).ToArray();
            Require(accounts.Select(row => NumberId(Get(row, "accountId"))).Distinct().Count() == accounts.Length
                && states.Select(row => NumberId(Get(row, "accountId"))).Distinct().Count() == states.Length, "background_agent_roster_ambiguous");
            // Every status row must belong to a listed account and name the shop as its main
            // account.
            foreach (var state in states) Require(accounts.Any(member => NumberId(Get(member, "accountId")) == NumberId(Get(state, "accountId"))) && NumberId(Get(state, "mainAccountId")) == expectedShop, "background_roster_shop_changed");
            foreach (var raw in accounts) {
                string id = NumberId(Get(raw, "accountId"));
                Require(Id(id), "background_agent_roster_invalid");
                var state = states.SingleOrDefault(row => NumberId(Get(row, "accountId")) == id);
                string account = Text(raw, "nick") ?? Text(state, "nick");
                // The shop's own primary account appears with the shop id, either unnamed or named
                // by the master account, and is skipped as not selectable.
                bool selfLabel = (id == expectedShop) && (account == null || account == selfMasterAccount);
                if (selfLabel) continue;
                // Checks that the remaining account's label, status nick, parent nick, user id and
                // sub-user id all agree with this login's shop; any optional field present must
                // match.
                Require((IsAccountLabel(account, request.LoginNick) && (state == null || Text(state, "nick") == account)
                    && (Get(raw, "parentNick") == null || Text(raw, "parentNick") == selfMasterAccount) && (Get(raw, "userId") == null || NumberId(raw["userId"]) == expectedShop)
                    && (Get(raw, "subUserId") == null || NumberId(raw["subUserId"]) == id)), "background_agent_identity_changed");
                // State fields are three independent login booleans; never infer
                // exclusive PC/mobile availability from an absent field.
                string availability = state == null || !(Get(state, "pcOnline") is bool) || !(Get(state, "mobileOnline") is bool) || !(Get(state, "suspend") is bool) ? "unknown"
                    : (bool)state["suspend"] || (!(bool)state["pcOnline"] && !(bool)state["mobileOnline"]) ? "offline" : "online";
                // Only an online agent is marked transferable.
                bool canTransfer = availability == "online";
                // The closed wire scope is this group; do not infer memberships the
                // response omits. Empty means "unsplit" for the undispatch bucket.
                var membership = groupName == "GetGroupAccountInfo_UnDispatchGroup" ? new string[0] : new[] { groupName };
                // An account seen in an earlier group must report the same label and availability;
                // only its group list grows.
                if (agents.TryGetValue(id, out BackgroundAgent known)) {
                    Require(known.Account == account && known.Availability == availability && known.CanTransfer == canTransfer, "background_agent_roster_ambiguous");
                    known.Groups = known.Groups.Concat(membership).Distinct(StringComparer.Ordinal).ToArray();
                } else {
                    // Two different ids may not share one account label.
                    Require(!labels.ContainsKey(account), "background_agent_roster_ambiguous");
                    labels.Add(account, id);
                    agents.Add(id, new BackgroundAgent { Id = id, Account = account, Availability = availability, CanTransfer = canTransfer, Groups = membership, UnansweredCount = null });
                }
            }
        }
        // A tenant may have no selectable AI rows in this node. The eventual
        // agent request must still bind to the same user and primary account.
        Require(agents.Values.Any(row => row.Id == request.LoginId && row.Account == request.LoginNick) || (request.LoginId == expectedShop && request.LoginNick == selfMasterAccount), "background_roster_login_changed");
        return agents.Values.ToArray();
    }
    /// <summary>
    /// Picks the recipient named by the request out of a roster, requiring an exact match on both
    /// id and account label.
    /// </summary>
    internal static BackgroundAgent SelectBackgroundAgent(Request request, BackgroundAgent[] agents) {
        Require(request.RecipientKind == "agent" && Id(request.RecipientPlatformId), "background_agent_identity_required");
        var exact = agents.Where(row => row.Id == request.RecipientPlatformId && row.Account == request.Recipient).ToArray();
        // Exactly one exact match is required, and it must be online and transferable.
        Require(exact.Length == 1 && exact[0].Availability == "online" && exact[0].CanTransfer, "background_agent_unavailable");
        var selected = exact[0];
        // When group names were requested, they must equal the agent's groups as a set; an empty
        // request list matches only an agent with no groups.
        Require(request.RecipientGroupNames == null || request.RecipientGroupNames.OrderBy(value => value, StringComparer.Ordinal).SequenceEqual(selected.Groups.OrderBy(value => value, StringComparer.Ordinal), StringComparer.Ordinal), "background_agent_groups_changed");
        // Repeats the exclusion checks against the selected row, since the roster may label the
        // account differently from the request.
        Require(selected.Id != request.LoginId && selected.Id != request.BuyerId && !(request.ExcludedPlatformAgentIds ?? new string[0]).Contains(selected.Id) && !IsExcludedAccount(selected.Account, request.LoginNick, request.ExcludedAgents), "recipient_excluded");
        return selected;
    }

    internal static bool IsAccountLabel(string label, string loginNick) {
        // A login nick without a colon has no master prefix, so no label can be an account label
        // for it.
        if (!Plain(label, 255) || !Plain(loginNick, 255) || !loginNick.Contains(":")) return false;
        string prefix = loginNick.Substring(0, loginNick.IndexOf(':') + 1);
        // For login "store:bob", "store:carol" passes, while "store:" fails on its empty remainder
        // and "other:carol" fails on its prefix.
        return label.StartsWith(prefix, StringComparison.Ordinal) && Plain(label.Substring(prefix.Length), 128);
    }
    internal static bool IsExcludedAccount(string label, string loginNick, string[] excluded) {
        // A label that is not an account label is treated as excluded, so unknown shapes never
        // count as selectable.
        if (!IsAccountLabel(label, loginNick)) return true;
        // The prefix matched the login's, so the same colon index splits the label.
        string alias = label.Substring(loginNick.IndexOf(':') + 1);
        return label == loginNick || excluded.Contains(label) || excluded.Contains(alias);
    }

    internal static bool ExplicitlyUnavailable(bool enabled, string providerStatus) {
        // A disabled control is always unavailable; otherwise a status containing any of the fixed
        // offline words, matched case-insensitively, marks it unavailable, and a null or empty
        // status does not.
        return !enabled || (!String.IsNullOrEmpty(providerStatus) && Regex.IsMatch(providerStatus, "离线|未登录|已退出|offline", RegexOptions.IgnoreCase));
    }

    internal static bool MayStartAfterJournal(string status, string previousAnchorHash, string nextAnchorHash) {
        // Allows a new run only after a recorded transfer and only when the anchor hash has
        // changed; a 64-character limit fits a Hash output.
        return status == "transferred" && Plain(previousAnchorHash, 64) && previousAnchorHash != nextAnchorHash;
    }

    // Scope peer exclusions and receipts to both accounts in this live chat.
    internal static string VerificationBinding(Request request) {
        // Leaves out pid, window, start ticks and directories, so the binding depends only on the
        // chat and recipient identity.
        return Hash(String.Join("\u001F", new[] { request.LoginId, request.LoginNick, request.ShopId, request.BuyerId, request.BuyerNick, request.Conversation, request.Anchor, request.Recipient, request.RecipientKind, request.RecipientPlatformId ?? "", request.RecipientGroupId ?? "" }));
    }

    /// <summary>
    /// Runs for a budget of 10000 units of elapsed(); checkpoint runs before and after each read so
    /// the caller can abort between steps.
    /// </summary>
    internal static PollResult PollReceipts(Request request, VerificationContext context, Func<long> elapsed, Func<int, Dictionary<string, object>[]> read, Action checkpoint, Action<int> pause) {
        int attempts = 0;
        while (elapsed() < 10000) {
            checkpoint();
            long remainingBeforeRead = 10000 - elapsed();
            // Does not start a read with under 500 left; for example, elapsed 9600 leaves 400 and
            // ends the loop.
            if (remainingBeforeRead < 500) break;
            // Each read gets at most 6000, or less if less remains.
            Dictionary<string, object>[] latest = read((int)Math.Min(6000, remainingBeforeRead));
            attempts++;
            checkpoint();
            // groupActionBound is true here, so a group request without RecipientGroupId still
            // accepts a group receipt.
            var receipts = latest.Where(message => MatchesTransferReceipt(message, request, context.Baseline, context.SubmittedAt, groupActionBound: true, receiptAppCid: context.ReceiptAppCid)).Select(message => ReadTransferReceipt(message, request, context.Baseline, context.SubmittedAt, context.ReceiptAppCid)).ToArray();
            if (receipts.Length > 0) return new PollResult { Attempts = attempts, Receipts = receipts };
            long remainingBeforePause = 10000 - elapsed();
            // A read that used up the budget ends the loop with no pause.
            if (remainingBeforePause <= 0) break;
            pause((int)Math.Min(250, remainingBeforePause));
        }
        // Running out of time gives an empty receipt list, not an exception.
        return new PollResult { Attempts = attempts, Receipts = new NativeReceipt[0] };
    }

    /// <summary>
    /// Preparation stays current only for the same valid group id and for at most 20000 after it
    /// started.
    /// </summary>
    internal static bool BackgroundPreparationCurrent(string expectedGroup, string actualGroup, long startedAt, long now) { return Id(expectedGroup) && expectedGroup == actualGroup && now >= startedAt && now - startedAt <= 20000; }
    /// <summary>
    /// Returns the time left and throws once it reaches zero; start 1000, now 1300 and maximum 1000
    /// give 700.
    /// </summary>
    internal static int RemainingReadBudget(long startedAt, long now, int maximum) { Require(maximum > 0 && now >= startedAt && now - startedAt < maximum, "background_read_budget_exhausted"); return maximum - (int)(now - startedAt); }
    /// <summary>
    /// Requires the fixed toast text, a matching binding and every flag true; the toast must appear
    /// within 5000 of submission and be checked within 20000 of appearing.
    /// </summary>
    internal static bool MatchesPlatformActionReceipt(UiReceipt receipt, string binding, long now) { return receipt != null && receipt.Toast == "转交成功" && receipt.Binding == binding && receipt.ModeVerified && (receipt.Kind == "agent" || receipt.Kind == "group") && receipt.AbsentBeforeCommit && receipt.SameProcessAndAccount && receipt.BuyerDisabledAfter && receipt.InputUnchanged && receipt.ObservedAt >= receipt.SubmittedAt && receipt.ObservedAt - receipt.SubmittedAt <= 5000 && now >= receipt.ObservedAt && now - receipt.ObservedAt <= 20000; }
    /// <summary>
    /// The agent-only form of the receipt check.
    /// </summary>
    internal static bool MatchesUiReceipt(UiReceipt receipt, string binding, long now) { return receipt != null && receipt.Kind == "agent" && MatchesPlatformActionReceipt(receipt, binding, now); }
    /// <summary>
    /// Returns null for anything that is not a complete transfer notice for this chat; checks run
    /// cheapest first, and each failed field rejects the message instead of throwing.
    /// </summary>
    internal static NativeReceipt ReadTransferReceipt(Dictionary<string, object> message, Request request, HashSet<string> baseline, long submittedAt, string receiptAppCid = null) {
        // The template id must be the int 101 and the status the int 0.
        if (message == null || !(Get(message, "templateId") is int) || (int)Get(message, "templateId") != 101 || !Zero(Get(message, "status"))) return null;
        var mcode = Get(message, "mcode") as Dictionary<string, object>;
        var conversation = Get(message, "cid") as Dictionary<string, object>;
        var login = Get(message, "loginid") as Dictionary<string, object>;
        var original = Get(message, "originalData") as Dictionary<string, object>;
        string messageId = Text(mcode, "messageId"), sentAt = NumberId(Get(message, "sendTime"));
        // The message must be new relative to the baseline, be in this conversation, be addressed
        // from the login account, and have a send time from 2000 before submission to 60000 after
        // it.
        if (!Plain(messageId, 128) || baseline.Contains(messageId) || Text(conversation, "ccode") != request.Conversation
            || NumberId(Get(login, "targetId")) != request.LoginId || !long.TryParse(sentAt, out long sent) || sent < submittedAt - 2000 || sent > submittedAt + 60000 || Text(login, "nick") != request.LoginNick) return null;
        var from = Get(message, "fromid") as Dictionary<string, object>;
        var to = Get(message, "toid") as Dictionary<string, object>;
        string to_id = NumberId(Get(to, "targetId")), to_nick = Text(to, "nick");
        string selfName = request.LoginNick.Split(':')[0];
        // The sender must be the buyer, and the recipient must be another account under the same
        // master prefix.
        if (NumberId(Get(from, "targetId")) != request.BuyerId || !Id(to_id) || to_id == request.BuyerId || to_id == request.LoginId
            || !Plain(to_nick, 255) || !to_nick.StartsWith(selfName + ":", StringComparison.Ordinal)) return null;
        var ext = Get(message, "ext") as Dictionary<string, object>;
        var business = Get(ext, "bizDataExt") as Dictionary<string, object>;
        // Requires fixed domain fields, a receiver nick made of a fixed prefix plus the target
        // nick, three flags set to "1", and three business keys all equal to one fixed value.
        if (Text(ext, "senderBizDomain") != "taobao" || Text(ext, "receiverBizDomain") != "taobao"
            || Text(ext, "receiver_nick") != "cntaobao" + to_nick
            || Text(business, "is_sysmsg") != "1" || Text(business, "es_forward_msg") != "1" || Text(business, "server_reply") != "1"
            || new[] { "version", "partner_bizid", "deliver_flags" }.Any(key => Text(business, key) != "kefu#transfer")) return null;
        string infoText = Text(business, "extinfo");
        // Caps the embedded JSON at 32768 characters before parsing.
        if (infoText == null || infoText.Length > 32768) return null;
        Dictionary<string, object> info;
        try {
            info = Json.Deserialize<Dictionary<string, object>>(infoText);
            // Exactly one of at most 32 items may carry the forward key; its value object replaces
            // info.
            var items = Rows(Get(info, "items"), 32).Select(Obj).Where(item => Text(item, "key") == "e_forward_extinfo").ToArray();
            if (items.Length != 1) return null;
            info = Obj(items[0]["value"]);
        } catch { return null; }
        string excepted = Text(info, "exceptUsers");
        string appCid = Text(info, "appCid");
        // In background mode, an empty appCid is accepted only for a group request with a group
        // id; otherwise appCid must equal the conversation.
        bool groupAppCidShapeValid = receiptAppCid == "" ? (appCid == "" && request.RecipientKind == "group" && Id(request.RecipientGroupId)) : appCid == request.Conversation;
        if (!groupAppCidShapeValid || Text(info, "loginDomain") != "cntaobao" || Text(info, "buyerDomain") != "cntaobao") return null;
        string text = Text(original, "text");
        // Angle brackets reject the text, so markup-wrapped notices never match.
        if (text == null || text.Contains("<") || text.Contains(">")) return null;
        string alias = request.LoginNick.Contains(":") ? request.LoginNick.Substring(request.LoginNick.IndexOf(':') + 1) : request.LoginNick;
        string target = to_nick.Substring(selfName.Length + 1);
        // With whitespace removed, the text must equal the fixed template built from the login
        // alias and the target; "store:bob" to "store:carol" uses "bob" and "carol".
        if (Regex.Replace(text, @"\s+", "") != "由" + alias + "转交给" + target) return null;
        // An info object with exactly the three base keys describes an agent transfer, valid only
        // outside background mode and with appCid equal to the conversation.
        if (info.Count == 3 && info.Keys.All(key => key == "appCid" || key == "loginDomain" || key == "buyerDomain")) {
            return appCid == request.Conversation && receiptAppCid == null ? new NativeReceipt { MessageId = messageId, AgentId = to_id, AgentNick = to_nick, AgentName = target, GroupId = null, Kind = "agent", SentAt = sent } : null;
        }
        // Otherwise it is a group transfer: the except list, split on commas or semicolons, must
        // name the prefixed login nick, forwardType must be the int 2, and groupId must be a valid
        // id.
        if (excepted == null || !(excepted.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)).Contains("cntaobao" + request.LoginNick)
            || !(Get(info, "forwardType") is int) || (int)info["forwardType"] != 2 || !Id(NumberId(Get(info, "groupId")))) return null;
        return new NativeReceipt { MessageId = messageId, AgentId = to_id, AgentNick = to_nick, AgentName = target, GroupId = NumberId(Get(info, "groupId")), Kind = "group", SentAt = sent };
    }

    /// <summary>
    /// Adds the request's recipient to ReadTransferReceipt: the kind must match, and agents or
    /// groups are then checked separately.
    /// </summary>
    internal static bool MatchesTransferReceipt(Dictionary<string, object> message, Request request, HashSet<string> baseline, long submittedAt, bool groupActionBound = false, string receiptAppCid = null) {
        var receipt = ReadTransferReceipt(message, request, baseline, submittedAt, receiptAppCid);
        if (receipt == null || receipt.Kind != request.RecipientKind) return false;
        // An agent receipt must name the requested platform id and nick and must not be excluded
        // by label or by id.
        if (request.RecipientKind == "agent") return Id(request.RecipientPlatformId) && receipt.AgentId == request.RecipientPlatformId
            && receipt.AgentNick == request.Recipient && !IsExcludedAccount(receipt.AgentNick, request.LoginNick, request.ExcludedAgents)
            && !(request.ExcludedPlatformAgentIds ?? new string[0]).Contains(receipt.AgentId);
        // A group receipt requires self-only exclusions and either the exact group id or, when the
        // request has none, a caller-bound group action.
        return GroupExclusionsOnlySelf(request.ExcludedAgents, request.LoginNick, request.LoginId)
            && (request.RecipientGroupId == null ? groupActionBound : request.RecipientGroupId == receipt.GroupId);
    }

    // The only observed native group participant list is `[<master>!]<alias>` and stores only
    // the local human. If the transfer dialog can safely expose the participant list, any
    // other AI label is `<Master>:<AI>` and fail closed until its trusted source is proven.
    internal static bool GroupExclusionsOnlySelf(string[] excluded, string loginNick, string loginId) {
        // A null list, an invalid nick or an invalid login id fails; an empty list passes, since
        // All holds on no items.
        if (excluded == null || !Plain(loginNick, 255) || !Id(loginId)) return false;
        string alias = loginNick.Contains(":") ? loginNick.Substring(loginNick.IndexOf(':') + 1) : loginNick;
        // Each entry is trimmed and must equal the nick, its alias, the login id or the prefixed
        // nick.
        return excluded.All(value => Plain(value, 255) && new[] { loginNick, alias, loginId, "cntaobao" + loginNick }.Contains(value.Trim(), StringComparer.Ordinal));
    }

    // Counting known labels tells the roster's presentation mode apart; a mixed list
    // remains an ambiguity rather than a guess.
    internal static string ObservedRosterMode(string[] labels, string loginNick) {
        // An empty list, more than 200 labels, or any label that is not plain text gives
        // "unknown".
        if (labels == null || labels.Length == 0 || labels.Length > 200 || labels.Any(label => !Plain(label, 1024))) return "unknown";
        int ai = labels.Count(label => IsAccountLabel(label, loginNick));
        int human = labels.Count(label => Regex.IsMatch(label, @"^.+\([0-9]+人接待中\)$"));
        // A colon label outside this login's prefix makes the mode unknown.
        if (labels.Any(label => label.Contains(":") && !IsAccountLabel(label, loginNick))) return "unknown";
        // Only AI labels counted here; unmatched labels without colons still allow "agent", so
        // ["store:carol", "Misc"] returns "agent".
        if (ai > 0 && human == 0) return "agent";
        // "group" needs every label to be a load-count label.
        if (ai == 0 && human == labels.Length) return "group";
        return "unknown";
    }

    internal static bool MessageAnchorContainerValid(string[] parents, bool containerVisible, bool documentVisible, bool documentOwned, Area container, Area chat) {
        // The anchor's ancestors must be exactly this four-level chain, in order; the container
        // must be visible, owned, non-empty and fully inside the chat area.
        return parents != null && parents.SequenceEqual(new[] { "J_msg_list", "J_msgContainer", "msgOutBody", "app" }, StringComparer.Ordinal)
            && containerVisible && documentVisible && documentOwned && container != null && chat != null
            && container.Width > 0 && container.Height > 0 && chat.Width > 0 && chat.Height > 0
            && container.X >= chat.X && container.Y >= chat.Y && container.Right <= chat.Right && container.Bottom <= chat.Bottom;
    }
    /// <summary>
    /// Auto-locating the buyer is allowed only when nothing has changed since capture.
    /// </summary>
    internal static bool BuyerLocateSafe(bool accountStable, uint expectedInput, uint currentInput, uint idleMs, bool draftReadable, string draft, int visibleMatches, bool exactName, bool enabled, bool invokeSupported, bool insideList) {
        // The draft must be readable and blank, with at most 4096 characters, so clicking cannot
        // discard typed text; exactly one exact, enabled, invokable match inside the list is
        // required.
        return accountStable && expectedInput == currentInput && idleMs >= 1500 && draftReadable && draft != null
            && draft.Length <= 4096 && String.IsNullOrWhiteSpace(draft) && visibleMatches == 1 && exactName && enabled && invokeSupported && insideList;
    }
    /// <summary>
    /// Accepts only an enabled, visible, invokable tree item from the chat list widget, with its
    /// bounds inside the list bounds.
    /// </summary>
    private static bool KnownBuyerRow(BuyerRow row) {
        if (row == null || row.Pid <= 0 || !Id(row.Window) || !Id(row.StartTicks) || !Plain(row.Account, 1024) || !Plain(row.BuyerNick, 255)
            || !Plain(row.ListPath, 1024) || !row.ListPath.EndsWith("ChatListWidget.ChatListView.centralwidget.list_widget", StringComparison.Ordinal)
            || !Plain(row.ListRuntime, 255) || !Plain(row.ParentBinding, 4096)
            || row.ControlType != "TreeItem" || !row.Enabled || row.Offscreen || !row.InvokeSupported || row.Bounds == null || row.ListBounds == null
            || row.Bounds.Width <= 0 || row.Bounds.Height <= 0 || row.ListBounds.Width <= 0 || row.ListBounds.Height <= 0
            || row.Bounds.X < row.ListBounds.X || row.Bounds.Y < row.ListBounds.Y || row.Bounds.Right > row.ListBounds.Right || row.Bounds.Bottom > row.ListBounds.Bottom) return false;
        string[] parts = (row.Runtime ?? "").Split(',');
        // The runtime string must have four comma-separated parts: 42, the row's window, 4, and a
        // negative number.
        return parts.Length == 4 && int.TryParse(parts[0], out int process) && process == 42 && long.TryParse(parts[1], out long window) && window.ToString() == row.Window
            && int.TryParse(parts[2], out int groupRole) && groupRole == 4 && int.TryParse(parts[3], out int row2) && row2 < 0;
    }
    /// <summary>
    /// Exactly one match before and after, both well formed, with equal fingerprints; a change of
    /// runtime alone is not detected here.
    /// </summary>
    internal static bool SameBuyerSelection(BuyerRow before, BuyerRow after, int beforeCount, int afterCount) { return beforeCount == 1 && afterCount == 1 && KnownBuyerRow(before) && KnownBuyerRow(after) && before.StableFingerprint() == after.StableFingerprint(); }
    /// <summary>
    /// Returns the index of the ordinally smallest id, so the choice does not depend on provider
    /// order; ["b7", "a9", "c1"] gives 1.
    /// </summary>
    internal static int SelectHistoricalUiAnchor(string[] ids, string[] bindings) {
        Require(ids != null && bindings != null && ids.Length > 0 && ids.Length <= 100 && ids.Length == bindings.Length, "ui_historical_anchor_missing");
        // Do not stringify a null row from the untrusted provider; Plain rejects null/control/oversized values without a NullReferenceException.
        Require(ids.All(id => Plain(id, 128)) && bindings.All(binding => Plain(binding, 1024)), "ui_historical_anchor_invalid");
        // Duplicate ids would make the chosen anchor ambiguous.
        Require(ids.Distinct(StringComparer.Ordinal).Count() == ids.Length, "ui_anchor_not_unique");
        // All candidates must come from a single message document.
        Require(bindings.Distinct(StringComparer.Ordinal).Count() == 1, "ui_message_document_not_unique");
        return Enumerable.Range(0, ids.Length).OrderBy(index => ids[index], StringComparer.Ordinal).First();
    }
    internal static int[] ModeTabPoint(Area popup, Area tab, Area peer, int rosterTop) {
        // The popup must be 200 to 4096 wide and 150 to 4096 tall.
        Require(popup != null && tab != null && peer != null && popup.Width >= 200 && popup.Width <= 4096 && popup.Height >= 150 && popup.Height <= 4096, "mode_geometry_unknown");
        // A tab must be 14 to 200 wide and 10 to 80 tall and lie fully inside the popup.
        Func<Area, bool> contained = area => area.Width >= 14 && area.Width <= 200 && area.Height >= 10 && area.Height <= 80
            && area.X >= popup.X && area.Y >= popup.Y && area.Right <= popup.Right && area.Bottom <= popup.Bottom;
        // Accept only an exact horizontal pair of tabs immediately above this popup's roster.
        Require(contained(tab) && contained(peer) && tab.Y == peer.Y && tab.Height == peer.Height
            && (tab.Right <= peer.X || peer.Right <= tab.X) && tab.Bottom <= rosterTop && rosterTop < popup.Bottom, "mode_geometry_unknown");
        // Returns the tab center with integer halving; X 300 and Width 61 give 330, and checked
        // arithmetic throws on overflow.
        return new[] { checked(tab.X + tab.Width / 2), checked(tab.Y + tab.Height / 2) };
    }
    internal static int ModeClientPoint(int x, int y, int width, int height) {
        // Mode geometry can exceed WM_MOUSEMOVE's signed short client words on a 4096-wide
        // row. Return an unmistakable packed word, but reject a provider rectangle that
        // cannot be represented as an actual pixel before the input handler runs.
        Require(width > 0 && height > 0 && width <= 4096 && height <= 4096 && x >= 0 && y >= 0
            && x < width && y < height && x <= short.MaxValue && y <= short.MaxValue, "mode_client_point_unknown");
        // Puts y in the high 16 bits and x in the low 16; x 100 and y 20 give 1310820.
        return (y << 16) | (x & 0xffff);
    }
    internal static bool ReadonlyGroupProbeValid(string beforeMode, string afterMode, bool samePopup, bool sameIdentity) {
        // The mode must read "group" both before and after, with the same popup and identity.
        return beforeMode == "group" && afterMode == "group" && samePopup && sameIdentity;
    }
    private static bool KnownGroupRow(GroupRow row) {
        // Requires an enabled, visible group tree item whose popup is owned by the main window and
        // has the fixed popup and native class names, with bounds of at most 4096 per side.
        if (row == null || row.Mode != "group" || !Plain(row.Name, 255) || !Plain(row.Label, 1024) || row.Pid <= 0 || !Id(row.StartTicks) || !Id(row.PopupWindow)
            || row.PopupOwner != row.MainWindow || !Id(row.MainWindow) || row.PopupClass != "TransferView" || row.NativeClass != "Qt5152QWindowToolSaveBits"
            || row.ControlType != "TreeItem" || !row.Enabled || row.Offscreen || row.Bounds == null || row.Bounds.Width <= 0 || row.Bounds.Height <= 0
            || row.Bounds.Width > 4096 || row.Bounds.Height > 4096) return false;
        Match labeled = Regex.Match(row.Label, @"^(?<name>.+)\([0-9]+人接待中\)$");
        // The label's name must equal Name, and PopupRuntime must be "42," plus the popup window.
        if (!labeled.Success || labeled.Groups["name"].Value != row.Name || row.PopupRuntime != "42," + row.PopupWindow) return false;
        string[] parts = (row.Runtime ?? "").Split(',');
        // The popup window must fit in int, and Runtime must be 42, the popup window, 4 and a
        // negative number.
        return long.TryParse(row.PopupWindow, out long popup) && popup <= int.MaxValue && parts.Length == 4 && int.TryParse(parts[0], out int process) && process == 42
            && int.TryParse(parts[1], out int value) && value == popup && int.TryParse(parts[2], out int role) && role == 4 && int.TryParse(parts[3], out int row2) && row2 < 0;
    }
    /// <summary>
    /// Both rows must be well formed and match in every fingerprinted field, Runtime excepted.
    /// </summary>
    internal static bool SameGroupIdentity(GroupRow before, GroupRow after) { return KnownGroupRow(before) && KnownGroupRow(after) && before.StableFingerprint() == after.StableFingerprint(); }
    // List renderers may replace inert UIA variants for an unchanged row. Allow the new runtime
    // only through the separately proved provider generation, after every required identity is equal.
    internal static bool MayRebindGroupRow(GroupRow before, GroupRow after, bool providerRebuildProven) { return providerRebuildProven && SameGroupIdentity(before, after) && before.Runtime != after.Runtime; }
    /// <summary>
    /// Computes the center of the selected row, refusing unless the geometry is unambiguous.
    /// </summary>
    internal static int[] GroupClickPoint(Area popup, Area selected, Area[] rows, int headerBottom) {
        // Accepts at most 200 rows, under the same popup size limits as ModeTabPoint.
        Require(popup != null && selected != null && rows != null && rows.Length > 0 && rows.Length <= 200 && popup.Width >= 200 && popup.Width <= 4096 && popup.Height >= 150 && popup.Height <= 4096, "group_geometry_unknown");
        Func<Area, bool> contained = row => row != null && row.Width > 0 && row.Height > 0 && row.Width <= 4096 && row.Height <= 4096
            && row.X >= popup.X && row.Y >= popup.Y && row.Right <= popup.Right && row.Bottom <= popup.Bottom;
        // Every row must lie inside the popup, the selected row must start at or below the header,
        // and it must appear exactly once among the rows.
        Require(contained(selected) && rows.All(contained) && headerBottom >= popup.Y && selected.Y >= headerBottom && rows.Count(row => row.X == selected.X && row.Y == selected.Y && row.Width == selected.Width && row.Height == selected.Height) == 1, "group_geometry_unknown");
        int x = checked(selected.X + selected.Width / 2), y = checked(selected.Y + selected.Height / 2);
        // The center must hit exactly one row, so overlapping rows fail even when the selected row
        // is unique.
        Require(rows.Count(row => x >= row.X && x < row.Right && y >= row.Y && y < row.Bottom) == 1, "group_hit_not_unique");
        return new[] { x, y };
    }
}
