using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

// The transfer core, on the example's sample request and chat (request.json, messages.json).
public sealed class TransferTests : IDisposable {
    private const string GroupRequest = "{\"recipientKind\":\"group\",\"recipientPlatformId\":null,\"recipientGroupId\":\"77001\"}";
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// The `\\?\` prefix matches the form of the sample request's StateDirectory. xUnit builds a
    /// new instance per test, so each test gets its own fresh journal directory, and Dispose
    /// removes it.
    /// </summary>
    private readonly string state = @"\\?\journal-" + Guid.NewGuid().ToString("N");

    public void Dispose() { if (Directory.Exists(state)) Directory.Delete(state, true); }

    // The sample request with changes; a null value removes the key.
    private static TransferPolicy.Request Request(string changes = "{}") {
        var raw = NativeIdentity.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Bin, "request.json")));
        // A null value removes the key; any other value replaces it.
        foreach (var change in NativeIdentity.Json.Deserialize<Dictionary<string, object>>(changes)) { if (change.Value == null) raw.Remove(change.Key); else raw[change.Key] = change.Value; }
        return TransferPolicy.Request.Parse(raw);
    }
    private static Dictionary<string, object>[] Messages() { return NativeIdentity.Json.Deserialize<Dictionary<string, object>[]>(File.ReadAllText(Path.Combine(Bin, "messages.json"))); }
    private static Dictionary<string, object> Part(Dictionary<string, object> message, string key) { return (Dictionary<string, object>)message[key]; }
    private static TransferPolicy.VerificationContext Context(TransferPolicy.Request request, bool background = false, long at = 1765350060000) { return TransferPolicy.VerificationContext.Create(request, at, new[] { "msg-1001", "msg-1002", "msg-1003" }, background); }
    /// <summary>
    /// Failures carry their code in the InvalidOperationException message.
    /// </summary>
    private static string Code(Action action) { return Assert.Throws<InvalidOperationException>(action).Message; }
    private static TransferPolicy.Area Area(int x, int y, int width, int height) { return new TransferPolicy.Area { X = x, Y = y, Width = width, Height = height }; }

    private static Dictionary<string, object> GroupReceipt(string appCid) {
        var receipt = Messages()[3];
        // extinfo is a JSON string inside bizDataExt, not a nested object. groupId 77001 matches
        // GroupRequest.
        Part(Part(receipt, "ext"), "bizDataExt")["extinfo"] = NativeIdentity.Json.Serialize(new { items = new[] { new { key = "e_forward_extinfo", value = new { appCid, loginDomain = "cntaobao", buyerDomain = "cntaobao", exceptUsers = "cntaobao海风小铺:小米", forwardType = 2, groupId = 77001 } } } });
        return receipt;
    }

    private static Dictionary<string, object> Roster(string module, string ret = "SUCCESS::调用成功") {
        // result is itself a JSON string, and module is spliced in as raw JSON.
        return new Dictionary<string, object> { { "api", "mtop.taobao.qianniu.cloudkefu.dispatchgroups.get" }, { "ret", new object[] { ret } }, { "data", new Dictionary<string, object> { { "result", "{\"errorCode\":0,\"success\":true,\"module\":" + module + "}" } } } };
    }

    private static string Group(string name, string userId, bool online) {
        // Only 2210002 has a status entry; online sets its pcOnline.
        return "{\"groupName\":\"" + name + "\",\"userId\":" + userId + ",\"accounts\":[{\"accountId\":2210001,\"nick\":\"海风小铺:小米\"},{\"accountId\":2210002,\"nick\":\"海风小铺:售后\"}],"
            + "\"accountStatusList\":[{\"accountId\":2210002,\"mainAccountId\":" + userId + ",\"nick\":\"海风小铺:售后\",\"pcOnline\":" + (online ? "true" : "false") + ",\"mobileOnline\":false,\"suspend\":false}]}";
    }

    [Fact]
    public void ChecksTransferRequest() {
        var request = Request();
        Assert.Equal(new[] { "tb_lily2020", "agent", "2210002", @"\\?\qianniu-transfer-state" }, new[] { request.BuyerNick, request.RecipientKind, request.RecipientPlatformId, request.StateDirectory });
        Assert.Matches("^[a-f0-9]{64}$", request.Fingerprint);
        // The fingerprint must change when the anchor message changes.
        Assert.NotEqual(request.Fingerprint, Request("{\"anchorMessageId\":\"msg-1005\"}").Fingerprint);
    }

    [Theory]
    [InlineData("{\"buyerNick\":\"\"}", "transfer_identity_required")]
    [InlineData("{\"cloudFallback\":true}", "transfer_parameter_not_allowed")]
    [InlineData("{\"window\":\"0\"}", "transfer_target_required")]
    [InlineData("{\"window\":\"0\",\"backgroundOnly\":true,\"recipientKind\":\"group\",\"recipientPlatformId\":null}", null)]
    [InlineData("{\"backgroundOnly\":\"yes\"}", "transfer_background_flag_invalid")]
    [InlineData("{\"excludedAgents\":[\"售后\"]}", "transfer_recipient_excluded")]
    [InlineData("{\"recipientGroupId\":\"77001\"}", "transfer_recipient_kind_invalid")]
    [InlineData("{\"recipientGroupNames\":[\"售后组\",\"售后组\"]}", "transfer_recipient_groups_invalid")]
    [InlineData("{\"recipientKind\":\"group\",\"recipientPlatformId\":null,\"excludedAgents\":[\"海风小铺:质检\"]}", "transfer_group_other_ai_exclusions_unverified")]
    [InlineData("{\"autoLocateBuyer\":true}", "transfer_auto_locate_prepare_required")]
    public void RejectsUnsafeRequests(string changes, string code) {
        // A null code means the request must parse.
        if (code == null) Assert.Equal("group", Request(changes).RecipientKind); else Assert.Equal(code, Code(() => Request(changes)));
    }

    [Fact]
    public void RecognisesNativeAgentReceipt() {
        var request = Request();
        var context = Context(request);
        var messages = Messages();
        long clock = 0;
        // The clock is fake and advances only through the pause callback, so polling takes no real
        // time.
        var poll = TransferPolicy.PollReceipts(request, context, () => clock, budget => messages, () => { }, pause => clock += pause);
        var receipt = Assert.Single(poll.Receipts);
        Assert.Equal(new[] { "msg-1004", "agent", "2210002", "海风小铺:售后" }, new[] { receipt.MessageId, receipt.Kind, receipt.AgentId, receipt.AgentNick });
        Assert.Equal(1, poll.Attempts);
        Assert.True(ReceptionCompletionPolicy.Current(request, context, "msg-1004", messages));
        var later = Messages()[2];
        later["sendTime"] = 1765350064000L;
        // This is a copy of the third message re-stamped 4000 ms after submission. A buyer message
        // after the receipt means the reception is no longer current.
        Assert.False(ReceptionCompletionPolicy.Current(request, context, "msg-1004", messages.Concat(new[] { later }).ToArray()));
        // Only the baseline messages are returned here, so no receipt is ever found. The poll
        // keeps pausing on the fake clock until at least 9500 ms have passed.
        poll = TransferPolicy.PollReceipts(request, context, () => clock, budget => messages.Take(3).ToArray(), () => { }, pause => clock += pause);
        Assert.Empty(poll.Receipts);
        Assert.True(poll.Attempts > 1 && clock >= 9500);
    }

    [Fact]
    public void RejectsMessagesThatAreNotThisTransfersReceipt() {
        var request = Request();
        var context = Context(request);
        Func<Action<Dictionary<string, object>>, TransferPolicy.Request, bool> matches = (change, target) => {
            var receipt = Messages()[3];
            change(receipt);
            return TransferPolicy.MatchesTransferReceipt(receipt, target, context.Baseline, context.SubmittedAt);
        };
        Assert.True(matches(receipt => { }, request));
        // This is 60001 ms after the submission time that Context supplies, and such a receipt
        // must not count.
        Assert.False(matches(receipt => receipt["sendTime"] = 1765350120001L, request));
        Assert.False(matches(receipt => receipt["status"] = 1, request));
        // msg-1003 is one of the baseline ids passed to Context, so a receipt reusing it is
        // treated as old chat.
        Assert.False(matches(receipt => Part(receipt, "mcode")["messageId"] = "msg-1003", request));
        Assert.False(matches(receipt => Part(receipt, "originalData")["text"] = "由小米转交给质检", request));
        Assert.False(matches(receipt => Part(Part(receipt, "ext"), "bizDataExt")["server_reply"] = "0", request));
        Assert.False(matches(receipt => { }, Request("{\"recipientPlatformId\":\"2210009\"}")));
        Assert.False(matches(receipt => { }, Request(GroupRequest)));
    }

    [Fact]
    public void RecognisesNativeGroupReceipt() {
        var request = Request(GroupRequest);
        var context = Context(request);
        var receipt = TransferPolicy.ReadTransferReceipt(GroupReceipt(request.Conversation), request, context.Baseline, context.SubmittedAt);
        Assert.Equal(new[] { "group", "77001", "2210002" }, new[] { receipt.Kind, receipt.GroupId, receipt.AgentId });
        Assert.True(TransferPolicy.MatchesTransferReceipt(GroupReceipt(request.Conversation), request, context.Baseline, context.SubmittedAt));
        Assert.False(TransferPolicy.MatchesTransferReceipt(GroupReceipt(request.Conversation), Request("{\"recipientKind\":\"group\",\"recipientPlatformId\":null,\"recipientGroupId\":\"77002\"}"), context.Baseline, context.SubmittedAt));
        // In the background the receipt carries no appCid, and the chat must still stand as it did at submission.
        var background = Context(request, true);
        // In the background, only a receipt with an empty appCid matches. The same receipt
        // carrying the conversation's appCid is rejected.
        Assert.True(TransferPolicy.MatchesTransferReceipt(GroupReceipt(""), request, background.Baseline, background.SubmittedAt, true, ""));
        Assert.False(TransferPolicy.MatchesTransferReceipt(GroupReceipt(request.Conversation), request, background.Baseline, background.SubmittedAt, true, ""));
        // BaselineCurrent holds only when the chat still shows exactly the three baseline
        // messages. It fails once the receipt is present, or when the context was not made for
        // background mode.
        Assert.True(ReceptionCompletionPolicy.BaselineCurrent(request, background, Messages().Take(3).ToArray()));
        Assert.False(ReceptionCompletionPolicy.BaselineCurrent(request, background, Messages()));
        Assert.False(ReceptionCompletionPolicy.BaselineCurrent(request, context, Messages().Take(3).ToArray()));
    }

    [Fact]
    public void ExampleConfirmsTheSampleTransferOnce() {
        string directory = Path.Combine(Path.GetTempPath(), "transfer-example-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        Func<Tuple<int, Dictionary<string, object>>> run = () => {
            var info = new ProcessStartInfo("mono", string.Join(" ", new[] { "TransferExample.exe", "request.json", "messages.json" }.Select(file => Path.Combine(Bin, file)))) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8, WorkingDirectory = directory };
            // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
            // stall the child while the test waits on it.
            using (var process = Process.Start(info)) { string output = process.StandardOutput.ReadToEnd(); process.WaitForExit(); return Tuple.Create(process.ExitCode, NativeIdentity.Json.Deserialize<Dictionary<string, object>>(output)); }
        };
        try {
            var first = run();
            Assert.Equal(new object[] { 0, "transferred", "msg-1004" }, new[] { first.Item1, first.Item2["journal"], Part(first.Item2, "receipt")["messageId"] });
            // The second run uses the same working directory as the first. It must refuse with
            // exit code 2, because the first run's journal is still there, rather than transfer
            // again.
            var second = run();
            Assert.Equal(new object[] { 2, "transfer_previous_attempt_unresolved" }, new[] { second.Item1, second.Item2["code"] });
        } finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void JournalsEachAttemptBeforeItIsSubmitted() {
        var request = Request();
        var next = Request("{\"anchorMessageId\":\"msg-1005\"}");
        var attempt = TransferAttemptJournal.Begin(state, request, null, null);
        bool guarded = false;
        TransferAttemptJournal.Guard(state, request, attempt, () => guarded = true);
        Assert.True(guarded);
        Assert.Equal("transfer_attempt_journal_changed", Code(() => TransferAttemptJournal.Begin(state, request, null, null)));
        // A different request cannot begin while the earlier attempt is neither confirmed nor
        // manually resolved.
        Assert.Equal("transfer_previous_attempt_unresolved", Code(() => TransferAttemptJournal.Begin(state, next, attempt.Hash, null)));
        TransferAttemptJournal.Confirm(state, request, attempt, "native_receipt");
        Assert.Equal("transferred", TransferAttemptJournal.Observe(state, request).Status);
        Assert.Equal("transfer_attempt_journal_changed", Code(() => TransferAttemptJournal.Guard(state, request, attempt, () => { })));
        // A confirmed request may not be submitted again, even when it names its own attempt hash.
        Assert.Equal("transfer_previous_attempt_unresolved", Code(() => TransferAttemptJournal.Begin(state, request, attempt.Hash, null)));
        var second = TransferAttemptJournal.Begin(state, next, attempt.Hash, null);
        Assert.Equal("unknown", TransferAttemptJournal.Observe(state, next).Status);
        // Each new attempt records the hash of the one before, which chains the journal.
        Assert.Equal(attempt.Hash, TransferPolicy.Text(TransferAttemptJournal.Observe(state, next).State, "previousAttemptHash"));
        Assert.NotEqual(attempt.Hash, second.Hash);
    }

    [Fact]
    public void ResolvesAnUnconfirmedAttemptByOneManualConfirmation() {
        var request = Request();
        var attempt = TransferAttemptJournal.Begin(state, request, null, null);
        Func<bool, string, TransferAttemptJournal.Resolution> resolution = (confirmed, hash) => TransferAttemptJournal.Resolution.Parse(new Dictionary<string, object> { { "confirmedNotTransferred", confirmed }, { "confirmationId", "operator-7" }, { "expectedJournalHash", hash } });
        Assert.Equal("transfer_manual_resolution_invalid", Code(() => resolution(false, attempt.Hash)));
        // A manual resolution must name the current journal hash; any other hash is refused.
        Assert.Equal("transfer_manual_resolution_scope_changed", Code(() => TransferAttemptJournal.Begin(state, request, attempt.Hash, resolution(true, new string('0', 64)))));
        var retry = TransferAttemptJournal.Begin(state, request, attempt.Hash, resolution(true, attempt.Hash));
        Assert.Equal("operator-7", TransferPolicy.Text(TransferAttemptJournal.Observe(state, request).State, "manualConfirmationId"));
        // The confirmation id "operator-7" is single-use and cannot resolve a later attempt.
        Assert.Equal("transfer_manual_confirmation_used", Code(() => TransferAttemptJournal.Begin(state, request, retry.Hash, resolution(true, retry.Hash))));
    }

    [Fact]
    public void StartsAgainWhenTheBuyerReturnsAfterAnUnconfirmedAttempt() {
        var request = Request();
        var next = Request("{\"anchorMessageId\":\"msg-1005\"}");
        var attempt = TransferAttemptJournal.Begin(state, request, null, null, verification: Context(request));
        var returned = Messages()[0];
        Part(returned, "mcode")["messageId"] = "msg-1005";
        // The buyer's new message comes 30000 ms after submission. Only with it present may the
        // next request begin after the unconfirmed attempt.
        returned["sendTime"] = 1765350090000L;
        Assert.Equal("transfer_previous_attempt_unresolved", Code(() => TransferAttemptJournal.Begin(state, next, attempt.Hash, null, currentMessages: Messages())));
        TransferAttemptJournal.Begin(state, next, attempt.Hash, null, currentMessages: Messages().Concat(new[] { returned }).ToArray());
        var evidence = Part(TransferAttemptJournal.Observe(state, next).State, "returnedTransferEvidence");
        Assert.Equal(new object[] { "verified_return", "msg-1005", 1765350090000L, attempt.Hash }, new[] { evidence["type"], evidence["messageId"], evidence["sendTime"], evidence["submittedAttemptHash"] });
    }

    [Fact]
    public void RecoversReadOnlyFromTheStoredVerificationContext() {
        var request = Request();
        var context = Context(request);
        var attempt = TransferAttemptJournal.Begin(state, request, null, null, verification: context);
        string submitted = attempt.Hash;
        var pending = TransferAttemptJournal.ValidateReadOnlyRecovery(state, request, submitted, context);
        Assert.True(pending.ContextStored && !pending.Confirmed);
        TransferAttemptJournal.Confirm(state, request, attempt, "native_receipt");
        var confirmed = TransferAttemptJournal.ValidateReadOnlyRecovery(state, request, submitted, context);
        Assert.True(confirmed.Confirmed && confirmed.JournalHash == attempt.Hash);
        // The baseline holds only msg-1003 instead of the three stored ids.
        var otherBaseline = TransferPolicy.VerificationContext.Create(request, 1765350060000, new[] { "msg-1003" });
        Assert.Equal("transfer_verification_context_mismatch", Code(() => TransferAttemptJournal.ValidateReadOnlyRecovery(state, request, submitted, otherBaseline)));
        // The submission time differs by 10000 ms from the stored one.
        Assert.Equal("transfer_verification_time_mismatch", Code(() => TransferAttemptJournal.ValidateReadOnlyRecovery(state, request, submitted, Context(request, at: 1765350070000))));
        Assert.Equal("transfer_verification_attempt_mismatch", Code(() => TransferAttemptJournal.ValidateReadOnlyRecovery(state, request, new string('0', 64), context)));
    }

    [Fact]
    public void ReadsTheBackgroundRosterAndSelectsTheRecipient() {
        var request = Request();
        var agents = TransferPolicy.ReadBackgroundAgents(request, Roster("[" + Group("售后组", "2210000", true) + "]"));
        // 2210001 has no accountStatusList entry, so its availability reads as unknown.
        Assert.Equal(new[] { "2210001:unknown", "2210002:online" }, agents.Select(agent => agent.Id + ":" + agent.Availability).OrderBy(value => value));
        var selected = TransferPolicy.SelectBackgroundAgent(request, agents);
        Assert.Equal(new[] { "2210002", "售后组" }, new[] { selected.Id, selected.Groups.Single() });
        Assert.Equal("transfer_background_agent_groups_changed", Code(() => TransferPolicy.SelectBackgroundAgent(Request("{\"recipientGroupNames\":[\"其他组\"]}"), agents)));
        Assert.Equal("transfer_background_agent_unavailable", Code(() => TransferPolicy.SelectBackgroundAgent(request, TransferPolicy.ReadBackgroundAgents(request, Roster("[" + Group("售后组", "2210000", false) + "]")))));
        // The second group's userId 2210999 differs from the first, so the roster spans more than
        // one shop.
        Assert.Equal("transfer_background_roster_shop_changed", Code(() => TransferPolicy.ReadBackgroundAgents(request, Roster("[" + Group("售后组", "2210000", true) + "," + Group("质检组", "2210999", true) + "]"))));
        Assert.Equal("transfer_background_roster_failed", Code(() => TransferPolicy.ReadBackgroundAgents(request, Roster("[]", "FAIL_SYS_SESSION_EXPIRED::会话过期"))));
        Func<string, object> rows = json => NativeIdentity.Json.Deserialize<object>(json);
        string row = "{\"platformAgentId\":\"2210002\",\"accountName\":\"海风小铺:售后\",\"availability\":\"online\",\"canTransfer\":true,\"groupNames\":[\"售后组\"],\"unansweredCount\":2}";
        Assert.Equal(2, TransferPolicy.SelectBackgroundAgent(request, TransferPolicy.BackgroundAgents(request, rows("[" + row + "]"))).UnansweredCount);
        Assert.Equal("transfer_background_agent_roster_ambiguous", Code(() => TransferPolicy.BackgroundAgents(request, rows("[" + row + "," + row + "]"))));
        // "busy" is not an accepted availability value.
        Assert.Equal("transfer_background_agent_roster_invalid", Code(() => TransferPolicy.BackgroundAgents(request, rows("[" + row.Replace("online", "busy") + "]"))));
    }

    [Fact]
    public void ReadsRosterCandidatesAndItsMode() {
        var human = TransferPolicy.Candidate.FromLabel("售后小王(3人接待中)", true, false, "42,1,4,-1");
        Assert.Equal(new[] { "售后小王", "unknown" }, new[] { human.Name, human.Availability });
        Assert.Equal("unavailable", TransferPolicy.Candidate.FromAccountLabel("海风小铺:售后", "海风小铺:小米", false, false, "42,1,4,-2").Availability);
        // Without the parenthesised count suffix the label cannot be parsed.
        Assert.Equal("transfer_candidate_label_unknown", Code(() => TransferPolicy.Candidate.FromLabel("售后小王", true, false, "42,1,4,-1")));
        Assert.Equal("transfer_candidate_account_unknown", Code(() => TransferPolicy.Candidate.FromAccountLabel("别家:客服", "海风小铺:小米", true, false, "42,1,4,-1")));
        Assert.Equal("agent", TransferPolicy.ObservedRosterMode(new[] { "海风小铺:售后", "海风小铺:质检" }, "海风小铺:小米"));
        Assert.Equal("group", TransferPolicy.ObservedRosterMode(new[] { "售后小王(3人接待中)" }, "海风小铺:小米"));
        // Mixed label styles, or labels from another shop, leave the mode undecided.
        Assert.Equal("unknown", TransferPolicy.ObservedRosterMode(new[] { "海风小铺:售后", "售后小王(3人接待中)" }, "海风小铺:小米"));
        Assert.Equal("unknown", TransferPolicy.ObservedRosterMode(new[] { "别家:客服" }, "海风小铺:小米"));
    }

    [Fact]
    public void GuardsTheMessageAnchorAndTheBuyerRow() {
        string[] parents = { "J_msg_list", "J_msgContainer", "msgOutBody", "app" };
        Assert.True(TransferPolicy.MessageAnchorContainerValid(parents, true, true, true, Area(10, 10, 100, 100), Area(0, 0, 200, 200)));
        // This anchor spans x 150 to 250, which runs past the 200-wide container.
        Assert.False(TransferPolicy.MessageAnchorContainerValid(parents, true, true, true, Area(150, 10, 100, 100), Area(0, 0, 200, 200)));
        // The parent chain is checked in order, so the same names reversed fail.
        Assert.False(TransferPolicy.MessageAnchorContainerValid(parents.Reverse().ToArray(), true, true, true, Area(10, 10, 100, 100), Area(0, 0, 200, 200)));
        Assert.True(TransferPolicy.BuyerLocateSafe(true, 5, 5, 1500, true, "", 1, true, true, true, true));
        Assert.False(TransferPolicy.BuyerLocateSafe(true, 5, 5, 1500, true, "亲", 1, true, true, true, true));
        Assert.False(TransferPolicy.BuyerLocateSafe(true, 5, 6, 1500, true, "", 1, true, true, true, true));
        // 1500 passes and 1499 fails, which makes 1500 the lowest accepted value.
        Assert.False(TransferPolicy.BuyerLocateSafe(true, 5, 5, 1499, true, "", 1, true, true, true, true));
        Func<int, TransferPolicy.BuyerRow> buyer = y => new TransferPolicy.BuyerRow { Pid = 4120, Window = "265318", StartTicks = "639325127607891830", Account = "海风小铺:小米", BuyerNick = "tb_lily2020",
            ListPath = "MainWindow.ChatListWidget.ChatListView.centralwidget.list_widget", ListRuntime = "42,265318,4,7", ParentBinding = "list", Runtime = "42,265318,4,-3", ControlType = "TreeItem", Enabled = true, InvokeSupported = true, Bounds = Area(0, y, 200, 40), ListBounds = Area(0, 0, 200, 400) };
        Assert.True(TransferPolicy.SameBuyerSelection(buyer(40), buyer(40), 1, 1));
        Assert.False(TransferPolicy.SameBuyerSelection(buyer(40), buyer(80), 1, 1));
        Assert.False(TransferPolicy.SameBuyerSelection(buyer(40), buyer(40), 1, 2));
        // A row at y 380 with height 40 ends at 420, which is past the 400-high list, so it is
        // never a safe selection.
        Assert.False(TransferPolicy.SameBuyerSelection(buyer(380), buyer(380), 1, 1));
        Assert.Equal(1, TransferPolicy.SelectHistoricalUiAnchor(new[] { "m-3", "m-1", "m-2" }, new[] { "doc", "doc", "doc" }));
        Assert.Equal("transfer_ui_anchor_not_unique", Code(() => TransferPolicy.SelectHistoricalUiAnchor(new[] { "m-1", "m-1" }, new[] { "doc", "doc" })));
        Assert.Equal("transfer_ui_message_document_not_unique", Code(() => TransferPolicy.SelectHistoricalUiAnchor(new[] { "m-1", "m-2" }, new[] { "doc", "other" })));
    }

    [Fact]
    public void ClicksOnlyInsideVerifiedGeometry() {
        var popup = Area(100, 100, 400, 300);
        // The point is the centre of the first tab: 110 + 80/2 = 150 and 110 + 30/2 = 125.
        Assert.Equal(new[] { 150, 125 }, TransferPolicy.ModeTabPoint(popup, Area(110, 110, 80, 30), Area(200, 110, 80, 30), 150));
        // These tabs overlap (110 to 190 and 150 to 230), so no click point can be trusted.
        Assert.Equal("transfer_mode_geometry_unknown", Code(() => TransferPolicy.ModeTabPoint(popup, Area(110, 110, 80, 30), Area(150, 110, 80, 30), 150)));
        // The point is packed as y in the high 16 bits and x in the low 16 bits. x must be below
        // the client width of 100.
        Assert.Equal((7 << 16) | 5, TransferPolicy.ModeClientPoint(5, 7, 100, 100));
        Assert.Equal("transfer_mode_client_point_unknown", Code(() => TransferPolicy.ModeClientPoint(100, 7, 100, 100)));
        var rows = new[] { Area(100, 150, 400, 40), Area(100, 190, 400, 40) };
        // This is the centre of rows[1]: 100 + 400/2 = 300 and 190 + 40/2 = 210.
        Assert.Equal(new[] { 300, 210 }, TransferPolicy.GroupClickPoint(popup, rows[1], rows, 150));
        // The extra area (250 to 350, 200 to 220) also contains that centre, so the hit is
        // ambiguous.
        Assert.Equal("transfer_group_hit_not_unique", Code(() => TransferPolicy.GroupClickPoint(popup, rows[1], new[] { rows[0], rows[1], Area(250, 200, 100, 20) }, 150)));
        Assert.Equal("transfer_group_geometry_unknown", Code(() => TransferPolicy.GroupClickPoint(popup, rows[0], rows, 160)));
        Func<string, TransferPolicy.GroupRow> group = runtime => new TransferPolicy.GroupRow { Mode = "group", Name = "售后组", Label = "售后组(2人接待中)", Runtime = runtime, PopupRuntime = "42,265400", PopupWindow = "265400", PopupOwner = "265318", MainWindow = "265318",
            StartTicks = "639325127607891830", PopupClass = "TransferView", NativeClass = "Qt5152QWindowToolSaveBits", ControlType = "TreeItem", Pid = 4120, Enabled = true, Bounds = Area(0, 0, 200, 40) };
        Assert.True(TransferPolicy.SameGroupIdentity(group("42,265400,4,-1"), group("42,265400,4,-1")));
        Assert.False(TransferPolicy.SameGroupIdentity(group("42,265400,4,-1"), group("42,265401,4,-1")));
        // A rebind is allowed only when the runtime id actually changed and the caller passes
        // true.
        Assert.True(TransferPolicy.MayRebindGroupRow(group("42,265400,4,-1"), group("42,265400,4,-2"), true));
        Assert.False(TransferPolicy.MayRebindGroupRow(group("42,265400,4,-1"), group("42,265400,4,-2"), false));
        Assert.False(TransferPolicy.MayRebindGroupRow(group("42,265400,4,-1"), group("42,265400,4,-1"), true));
    }

    [Fact]
    public void SubmitsOnceAndAcceptsOnlyTheFreshPlatformToast() {
        var lease = new TransferPolicy.Lease("binding", 9, 1000);
        lease.Consume(lease.Token, "binding", 9, 5000);
        lease.MarkSubmitted();
        Assert.Equal("transfer_token_used", Code(() => lease.Consume(lease.Token, "binding", 9, 5000)));
        Assert.Equal("transfer_submission_invalid", Code(() => lease.MarkSubmitted()));
        // Each call uses a new lease, and a null token stands for that lease's own token.
        Func<string, string, uint, long, string> consume = (token, binding, input, now) => { var fresh = new TransferPolicy.Lease("binding", 9, 1000); return Code(() => fresh.Consume(token ?? fresh.Token, binding, input, now)); };
        Assert.Equal("transfer_token_invalid", consume(new string('0', 64), "binding", 9, 1000));
        // The lease was issued at 1000, so 21001 is 20001 ms later and is already expired.
        Assert.Equal("transfer_token_expired", consume(null, "binding", 9, 21001));
        Assert.Equal("transfer_context_changed", consume(null, "other", 9, 1000));
        // An input value of 10 instead of the leased 9 counts as interference.
        Assert.Equal("transfer_user_interference", consume(null, "binding", 10, 1000));
        var toast = new TransferPolicy.UiReceipt { Toast = "转交成功", Binding = "binding", Kind = "agent", SubmittedAt = 1000, ObservedAt = 2000, AbsentBeforeCommit = true, SameProcessAndAccount = true, BuyerDisabledAfter = true, InputUnchanged = true, ModeVerified = true };
        Assert.True(TransferPolicy.MatchesPlatformActionReceipt(toast, "binding", 3000));
        // A toast is checked at 22001, which is 21001 ms after SubmittedAt 1000, and is rejected
        // as too late.
        Assert.False(TransferPolicy.MatchesPlatformActionReceipt(toast, "binding", 22001));
        Assert.False(TransferPolicy.MatchesPlatformActionReceipt(toast, "other", 3000));
        // The toast is now observed 5001 ms after submission. That is too long after the commit,
        // even though the check at 7000 is well inside the overall window.
        toast.ObservedAt = 6001;
        Assert.False(TransferPolicy.MatchesPlatformActionReceipt(toast, "binding", 7000));
    }
}
