/*
 * Decides whether a fetched list of message rows matches an expected state for a transfer request.
 * BaselineCurrent checks that a group conversation holds exactly the baseline message ids, each
 * with zero status, and that any other row is older than all of them. Current checks that exactly
 * one row matches the transfer receipt with the given id and that no row is newer than it. Both
 * return false on a null or empty message array.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

internal static class ReceptionCompletionPolicy {
  internal static bool BaselineCurrent(TransferPolicy.Request request, TransferPolicy.VerificationContext context, Dictionary<string, object>[] messages) {
    // Only group recipients with a valid group id and an empty receipt app cid qualify.
    if (request.RecipientKind != "group" || !TransferPolicy.Id(request.RecipientGroupId) || context.ReceiptAppCid != "" || messages == null || messages.Length == 0) return false;
    if (context.Baseline == null || context.Baseline.Count == 0) return false;
    var earliest = long.MaxValue; var seen = new HashSet<string>();
    foreach (var row in messages) {
      var mcode = TransferPolicy.Get(row, "mcode") as Dictionary<string, object>;
      var cid = TransferPolicy.Get(row, "cid") as Dictionary<string, object>;
      var login = TransferPolicy.Get(row, "loginid") as Dictionary<string, object>;
      var id = TransferPolicy.Text(mcode, "messageId");
      if (TransferPolicy.Text(cid, "ccode") != request.Conversation || TransferPolicy.NumberId(TransferPolicy.Get(login, "targetId")) != request.LoginId) return false;
      var sent = 0L;
      // A send time may exceed SubmittedAt by at most 2000: with SubmittedAt 10000, a row sent at
      // 12000 passes and one at 12001 fails.
      if (!long.TryParse(Convert.ToString(TransferPolicy.Get(row, "sendTime"), CultureInfo.InvariantCulture), out sent) || sent <= 0 || sent > context.SubmittedAt + 2000) return false;
      if (context.Baseline.Contains(id)) {
        // A baseline id seen twice, or with a non-zero status, fails the check.
        if (!seen.Add(id) || !TransferPolicy.Zero(TransferPolicy.Get(row, "status"))) return false;
        earliest = Math.Min(earliest, sent);
      }
    }
    // Every baseline id must appear among the rows.
    if (!context.Baseline.All(seen.Contains)) return false;
    // Rows not in the baseline must be strictly older than the earliest baseline row: with
    // earliest 500, such a row sent at 500 fails.
    return messages.All(row => context.Baseline.Contains(TransferPolicy.Text(TransferPolicy.Get(row, "mcode") as Dictionary<string, object>, "messageId")) || Convert.ToInt64(TransferPolicy.Get(row, "sendTime"), CultureInfo.InvariantCulture) < earliest);
  }

  internal static bool Current(TransferPolicy.Request request, TransferPolicy.VerificationContext context, string receiptId, Dictionary<string, object>[] messages) {
    if (messages == null || messages.Length == 0) return false;
    var matches = messages.Where(row => TransferPolicy.MatchesTransferReceipt(row, request, context.Baseline, context.SubmittedAt, true, context.ReceiptAppCid)).ToArray();
    // Zero matches and several matches both fail.
    if (matches.Length != 1) return false;
    var receipt = TransferPolicy.ReadTransferReceipt(matches[0], request, context.Baseline, context.SubmittedAt, context.ReceiptAppCid);
    if (receipt == null || receipt.MessageId != receiptId) return false;
    foreach (var row in messages) {
      long sent;
      // The receipt must be the newest row: another row sent at the same SentAt fails the check.
      if (!long.TryParse(Convert.ToString(TransferPolicy.Get(row, "sendTime"), CultureInfo.InvariantCulture), out sent) || sent <= 0 || sent > receipt.SentAt || (sent == receipt.SentAt && !ReferenceEquals(row, matches[0]))) return false;
    }
    return true;
  }
}
