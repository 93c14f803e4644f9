// Stand-in for the Qianniu (千牛) seller client, AliWorkbench.exe, on machines without it: started as
// `AliWorkbench <data.json>` (AliWorkbench.c runs this assembly in Mono under that name), it publishes
// its top-level windows, the workbench 千牛工作台 and the reception 千牛接待台 where the data file holds them, one line each in
// $QIANNIU_STANDIN_DIR (default /tmp/qianniu-standin)/<pid>.windows, and stays up until stopped.
// stubs/user32 answers from those lines and stubs/UIAutomation builds each window's elements from the data file.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.Script.Serialization;

internal static class AliWorkbench {
    private static int Main(string[] args) {
        if (args.Length != 1 || !File.Exists(args[0])) { Console.Error.WriteLine("usage: AliWorkbench <data.json>"); return 2; }
        string data = Path.GetFullPath(args[0]);
        var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(File.ReadAllText(data));
        int pid = Process.GetCurrentProcess().Id;
        var lines = new[] { "workbench", "reception" }.Select((name, index) => new { name, index }).Where(item => json.ContainsKey(item.name)).Select(item => {
            var window = (Dictionary<string, object>)json[item.name];
            var bounds = ((IList)window["bounds"]).Cast<int>().ToArray();
            bool minimised = window.ContainsKey("minimised") && (bool)window["minimised"];
            return string.Join("\t", (long)pid * 16 + item.index + 1, pid, 1, minimised ? 1 : 0, bounds[0], bounds[1], bounds[2], bounds[3], "Qt5152QWindowIcon", item.name == "workbench" ? "千牛工作台" : "千牛接待台", data);
        }).ToList();
        string directory = Environment.GetEnvironmentVariable("QIANNIU_STANDIN_DIR");
        directory = string.IsNullOrEmpty(directory) ? "/tmp/qianniu-standin" : directory;
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, pid + ".windows");
        File.WriteAllLines(path + ".new", lines);
        File.Move(path + ".new", path);
        Console.WriteLine(new JavaScriptSerializer().Serialize(new { processId = pid, windows = lines.Count, published = path }));
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
