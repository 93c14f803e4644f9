using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Automation;

static class QianniuOrderReader {
    sealed class Node { public AutomationElement Element; public int Depth; }
    static readonly Regex Order = new Regex(@"^订单：(.{1,40})\s+(\d{18,32})$", RegexOptions.Compiled);
    static IntPtr ReceptionWindow;
    delegate bool EnumWindowProc(IntPtr handle, IntPtr parameter);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumWindowProc callback, IntPtr parameter);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr handle, StringBuilder text, int maximum);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(IntPtr handle);
    [DllImport("user32.dll")] static extern bool ShowWindowAsync(IntPtr handle, int command);
    [DllImport("user32.dll")] static extern IntPtr WindowFromPoint(POINT point);
    [DllImport("user32.dll")] static extern IntPtr GetAncestor(IntPtr handle, uint flags);
    [DllImport("user32.dll")] static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT point);
    [DllImport("user32.dll")] static extern uint SendInput(uint count, INPUT[] inputs, int size);
    [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    [StructLayout(LayoutKind.Sequential)]
    struct POINT { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    struct INPUT { public uint type; public UNION data; }
    [StructLayout(LayoutKind.Explicit)]
    struct UNION { [FieldOffset(0)] public MOUSEINPUT mouse; }
    [StructLayout(LayoutKind.Sequential)]
    struct MOUSEINPUT { public int dx, dy; public uint mouseData, flags, time; public UIntPtr extra; }

    static string Name(AutomationElement element) {
        try { return element.Cached.Name ?? ""; }
        catch (InvalidOperationException) { try { return element.Current.Name ?? ""; } catch (ElementNotAvailableException) { return ""; } catch (COMException) { return ""; } }
    }
    static ControlType Type(AutomationElement element) {
        try { return element.Cached.ControlType; } catch (InvalidOperationException) { return element.Current.ControlType; }
    }
    static List<AutomationElement> DocumentNodes(AutomationElement root) {
        var request = new CacheRequest { TreeScope = TreeScope.Element, TreeFilter = Automation.ControlViewCondition };
        request.Add(AutomationElement.NameProperty);
        request.Add(AutomationElement.ControlTypeProperty);
        request.Add(AutomationElement.IsOffscreenProperty);
        request.Add(AutomationElement.AutomationIdProperty);
        using (request.Activate()) {
            var elements = root.FindAll(TreeScope.Descendants, Automation.ControlViewCondition);
            return elements.Cast<AutomationElement>().ToList();
        }
    }
    static List<AutomationElement> DistinctElements(IEnumerable<AutomationElement> elements) {
        var seen = new HashSet<string>();
        var output = new List<AutomationElement>();
        foreach (var element in elements) {
            string key;
            try { key = string.Join(".", element.GetRuntimeId()); }
            catch (ElementNotAvailableException) { continue; } catch (COMException) { continue; }
            if (seen.Add(key)) output.Add(element);
        }
        return output;
    }
    static List<AutomationElement> Children(AutomationElement element) {
        var output = new List<AutomationElement>();
        var walker = TreeWalker.ControlViewWalker;
        var child = walker.GetFirstChild(element);
        while (child != null && output.Count < 800) { output.Add(child); child = walker.GetNextSibling(child); }
        return output;
    }
    static IEnumerable<AutomationElement> Walk(AutomationElement root, int limit = 6000, bool descendDocuments = false, string stage = "root") {
        var stack = new Stack<Node>();
        stack.Push(new Node { Element = root, Depth = 0 });
        var watch = Stopwatch.StartNew();
        var visited = 0;
        while (stack.Count > 0) {
            if (++visited > limit || watch.ElapsedMilliseconds > 12000) throw new InvalidOperationException("tree_incomplete_" + stage + "_" + visited);
            var node = stack.Pop();
            AutomationElement.AutomationElementInformation information;
            try { information = node.Element.Current; } catch (ElementNotAvailableException) { continue; } catch (COMException) { continue; }
            if (information.IsPassword || information.ControlType == ControlType.Edit) continue;
            yield return node.Element;
            if (information.ControlType == ControlType.Document && !descendDocuments) continue;
            if (node.Depth >= 36) throw new InvalidOperationException("tree_too_deep");
            var children = Children(node.Element);
            for (var i = children.Count - 1; i >= 0; i--) stack.Push(new Node { Element = children[i], Depth = node.Depth + 1 });
        }
    }
    static AutomationElement Reception() {
        var handles = new HashSet<IntPtr>();
        EnumWindows(delegate (IntPtr handle, IntPtr unused) {
            var title = new StringBuilder(128);
            GetWindowText(handle, title, title.Capacity);
            if (title.ToString() == "千牛接待台") handles.Add(handle);
            return true;
        }, IntPtr.Zero);
        var matches = new List<AutomationElement>();
        foreach (var handle in handles) {
            try {
                var candidate = AutomationElement.FromHandle(handle);
                if (candidate != null && Name(candidate) == "千牛接待台") { matches.Add(candidate); ReceptionWindow = handle; }
            } catch (ElementNotAvailableException) { } catch (COMException) { }
        }
        if (matches.Count != 1) throw new InvalidOperationException("reception_ambiguous_" + matches.Count);
        return matches[0];
    }
    static string DocumentPath(AutomationElement element) {
        object pattern;
        if (!element.TryGetCurrentPattern(ValuePattern.Pattern, out pattern)) return "";
        Uri uri;
        if (!Uri.TryCreate(((ValuePattern)pattern).Current.Value, UriKind.Absolute, out uri)) return "";
        return uri.Scheme + "://" + uri.Host + uri.AbsolutePath;
    }
    static void ForegroundReception() {
        ShowWindowAsync(ReceptionWindow, 9);
        SetForegroundWindow(ReceptionWindow);
        for (var i = 0; i < 10 && GetForegroundWindow() != ReceptionWindow; i++) System.Threading.Thread.Sleep(50);
        if (GetForegroundWindow() != ReceptionWindow) throw new InvalidOperationException("reception_foreground_unavailable");
    }
    static void ScrollOrderPanel(AutomationElement document) {
        if (GetForegroundWindow() != ReceptionWindow) throw new InvalidOperationException("reception_focus_changed");
        var bounds = document.Current.BoundingRectangle;
        if (bounds.IsEmpty || bounds.Width < 300 || bounds.Height < 300) throw new InvalidOperationException("order_panel_geometry_unverified");
        var point = new POINT { X = (int)(bounds.Right - 100), Y = (int)(bounds.Bottom - 120) };
        if (GetAncestor(WindowFromPoint(point), 2) != ReceptionWindow) throw new InvalidOperationException("order_panel_obscured");
        if (!SetCursorPos(point.X, point.Y)) throw new InvalidOperationException("pointer_unavailable");
        var inputs = new[] { new INPUT { data = new UNION { mouse = new MOUSEINPUT { flags = 0x0800, mouseData = unchecked((uint)-480) } } } };
        if (SendInput(1, inputs, Marshal.SizeOf(typeof(INPUT))) != 1) throw new InvalidOperationException("order_panel_scroll_failed");
        System.Threading.Thread.Sleep(300);
    }
    sealed class OrderRow { public string orderSn, status, createdAt, total; public string[] goodsNames; }
    static List<OrderRow> VisibleOrders(List<AutomationElement> panel) {
        var starts = Enumerable.Range(0, panel.Count).Where(index => { var element = panel[index]; try { return (Type(element) == ControlType.Group || Type(element) == ControlType.Custom) && Order.IsMatch(Name(element)); } catch { return false; } }).ToList();
        var output = new List<OrderRow>();
        for (var n = 0; n < starts.Count; n++) {
            var start = starts[n]; var end = n + 1 < starts.Count ? starts[n + 1] : panel.Count; var header = Order.Match(Name(panel[start]));
            var texts = panel.Skip(start).Take(end - start).Select(Name).ToList();
            var createdIndex = texts.FindIndex(name => name == "下单"); var createdAt = createdIndex > 0 ? texts[createdIndex - 1] : "";
            var total = texts.FirstOrDefault(name => name.StartsWith("订单总价：", StringComparison.Ordinal)) ?? "";
            var goods = texts.Where(name => name.StartsWith("商品：", StringComparison.Ordinal)).Select(name => Regex.Match(name, @"^商品：(.{1,200}?);\s")).Where(match => match.Success).Select(match => match.Groups[1].Value.Trim()).Distinct().Take(5).ToArray();
            if (createdAt.Length == 19 && total.Length > 0 && goods.Length > 0) output.Add(new OrderRow { orderSn = header.Groups[2].Value, status = header.Groups[1].Value.Trim(), createdAt = createdAt, total = total, goodsNames = goods });
        }
        return output;
    }
    static object Snapshot() {
        var reception = Reception();
        var walked = Walk(reception).ToList();
        var documents = DistinctElements(walked.Where(delegate (AutomationElement element) {
            try { return element.Current.ControlType == ControlType.Document && element.Current.Name == "智能客服" && !element.Current.IsOffscreen; }
            catch { return false; } }));
        var titles = walked.Where(delegate (AutomationElement element) { try { return (element.Current.AutomationId ?? "").EndsWith("ChatContentView.titleWidget.titlename", StringComparison.Ordinal); } catch { return false; } }).Select(Name).Where(name => name.Length > 0).Distinct().ToList();
        if (titles.Count != 1) throw new InvalidOperationException("chat_title_count_" + titles.Count);
        var matched = new List<AutomationElement>();
        foreach (var document in documents) {
            if (DocumentPath(document) != "https://market.m.taobao.com/app/crs-qn/Intelligent-customer-service/index.html") continue;
            var buyer = document.FindFirst(TreeScope.Descendants, new PropertyCondition(AutomationElement.NameProperty, "买家昵称 " + titles[0]));
            if (buyer != null) matched.Add(document);
        }
        if (matched.Count == 0) throw new InvalidOperationException("order_panel_match_count_0");
        var panel = DocumentNodes(matched[0]);
        var buyers = panel.Select(Name).Where(name => name.StartsWith("买家昵称 ", StringComparison.Ordinal)).Select(name => name.Substring(5).Trim()).Distinct().ToList();
        var chatBuyers = walked.Where(delegate (AutomationElement element) { try { return (element.Current.AutomationId ?? "").EndsWith("MutilAccountTabView.widget1.tabbar", StringComparison.Ordinal); } catch { return false; } }).Select(Name).Where(name => name.Length > 0).Distinct().ToList();
        if (buyers.Count != 1 || titles.Count != 1 || chatBuyers.Count != 1 || buyers[0] != titles[0]) throw new InvalidOperationException("buyer_identity_unverified");
        var counts = panel.Select(Name).Select(name => Regex.Match(name, @"^全部\((\d+)\)$")).Where(match => match.Success).Select(match => int.Parse(match.Groups[1].Value)).Distinct().ToList();
        if (counts.Count != 1 || counts[0] < 1 || counts[0] > 10) throw new InvalidOperationException("order_count_unverified");
        var byNumber = new Dictionary<string, OrderRow>();
        var originalForeground = GetForegroundWindow(); POINT originalCursor; var hasCursor = GetCursorPos(out originalCursor); var changedFocus = false;
        try {
        for (var attempt = 0; attempt < 12; attempt++) {
            if (DocumentPath(matched[0]) != "https://market.m.taobao.com/app/crs-qn/Intelligent-customer-service/index.html") throw new InvalidOperationException("order_panel_changed");
            foreach (var order in VisibleOrders(panel)) byNumber[order.orderSn] = order;
            if (byNumber.Count == counts[0] || attempt == 11) break;
            var currentTitle = walked.Where(delegate (AutomationElement element) { try { return (element.Current.AutomationId ?? "").EndsWith("ChatContentView.titleWidget.titlename", StringComparison.Ordinal); } catch { return false; } }).Select(Name).FirstOrDefault();
            if (currentTitle != titles[0]) throw new InvalidOperationException("buyer_changed");
            if (!changedFocus) { ForegroundReception(); changedFocus = true; }
            ScrollOrderPanel(matched[0]); panel = DocumentNodes(matched[0]);
        }
        } finally { if (changedFocus) { if (hasCursor) SetCursorPos(originalCursor.X, originalCursor.Y); if (originalForeground != IntPtr.Zero && originalForeground != ReceptionWindow) SetForegroundWindow(originalForeground); } }
        if (byNumber.Count != counts[0]) throw new InvalidOperationException("order_list_incomplete_" + byNumber.Count + "_" + counts[0]);
        var finalTitle = walked.Where(delegate (AutomationElement element) { try { return (element.Current.AutomationId ?? "").EndsWith("ChatContentView.titleWidget.titlename", StringComparison.Ordinal); } catch { return false; } }).Select(Name).FirstOrDefault();
        if (finalTitle != titles[0]) throw new InvalidOperationException("buyer_changed");
        return new { ok = 1, status = "observed", capturedAt = DateTime.UtcNow.ToString("o"), buyerNick = buyers[0], chatBuyerNick = chatBuyers[0], expectedOrderCount = counts[0], orders = byNumber.Values.ToArray() };
    }
    static int Main() {
        try { SetProcessDPIAware(); Console.OutputEncoding = new UTF8Encoding(false); Console.WriteLine(new JavaScriptSerializer { MaxJsonLength = 1000000 }.Serialize(Snapshot())); return 0; }
        catch (Exception error) { Console.WriteLine(new JavaScriptSerializer().Serialize(new { status = "unavailable", reason = error is InvalidOperationException ? error.Message : "read_failed" })); return 1; }
    }
}
