// Stand-in for Windows UI Automation (UIAutomationClient, UIAutomationTypes) on machines without it, holding only
// the members QianniuProductProbe and QianniuOrderReader call. An element tree is a window that a running stand-in
// Qianniu client (stubs/AliWorkbench) publishes, built from that client's data file: the workbench 千牛工作台 with its
// account labels, the 商品 button and the product page, and the reception 千牛接待台 with the chat's buyer and the
// order panel. Opening and turning the product page, and the wheel that stubs/user32 turned over the reception,
// are this process's own state; an element keeps its runtime id while its page stands.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Web.Script.Serialization;

namespace System.Windows.Automation {
    /// <summary>
    /// Only Element and Descendants exist in this stub; UI Automation's TreeScope also has
    /// Children, Subtree, Parent and Ancestors.
    /// </summary>
    public enum TreeScope { Element = 1, Descendants = 4 }

    public sealed class ElementNotAvailableException : SystemException {
        public ElementNotAvailableException() : base("element_not_available") { }
    }

    public sealed class AutomationProperty { internal AutomationProperty() { } }
    public sealed class AutomationPattern { internal AutomationPattern() { } }

    public sealed class ControlType {
        public static readonly ControlType Button = new ControlType("Button"), Custom = new ControlType("Custom"), Document = new ControlType("Document"), Edit = new ControlType("Edit"), Group = new ControlType("Group"),
            Hyperlink = new ControlType("Hyperlink"), Pane = new ControlType("Pane"), TabItem = new ControlType("TabItem"), Table = new ControlType("Table"), Text = new ControlType("Text");
        private ControlType(string name) { ProgrammaticName = "ControlType." + name; }
        public string ProgrammaticName { get; private set; }
    }

    public class Condition {
        internal Condition() { }
        internal virtual bool Matches(AutomationElement element) { return true; }
    }

    public sealed class PropertyCondition : Condition {
        private readonly AutomationProperty property;
        private readonly object value;
        public PropertyCondition(AutomationProperty property, object value) { this.property = property; this.value = value; }
        internal override bool Matches(AutomationElement element) { return Equals(element.Read(property, false), value); }
    }

    public sealed class OrCondition : Condition {
        private readonly Condition[] conditions;
        public OrCondition(params Condition[] conditions) { this.conditions = conditions; }
        internal override bool Matches(AutomationElement element) { return conditions.Any(condition => condition.Matches(element)); }
    }

    public static class Automation {
        // Every element of the stand-in is a control element, so the control view holds them all.
        public static readonly Condition ControlViewCondition = new Condition();
        public static bool Compare(AutomationElement left, AutomationElement right) { return left.GetRuntimeId().SequenceEqual(right.GetRuntimeId()); }
    }

    // Elements found while a request is active keep the requested properties as they were then, in Cached.
    public sealed class CacheRequest {
        [ThreadStatic] private static Stack<CacheRequest> active;
        internal readonly List<AutomationProperty> Properties = new List<AutomationProperty>();
        /// <summary>
        /// TreeScope and TreeFilter are stored but never read in this stub. In UI Automation they
        /// choose which related elements the request also caches.
        /// </summary>
        public TreeScope TreeScope { get; set; }
        public Condition TreeFilter { get; set; }
        public void Add(AutomationProperty property) { Properties.Add(property); }
        public IDisposable Activate() { (active = active ?? new Stack<CacheRequest>()).Push(this); return new Activation(); }
        internal static CacheRequest Current { get { return active == null || active.Count == 0 ? null : active.Peek(); } }
        private sealed class Activation : IDisposable { public void Dispose() { active.Pop(); } }
    }

    public sealed class AutomationElementCollection : IEnumerable {
        private readonly List<AutomationElement> elements;
        internal AutomationElementCollection(List<AutomationElement> elements) { this.elements = elements; }
        public IEnumerator GetEnumerator() { return elements.GetEnumerator(); }
    }

    public sealed class TreeWalker {
        public static readonly TreeWalker ControlViewWalker = new TreeWalker();
        private TreeWalker() { }
        public AutomationElement GetFirstChild(AutomationElement element) { Node node = element.Node; return node.Children.Count == 0 ? null : element.At(node.Children[0]); }
        public AutomationElement GetParent(AutomationElement element) { Node node = element.Node; return node.Parent == null ? null : element.At(node.Parent); }
        public AutomationElement GetNextSibling(AutomationElement element) {
            Node node = element.Node;
            return node.Parent == null || node.Index + 1 >= node.Parent.Children.Count ? null : element.At(node.Parent.Children[node.Index + 1]);
        }
    }

    public sealed class InvokePattern {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        private readonly AutomationElement element;
        internal InvokePattern(AutomationElement element) { this.element = element; }
        public void Invoke() { element.Node.Invoke(); }
    }

    // No element of the stand-in supports selection: its tabs and buttons are invoked.
    public sealed class SelectionItemPattern {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        private SelectionItemPattern() { }
        /// <summary>
        /// Select does nothing in this stub, unlike UI Automation, where it selects the item.
        /// </summary>
        public void Select() { }
    }

    public sealed class ValuePattern {
        public static readonly AutomationPattern Pattern = new AutomationPattern();
        private readonly AutomationElement element;
        internal ValuePattern(AutomationElement element) { this.element = element; }
        public ValuePatternInformation Current { get { return new ValuePatternInformation(element.Node.Value); } }
        public struct ValuePatternInformation {
            internal ValuePatternInformation(string value) { Value = value; }
            public string Value { get; }
        }
    }

    public sealed class AutomationElement {
        public static readonly AutomationProperty NameProperty = new AutomationProperty(), ControlTypeProperty = new AutomationProperty(), IsOffscreenProperty = new AutomationProperty(), AutomationIdProperty = new AutomationProperty();
        private readonly Window window;
        private readonly string key;
        private readonly Dictionary<AutomationProperty, object> cache;

        private AutomationElement(Window window, string key, Dictionary<AutomationProperty, object> cache) { this.window = window; this.key = key; this.cache = cache; }

        public static AutomationElement FromHandle(IntPtr handle) { return new AutomationElement(Window.Of(handle), "", null); }
        internal Node Node { get { return window.Find(key); } }
        internal AutomationElement At(Node node) { return new AutomationElement(window, node.Key, null); }
        public AutomationElementInformation Current { get { return new AutomationElementInformation(this, false); } }
        public AutomationElementInformation Cached { get { return new AutomationElementInformation(this, true); } }
        public int[] GetRuntimeId() { return new[] { 42, (int)window.Handle.ToInt64(), window.RuntimeId(Node) }; }

        internal object Read(AutomationProperty property, bool cached) {
            object value;
            if (cached) return cache != null && property != null && cache.TryGetValue(property, out value) ? value : throw new InvalidOperationException("property_not_cached");
            Node node = Node;
            return property == NameProperty ? node.Name : property == ControlTypeProperty ? node.Type : property == AutomationIdProperty ? node.AutomationId : property == IsOffscreenProperty ? (object)window.Minimised : throw new ArgumentException("property_unsupported");
        }

        private Node Live(bool cached) { return cached ? throw new InvalidOperationException("property_not_cached") : Node; }

        public bool TryGetCurrentPattern(AutomationPattern pattern, out object patternObject) {
            Node node = Node;
            patternObject = pattern == InvokePattern.Pattern && node.Invoke != null ? new InvokePattern(this) : pattern == ValuePattern.Pattern && node.Value != null ? (object)new ValuePattern(this) : null;
            return patternObject != null;
        }

        public bool TryGetClickablePoint(out Point point) {
            Rect bounds = Node.Bounds;
            point = new Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
            return !bounds.IsEmpty && !window.Minimised;
        }

        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) { return new AutomationElementCollection(Find(scope, condition)); }
        public AutomationElement FindFirst(TreeScope scope, Condition condition) { return Find(scope, condition).FirstOrDefault(); }

        private List<AutomationElement> Find(TreeScope scope, Condition condition) {
            CacheRequest request = CacheRequest.Current;
            var nodes = new List<Node>();
            if ((scope & TreeScope.Element) != 0) nodes.Add(Node);
            if ((scope & TreeScope.Descendants) != 0) Descend(Node, nodes);
            return nodes.Select(At).Where(condition.Matches).Select(element => request == null ? element
                : new AutomationElement(window, element.key, request.Properties.Distinct().ToDictionary(property => property, property => element.Read(property, false)))).ToList();
        }

        private static void Descend(Node node, List<Node> into) { foreach (Node child in node.Children) { into.Add(child); Descend(child, into); } }

        public struct AutomationElementInformation {
            private readonly AutomationElement element;
            private readonly bool cached;
            internal AutomationElementInformation(AutomationElement element, bool cached) { this.element = element; this.cached = cached; }
            public string Name { get { return (string)element.Read(NameProperty, cached); } }
            public ControlType ControlType { get { return (ControlType)element.Read(ControlTypeProperty, cached); } }
            public bool IsOffscreen { get { return (bool)element.Read(IsOffscreenProperty, cached); } }
            public string AutomationId { get { return (string)element.Read(AutomationIdProperty, cached); } }
            /// <summary>
            /// IsPassword is always false in this stub, unlike UI Automation, which reports the
            /// element's own property.
            /// </summary>
            public bool IsPassword { get { element.Live(cached); return false; } }
            /// <summary>
            /// IsEnabled and BoundingRectangle always read the live node and throw on Cached,
            /// because this stub has no properties for them that a request could add. UI Automation
            /// returns them from the cache when they were requested.
            /// </summary>
            public bool IsEnabled { get { return element.Live(cached).Enabled; } }
            public Rect BoundingRectangle { get { return element.Live(cached).Bounds; } }
        }
    }

    internal sealed class Node {
        internal string Key = "", Name = "", AutomationId = "", Value;
        internal ControlType Type;
        internal bool Enabled = true;
        internal Rect Bounds;
        internal Node Parent;
        internal int Index;
        internal Action Invoke;
        internal readonly List<Node> Children = new List<Node>();

        internal Node Add(string key, ControlType type, string name) {
            var child = new Node { Key = Key + "/" + key, Type = type, Name = name, Bounds = Bounds, Parent = this, Index = Children.Count };
            Children.Add(child);
            return child;
        }
    }

    internal sealed class Window {
        private static readonly Dictionary<IntPtr, Window> Known = new Dictionary<IntPtr, Window>();
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr handle, out uint processId);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr handle);
        [DllImport("user32.dll")] private static extern int QianniuStandInWheel(IntPtr handle);
        internal readonly IntPtr Handle;
        private readonly string title;
        private readonly Rect bounds;
        private readonly Dictionary<string, object> data;
        private readonly Dictionary<string, int> runtimeIds = new Dictionary<string, int>();
        private Dictionary<string, Node> nodes;
        private string built;
        private int productPage;

        private Window(IntPtr handle, string[] published) {
            Handle = handle;
            title = published[9];
            bounds = new Rect(int.Parse(published[4]), int.Parse(published[5]), int.Parse(published[6]), int.Parse(published[7]));
            data = (Dictionary<string, object>)new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(published[10]))[IsReception ? "reception" : "workbench"];
            productPage = IsReception ? 0 : (int)data["productPage"];
        }

        internal static Window Of(IntPtr handle) {
            uint processId;
            string directory = Environment.GetEnvironmentVariable("QIANNIU_STANDIN_DIR");
            directory = string.IsNullOrEmpty(directory) ? "/tmp/qianniu-standin" : directory;
            string[] published = GetWindowThreadProcessId(handle, out processId) == 0 || !Directory.Exists(directory) ? null : Directory.GetFiles(directory, "*.windows").SelectMany(File.ReadAllLines)
                .Select(line => line.Split('\t')).FirstOrDefault(fields => fields.Length == 11 && fields[0] == handle.ToInt64().ToString(CultureInfo.InvariantCulture));
            if (published == null) throw new ElementNotAvailableException();
            Window window;
            if (!Known.TryGetValue(handle, out window)) Known[handle] = window = new Window(handle, published);
            return window;
        }

        private bool IsReception { get { return title == "千牛接待台"; } }
        internal bool Minimised { get { return IsIconic(Handle); } }
        private List<Dictionary<string, object>> Rows(string name) { return ((IList)data[name]).Cast<Dictionary<string, object>>().ToList(); }
        private static string Text(Dictionary<string, object> row, string name) { return Convert.ToString(row[name], CultureInfo.InvariantCulture); }

        private Rect Panel { get { return new Rect(bounds.X + bounds.Width / 2, bounds.Y + 60, bounds.Width / 2 - 20, bounds.Height - 80); } }

        // A wheel notch (120) scrolls three 20-pixel lines; the orders on screen share the panel's height, and the list stops at its last screenful.
        private int Scrolled {
            get {
                int onScreen = (int)data["ordersOnScreen"], pixels = -QianniuStandInWheel(Handle) / 120 * 60;
                return Math.Max(0, Math.Min(Rows("orders").Count - onScreen, (int)(pixels / (Panel.Height / onScreen))));
            }
        }

        internal int RuntimeId(Node node) {
            int id;
            if (!runtimeIds.TryGetValue(node.Key, out id)) runtimeIds[node.Key] = id = runtimeIds.Count + 1;
            return id;
        }

        internal Node Find(string key) {
            string state = IsReception ? "scrolled " + Scrolled : "page " + productPage;
            if (state != built) {
                nodes = new Dictionary<string, Node>();
                var pending = new Stack<Node>(new[] { IsReception ? Reception() : Workbench() });
                while (pending.Count > 0) { Node node = pending.Pop(); nodes[node.Key] = node; foreach (Node child in node.Children) pending.Push(child); }
                built = state;
            }
            Node found;
            if (!nodes.TryGetValue(key, out found)) throw new ElementNotAvailableException();
            return found;
        }

        private Node Workbench() {
            var root = new Node { Type = ControlType.Pane, Name = title, Bounds = bounds };
            Node account = root.Add("account", ControlType.Custom, "");
            account.Add("nick", ControlType.Text, Text(data, "loginNick")).AutomationId = "MainWindow.topWidget.label_usernick";
            account.Add("shop", ControlType.Text, Text(data, "shopName")).AutomationId = "MainWindow.topWidget.label_shopname";
            root.Add("products", ControlType.Button, "商品").Invoke = () => productPage = Math.Max(1, productPage);
            if (productPage == 0) return root;
            List<Dictionary<string, object>> products = Rows("products");
            int size = (int)data["pageSize"], pages = Math.Max(1, (products.Count + size - 1) / size);
            Node pane = root.Add("pane", ControlType.Pane, "商品管理");
            pane.Bounds = new Rect(bounds.X + 200, bounds.Y + 60, bounds.Width - 220, bounds.Height - 80);
            Node document = pane.Add("page" + productPage, ControlType.Document, "我的商品");
            document.Value = "https://qn.taobao.com/home.htm/SellManage/on_sale?current=" + productPage;
            document.Add("tab", ControlType.TabItem, "出售中(" + products.Count + ")");
            Node table = document.Add("table", ControlType.Table, "");
            Node header = table.Add("header", ControlType.Custom, "");
            foreach (string name in new[] { "商品ID", "商品名称", "库存", "价格", "累计销量" }) header.Add(name, ControlType.Text, name);
            Node body = table.Add("body", ControlType.Custom, "");
            foreach (Dictionary<string, object> product in products.Skip((productPage - 1) * size).Take(size)) {
                Node row = body.Add(Text(product, "id"), ControlType.Custom, "");
                row.Add("id", ControlType.Custom, Text(product, "id"));
                row.Add("title", ControlType.Custom, Text(product, "title")).Add("link", ControlType.Hyperlink, Text(product, "title")).Value = "https://item.taobao.com/item.htm?id=" + Text(product, "id");
                foreach (string name in new[] { "stock", "price", "sales" }) row.Add(name, ControlType.Custom, Text(product, name));
            }
            Node previous = document.Add("previous", ControlType.Button, "上一页"), next = document.Add("next", ControlType.Button, "下一页");
            previous.Enabled = productPage > 1;
            previous.Invoke = () => productPage = Math.Max(1, productPage - 1);
            next.Enabled = productPage < pages;
            next.Invoke = () => productPage = Math.Min(pages, productPage + 1);
            return root;
        }

        private Node Reception() {
            var root = new Node { Type = ControlType.Pane, Name = title, Bounds = bounds };
            string buyer = Text(data, "buyer");
            List<Dictionary<string, object>> orders = Rows("orders");
            root.Add("tab", ControlType.Custom, Text(data, "tab")).AutomationId = "MainWindow.MutilAccountTabView.widget1.tabbar";
            root.Add("title", ControlType.Text, buyer).AutomationId = "MainWindow.ChatContentView.titleWidget.titlename";
            Node document = root.Add("side", ControlType.Pane, "").Add("document", ControlType.Document, "智能客服");
            document.Bounds = Panel;
            document.Value = "https://market.m.taobao.com/app/crs-qn/Intelligent-customer-service/index.html?buyerNick=" + Uri.EscapeDataString(buyer);
            document.Add("buyer", ControlType.Text, "买家昵称 " + buyer);
            document.Add("count", ControlType.Text, "全部(" + orders.Count + ")");
            foreach (Dictionary<string, object> order in orders.Skip(Scrolled).Take((int)data["ordersOnScreen"])) {
                string number = Text(order, "sn");
                document.Add(number, ControlType.Group, "订单：" + Text(order, "status") + " " + number);
                document.Add(number + "/created", ControlType.Text, Text(order, "createdAt"));
                document.Add(number + "/placed", ControlType.Text, "下单");
                document.Add(number + "/total", ControlType.Text, "订单总价：" + Text(order, "total"));
                int line = 0;
                foreach (Dictionary<string, object> goods in ((IList)order["goods"]).Cast<Dictionary<string, object>>()) document.Add(number + "/goods" + line++, ControlType.Text, "商品：" + Text(goods, "name") + "; 数量：" + Text(goods, "quantity"));
            }
            return root;
        }
    }
}
