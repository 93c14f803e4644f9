using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

// The transfer host's part for one request, on a file of chat messages: check the request, journal the attempt in its
// stateDirectory, look for Qianniu's native transfer receipt and confirm the attempt when exactly one receipt matches.
// The chat as it stood at submission is every message up to the anchor, submitted when the last of them was sent.
internal static class TransferExample {
    private static string MessageId(Dictionary<string, object> message) { return TransferPolicy.Text(TransferPolicy.Get(message, "mcode") as Dictionary<string, object>, "messageId"); }

    private static int Main(string[] args) {
        // Without a byte-order mark, so the one JSON line printed starts with '{' for whoever
        // parses stdout.
        Console.OutputEncoding = new UTF8Encoding(false);
        try {
            TransferPolicy.Require(args.Length == 2, "arguments_invalid");
            var request = TransferPolicy.Request.Parse(NativeIdentity.Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(args[0])));
            var messages = NativeIdentity.Json.Deserialize<Dictionary<string, object>[]>(File.ReadAllText(args[1]));
            // An anchor not in the file gives index -1 and so Take(0): the baseline is empty and
            // its submission time falls to 0 through DefaultIfEmpty. An anchor at index 2 keeps
            // the first three messages.
            var baseline = messages.Take(Array.FindIndex(messages, message => MessageId(message) == request.Anchor) + 1).ToArray();
            var context = TransferPolicy.VerificationContext.Create(request, baseline.Select(message => Convert.ToInt64(message["sendTime"])).DefaultIfEmpty().Max(), baseline.Select(MessageId));
            string directory = request.StateDirectory;
            var attempt = TransferAttemptJournal.Begin(directory, request, TransferAttemptJournal.Observe(directory, request).Hash, null, verification: context);
            var timer = Stopwatch.StartNew();
            // Every poll gets the same messages read at start, so a receipt must already be in the
            // file to be found.
            var receipts = TransferPolicy.PollReceipts(request, context, () => timer.ElapsedMilliseconds, budget => messages, () => TransferAttemptJournal.Guard(directory, request, attempt, () => { }), Thread.Sleep).Receipts;
            if (receipts.Length == 1) TransferAttemptJournal.Confirm(directory, request, attempt, "native_receipt");
            var receipt = receipts.Length == 1 ? new { messageId = receipts[0].MessageId, kind = receipts[0].Kind, agentId = receipts[0].AgentId, agentNick = receipts[0].AgentNick, groupId = receipts[0].GroupId, sentAt = receipts[0].SentAt } : null;
            Console.WriteLine(NativeIdentity.Json.Serialize(new { receipt, receipts = receipts.Length, journal = TransferAttemptJournal.Observe(directory, request).Status, journalHash = attempt.Hash }));
            // Exit 0 for exactly one receipt, 1 for none or several, 2 for a rejected request.
            return receipt == null ? 1 : 0;
        } catch (InvalidOperationException error) {
            Console.WriteLine(NativeIdentity.Json.Serialize(new { status = "rejected", code = error.Message }));
            return 2;
        }
    }
}
