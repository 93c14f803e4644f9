using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// QianniuProductProbe.exe and QianniuOrderReader.exe as they run, on the stand-in Qianniu client started with stubs/sample.json.
public sealed class DesktopTests : IDisposable {
    private const string Nick = "海风小铺:小米", Shop = "海风小铺";
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16000000 };
    private static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Each instance gets a fresh directory, handed to every process through QIANNIU_STANDIN_DIR,
    /// so each test sees only its own client's windows.
    /// </summary>
    private readonly string directory = Path.Combine(Path.GetTempPath(), "qianniu-standin-" + Guid.NewGuid().ToString("N"));
    private Process client;

    public void Dispose() {
        if (client != null) { client.Kill(); client.WaitForExit(); }
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    private ProcessStartInfo Start(string program, string arguments) {
        var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        info.EnvironmentVariables["QIANNIU_STANDIN_DIR"] = directory;
        return info;
    }

    // Starts the stand-in client on the sample data, changed for the case, and waits until it has published its windows.
    private void Client(Action<Dictionary<string, object>, Dictionary<string, object>> change = null) {
        var data = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Bin, "sample.json")));
        if (change != null) change((Dictionary<string, object>)data["workbench"], (Dictionary<string, object>)data["reception"]);
        Directory.CreateDirectory(directory);
        File.WriteAllText(Path.Combine(directory, "data.json"), Json.Serialize(data));
        client = Process.Start(Start(Path.Combine(Bin, "AliWorkbench"), Path.Combine(directory, "data.json")));
        // The client prints its one line only after moving the windows file into place, so probes
        // started after this read will find it.
        client.StandardOutput.ReadLine();
    }

    private static List<Dictionary<string, object>> Run(ProcessStartInfo info) {
        using (var process = Process.Start(info)) {
            // Each output line is one JSON object. Stdout is drained before WaitForExit so that a
            // full pipe can't stall the child.
            var lines = process.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            process.WaitForExit();
            return lines.Select(line => Json.Deserialize<Dictionary<string, object>>(line)).ToList();
        }
    }

    /// <summary>
    /// Arguments are joined with plain spaces, so none of them may contain a space.
    /// </summary>
    private List<Dictionary<string, object>> Probe(params string[] arguments) { return Run(Start("mono", Path.Combine(Bin, "QianniuProductProbe.exe") + " " + string.Join(" ", arguments))); }
    private Dictionary<string, object> Reader() { return Run(Start("mono", Path.Combine(Bin, "QianniuOrderReader.exe"))).Single(); }
    private static IEnumerable<Dictionary<string, object>> Rows(object list) { return ((IList)list).Cast<Dictionary<string, object>>(); }
    private static IEnumerable<string> Links(Dictionary<string, object> page) { return Rows(page["nodes"]).Where(node => (string)node["type"] == "ControlType.Hyperlink").Select(node => (string)node["name"]); }

    [Fact]
    public void DiscoverListsTheClientsWindows() {
        Client();
        var windows = Rows(Probe("discover").Single()["windows"]).ToList();
        // Names are sorted ordinally, so the order in which the windows come back doesn't matter.
        Assert.Equal(new[] { "千牛工作台", "千牛接待台" }, windows.Select(window => (string)window["name"]).OrderBy(name => name, StringComparer.Ordinal));
        Assert.All(windows, window => Assert.Equal(client.Id, window["processId"]));
    }

    [Fact]
    public void DocumentsFindsTheProductDocument() {
        Client();
        var document = Rows(Probe("documents").Single()["documents"]).Single();
        Assert.Equal(new[] { "https://qn.taobao.com/home.htm/SellManage/on_sale?current=1", "ControlType.Pane" }, new[] { document["value"], document["parentType"] });
    }

    [Fact]
    public void SnapshotReadsTheProductPage() {
        Client();
        var snapshot = Probe("snapshot").Single();
        Assert.Equal(new[] { "observed", Nick, Shop }, new[] { snapshot["status"], snapshot["loginNick"], snapshot["shopName"] });
        Assert.Equal(new[] { "纯棉短袖T恤 男款 白色", "纯棉短袖T恤 女款 黑色", "亚麻休闲裤 米色", "防晒冰丝外套 浅蓝" }, Links(snapshot));
    }

    [Fact]
    public void CatalogOpensTheProductPageAndReadsEveryPage() {
        Client((workbench, reception) => workbench["productPage"] = 0);
        var lines = Probe("catalog", Nick, Shop);
        Assert.Equal(new object[] { "catalog_complete", 3 }, new[] { lines.Last()["status"], lines.Last()["pages"] });
        // Ten products at four per page give pages of 4, 4 and 2.
        Assert.Equal(new[] { 4, 4, 2 }, lines.Take(3).Select(page => Links(page).Count()));
        Assert.Equal(10, lines.Take(3).SelectMany(Links).Distinct().Count());
    }

    [Fact]
    public void CatalogRunsOnAMinimisedWorkbenchFromPageOne() {
        // The workbench is iconic and left on page 3, yet catalog still starts from page 1.
        Client((workbench, reception) => { workbench["minimised"] = true; workbench["productPage"] = 3; });
        Assert.Equal("product_background_window_unavailable", Probe("catalog-current-page", Nick, Shop).Single()["code"]);
        var lines = Probe("catalog", Nick, Shop);
        Assert.Equal("https://qn.taobao.com/home.htm/SellManage/on_sale?current=1", lines[0]["pageUrl"]);
        Assert.Equal(3, lines.Last()["pages"]);
    }

    [Theory]
    [InlineData(10, "catalog_complete")]
    [InlineData(4, "product_requires_pagination")]
    public void CatalogCurrentPageReadsOnlyAOnePageCatalogue(int pageSize, string last) {
        Client((workbench, reception) => workbench["pageSize"] = pageSize);
        var lines = Probe("catalog-current-page", Nick, Shop);
        Assert.Equal(last, lines.Last().ContainsKey("code") ? lines.Last()["code"] : lines.Last()["status"]);
        // With ten per page, one page holds all ten products. With four, the probe refuses before
        // printing any observed page.
        Assert.Equal(pageSize == 10 ? 10 : 0, lines.Where(line => (string)line["status"] == "observed").SelectMany(Links).Count());
    }

    [Fact]
    public void ProbeRefusesAnotherAccountAndAMissingClient() {
        // This runs before Client, so no windows are published yet.
        Assert.Equal("workbench_not_found", Probe("catalog", Nick, Shop).Single()["code"]);
        Client();
        Assert.Equal("account_tab_unverified", Probe("catalog", "海风小铺:小刘", Shop).Single()["code"]);
        Assert.Equal("account_tab_unverified", Probe("catalog", Nick, "别家小铺").Single()["code"]);
    }

    [Fact]
    public void ReaderScrollsThroughEveryOrderOfTheBuyer() {
        Client();
        var snapshot = Reader();
        Assert.Equal(new object[] { 1, "observed", "tb_lily2020", 7 }, new[] { snapshot["ok"], snapshot["status"], snapshot["buyerNick"], snapshot["expectedOrderCount"] });
        var orders = Rows(snapshot["orders"]).ToDictionary(order => (string)order["orderSn"]);
        var data = Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(Bin, "sample.json")));
        foreach (var expected in Rows(((Dictionary<string, object>)data["reception"])["orders"])) {
            var order = orders[(string)expected["sn"]];
            Assert.Equal(new[] { expected["status"], expected["createdAt"], "订单总价：" + expected["total"] }, new[] { order["status"], order["createdAt"], order["total"] });
            Assert.Equal(Rows(expected["goods"]).Select(goods => goods["name"]), ((IList)order["goodsNames"]).Cast<object>());
        }
    }

    [Fact]
    public void ReaderRefusesMoreOrdersThanItCanVerifyAndAMissingClient() {
        // There is no client yet, so no reception window is found.
        Assert.Equal("reception_ambiguous_0", Reader()["reason"]);
        // These are eleven copies of the first order, with serials ending 10 to 20, so every order
        // number stays distinct.
        Client((workbench, reception) => reception["orders"] = Enumerable.Repeat(Rows(reception["orders"]).First(), 11).Select((order, index) => new Dictionary<string, object>(order) { ["sn"] = "39210044556677889" + (10 + index) }).ToArray());
        Assert.Equal("order_count_unverified", Reader()["reason"]);
    }
}
