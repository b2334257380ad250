// 快麦 ERP 的替身（stand-in），不是快麦 ERP 本身：按 ErpClient 的调用写成，只有它用到的 POST /trade/search（api_name=trade_search）。
// 在 127.0.0.1 的指定端口监听；订单数据和它接受的会话 Cookie 在同目录的 trades.json。
// 用法：dotnet run --project stubs/KuaimaiErp -- 8765
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace KuaimaiErp;

public static class Program
{
    public const string SearchPath = "/trade/search";

    public static async Task Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 8765;
        using var server = Start(port, Path.Combine(AppContext.BaseDirectory, "trades.json"));
        Console.WriteLine($"快麦 ERP 替身已启动：http://127.0.0.1:{port}{SearchPath}");
        await Task.Delay(Timeout.Infinite);
    }

    /// 开始监听，返回的 HttpListener 关闭即停止
    public static HttpListener Start(int port, string dataFile)
    {
        var data = JsonNode.Parse(File.ReadAllText(dataFile))!;
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                Answer(ctx, data);
                ctx.Response.Close();
            }
        });
        return listener;
    }

    private static void Answer(HttpListenerContext ctx, JsonNode data)
    {
        var req = ctx.Request;
        var form = new StreamReader(req.InputStream).ReadToEnd()
            .Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(kv => kv.Split('=', 2))
            .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
        if (req.HttpMethod != "POST" || req.Url!.AbsolutePath != SearchPath || form.GetValueOrDefault("api_name") != "trade_search")
        {
            ctx.Response.StatusCode = 404;
            return;
        }

        // 会话：Cookie 头里要有 trades.json 中的那一项，否则像真 ERP 一样给登录页
        var cookies = (req.Headers["Cookie"] ?? "").Split(';').Select(c => c.Trim());
        if (!cookies.Contains((string?)data["cookie"]))
        {
            ctx.Response.StatusCode = 401;
            Write(ctx, "text/html", "<html><body>请先登录</body></html>");
            return;
        }

        // userId 限定店铺；其余表单字段（tid / sid / outSid）须与订单的同名字段相等
        var users = form.TryGetValue("userId", out var u) ? u.Split(',') : null;
        var conditions = form.Where(kv => kv.Key is not ("api_name" or "userId")).ToList();
        var list = new JsonArray();
        foreach (var t in data["trades"]!.AsArray())
        {
            if (users != null && !users.Contains((string?)t!["userId"])) continue;
            if (conditions.All(kv => t![kv.Key]?.ToString() == kv.Value)) list.Add(t!.DeepClone());
        }
        var reply = new JsonObject { ["result"] = 100, ["data"] = new JsonObject { ["list"] = list, ["total"] = list.Count } };
        Write(ctx, "application/json", reply.ToJsonString());
    }

    private static void Write(HttpListenerContext ctx, string type, string body)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        ctx.Response.ContentType = type + "; charset=utf-8";
        ctx.Response.OutputStream.Write(bytes);
    }
}
