// Stand-in for the vendor's server that Diagnost calls (the setting `server` in settings.txt points the
// program here, e.g. server=http://127.0.0.1:8790). Plain HTTP on 127.0.0.1, nothing else is contacted.
//   POST /telemetry   body {"token","install","ver","os","events":[{...},...]} — each body is appended as
//                     one line to <dir>/telemetry.jsonl; answers 200 {"ok":true,"got":<events>}.
//   GET  /update      metadata of the file given by --update: {"version","sha256","sig","size"};
//                     404 when no file is given. There is no signing key (only the owner has it):
//                     "sig" carries the base64 SHA-256 of the file, so the program refuses the update.
//   GET  /update/exe  the bytes of that file.
//   POST /ai          the chat request {"token","install","ver","key","context","messages":[{role,text}]};
//                     the reply {"reply":"..."} is built from what was received (no model): a question that
//                     mentions graphs first gets "@CMD: graph", a tool result is summarised.
// Usage: mono ServerSim.exe --port 8790 [--dir DIR] [--update FILE [--version X.Y.Z.W]]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

static class ServerSim
{
    static string dir = ".", updFile, updVer;

    static int Main(string[] args)
    {
        int port = 0;
        for (int i = 0; i + 1 < args.Length; i += 2)
        {
            switch (args[i])
            {
                case "--port": int.TryParse(args[i + 1], out port); break;
                case "--dir": dir = args[i + 1]; break;
                case "--update": updFile = args[i + 1]; break;
                case "--version": updVer = args[i + 1]; break;
                default: Console.Error.WriteLine("unknown argument " + args[i]); return 2;
            }
        }
        if (port <= 0) { Console.Error.WriteLine("usage: ServerSim --port N [--dir DIR] [--update FILE [--version X.Y.Z.W]]"); return 2; }
        if (updFile != null && updVer == null)
        {
            try { updVer = AssemblyName.GetAssemblyName(updFile).Version.ToString(); }
            catch { Console.Error.WriteLine("--update: not an assembly, give --version"); return 2; }
        }
        Directory.CreateDirectory(dir);
        var l = new HttpListener();
        l.Prefixes.Add("http://127.0.0.1:" + port + "/");
        l.Start();
        Console.WriteLine("ServerSim listening on http://127.0.0.1:" + port + "/ (dir " + Path.GetFullPath(dir) + ")");
        while (true)
        {
            HttpListenerContext c = l.GetContext();
            try { Handle(c); }
            catch (Exception ex) { Console.WriteLine("error: " + ex.Message); try { Send(c, 500, "application/json", "{\"ok\":false}"); } catch { } }
        }
    }

    static void Handle(HttpListenerContext c)
    {
        string path = c.Request.Url.AbsolutePath, method = c.Request.HttpMethod;
        string body;
        using (var r = new StreamReader(c.Request.InputStream, Encoding.UTF8)) body = r.ReadToEnd();
        Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + method + " " + path + " (" + body.Length + " chars)");
        if (method == "POST" && path == "/telemetry")
        {
            var d = JsonLite.Parse(body) as Dictionary<string, object>;
            if (d == null) { Send(c, 400, "application/json", "{\"ok\":false,\"error\":\"not json\"}"); return; }
            var ev = d.ContainsKey("events") ? d["events"] as List<object> : null;
            File.AppendAllText(Path.Combine(dir, "telemetry.jsonl"), body.Replace("\r", "").Replace("\n", " ") + "\n", new UTF8Encoding(false));
            Send(c, 200, "application/json", "{\"ok\":true,\"got\":" + (ev == null ? 0 : ev.Count) + "}");
        }
        else if (method == "GET" && path == "/update")
        {
            if (updFile == null) { Send(c, 404, "application/json", "{\"ok\":false,\"error\":\"no update\"}"); return; }
            byte[] b = File.ReadAllBytes(updFile);
            byte[] h; using (var sha = SHA256.Create()) h = sha.ComputeHash(b);
            string hex = BitConverter.ToString(h).Replace("-", "").ToLowerInvariant();
            Send(c, 200, "application/json", "{\"version\":\"" + updVer + "\",\"sha256\":\"" + hex + "\",\"sig\":\"" +
                Convert.ToBase64String(h) + "\",\"size\":" + b.Length + "}");
        }
        else if (method == "GET" && path == "/update/exe")
        {
            if (updFile == null) { Send(c, 404, "application/json", "{\"ok\":false}"); return; }
            byte[] b = File.ReadAllBytes(updFile);
            Send(c, 200, "application/octet-stream", b);
        }
        else if (method == "POST" && path == "/ai")
        {
            var d = JsonLite.Parse(body) as Dictionary<string, object>;
            if (d == null) { Send(c, 400, "application/json", "{\"ok\":false,\"error\":\"not json\"}"); return; }
            Send(c, 200, "application/json", "{\"reply\":" + Js(Reply(d)) + "}");
        }
        else Send(c, 404, "application/json", "{\"ok\":false,\"error\":\"no such path\"}");
    }

    // Ответ из полученного: последний вопрос, число реплик, приложенные данные, результат команды.
    static string Reply(Dictionary<string, object> d)
    {
        var msgs = d.ContainsKey("messages") ? d["messages"] as List<object> : null;
        if (msgs == null || msgs.Count == 0) return "Пустой разговор — задайте вопрос.";
        var last = msgs[msgs.Count - 1] as Dictionary<string, object>;
        string text = JsonLite.Str(last, "text") ?? "";
        int users = 0;
        foreach (object o in msgs) if (JsonLite.Str(o as Dictionary<string, object>, "role") == "user") users++;
        if (text.StartsWith("[РЕЗУЛЬТАТ"))
        {
            string[] lines = text.Split('\n');
            return "Получил данные программы (" + lines[0].Trim('[', ']') + "), строк: " + (lines.Length - 1) +
                   (lines.Length > 1 ? ". Первая: «" + lines[1].Trim() + "»." : ".");
        }
        if (text.IndexOf("график", StringComparison.OrdinalIgnoreCase) >= 0) return "@CMD: graph";
        string ctx = JsonLite.Str(d, "context");
        return "Вопрос получен: «" + text + "». Реплик в разговоре: " + msgs.Count + " (ваших " + users + "), разговор " +
               (JsonLite.Str(d, "key") ?? "—") + ". " +
               (string.IsNullOrEmpty(ctx) ? "Данные машины не приложены." : "Данные машины: «" + ctx.Split('\n')[0] + "».");
    }

    static string Js(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (char ch in s)
        {
            if (ch == '"' || ch == '\\') sb.Append('\\').Append(ch);
            else if (ch < 32) sb.Append("\\u").Append(((int)ch).ToString("x4"));
            else sb.Append(ch);
        }
        return sb.Append('"').ToString();
    }

    static void Send(HttpListenerContext c, int status, string mime, string text) { Send(c, status, mime + "; charset=utf-8", Encoding.UTF8.GetBytes(text)); }

    static void Send(HttpListenerContext c, int status, string mime, byte[] b)
    {
        c.Response.StatusCode = status;
        c.Response.ContentType = mime;
        c.Response.ContentLength64 = b.Length;
        c.Response.OutputStream.Write(b, 0, b.Length);
        c.Response.OutputStream.Close();
    }
}
