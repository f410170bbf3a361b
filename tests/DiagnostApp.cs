using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

// Запуски Diagnost идут по одному: тесты не делят два ядра машины между окнами.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// Diagnost, запущенный как пользователь: stubs/start под Xvfb со всеми заглушками (машина EDIABAS, кабель,
// ELM327, сервер); тест говорит с ним через страницу и /api с ключом из index.html.
public class DiagnostApp : IDisposable
{
    public static readonly string Root = Path.GetFullPath(Path.Combine(Tool.Dir, "..", "..", "..", ".."));
    public readonly string Run = Path.Combine(Path.GetTempPath(), "diagnost_" + Guid.NewGuid().ToString("N"));
    public readonly int WebPort = FreePort(), ElmPort = FreePort(), SrvPort = FreePort();
    public string Token;
    readonly Process proc;

    // env: "CABLE=0 ELM=0 TESTAPI=2 …" — переменные stubs/start; prepare — до запуска, с папкой данных программы
    public DiagnostApp(string env, Action<string> prepare = null)
    {
        Directory.CreateDirectory(Run);
        if (prepare != null) { Directory.CreateDirectory(Data("")); prepare(Data("")); }
        var psi = new ProcessStartInfo("setsid", "bash \"" + Path.Combine(Root, "stubs", "start") + "\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.EnvironmentVariables["RUN"] = Run;
        psi.EnvironmentVariables["WEBPORT"] = WebPort.ToString();
        psi.EnvironmentVariables["ELMPORT"] = ElmPort.ToString();
        psi.EnvironmentVariables["SRVPORT"] = SrvPort.ToString();
        foreach (string kv in env.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            psi.EnvironmentVariables[kv.Split('=')[0]] = kv.Split('=')[1];
        proc = Process.Start(psi);
        proc.OutputDataReceived += delegate { }; proc.ErrorDataReceived += delegate { };
        proc.BeginOutputReadLine(); proc.BeginErrorReadLine();
        for (int i = 0; i < 120 && Token == null; i++)
        {
            Thread.Sleep(500);
            try { Token = Regex.Match(Http("GET", "/", null, false), "name=\"diagnost-token\" content=\"([0-9a-f]+)\"").Groups[1].Value; }
            catch (WebException) { }
            if (Token == "") Token = null;
        }
        if (Token == null) throw new Exception("Diagnost не открыл страницу:\n" + Log());
    }

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
    }

    public string Data(string name) { return Path.Combine(Run, "home", ".local", "share", "Diagnost", name); }

    public string Log()
    {
        string dir = Data("logs");
        if (!Directory.Exists(dir)) return "(лога нет)";
        var sb = new StringBuilder();
        foreach (string f in Directory.GetFiles(dir)) sb.Append(File.ReadAllText(f));
        return sb.ToString();
    }

    public string Http(string method, string path, string body, bool token = true)
    {
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + WebPort + path);
        req.Method = method; req.Timeout = 30000;
        if (token && Token != null) req.Headers["X-Diagnost-Token"] = Token;
        if (body != null)
        {
            byte[] b = Encoding.UTF8.GetBytes(body);
            req.ContentType = "application/json";
            using (var s = req.GetRequestStream()) s.Write(b, 0, b.Length);
        }
        try
        {
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return r.ReadToEnd();
        }
        catch (WebException e) when (e.Response is HttpWebResponse)
        {
            var resp = (HttpWebResponse)e.Response;
            using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8)) return (int)resp.StatusCode + " " + r.ReadToEnd();
        }
    }

    public string Get(string path) { return Http("GET", path, null); }
    public string Post(string path, string body = "{}") { return Http("POST", path, body); }

    // Ждёт, пока цикл закончит операцию (busy снят) и, если нужно, пока в строке ответа появится текст.
    public string WaitIdle(int seconds = 60)
    {
        string st = "";
        for (int i = 0; i < seconds * 4; i++)
        {
            Thread.Sleep(250);
            st = Get("/api/status");
            if (st.Contains("\"busy\":false")) return st;
        }
        throw new Exception("операция не закончилась: " + st);
    }

    // Команда со страницы (/api/run), затем текст консоли tab (info|errors|test), когда операция закончится.
    public string RunCmd(string cmd, string tab = "info", int seconds = 60)
    {
        WaitIdle();
        string r = Post("/api/run?cmd=" + cmd);
        if (!r.Contains("\"ok\":true")) throw new Exception("/api/run " + cmd + ": " + r);
        Thread.Sleep(500);
        WaitIdle(seconds);
        return Out(tab);
    }

    // Автобэкап, который программа запускает сама, узнав VIN новой машины: он занял бы цикл под командами теста.
    public void WaitAutoBackup()
    {
        for (int i = 0; i < 240 && !Get("/api/history").Contains("\"kind\":\"backup\""); i++) Thread.Sleep(250);
        WaitIdle();
    }

    public string Out(string tab) { return Regex.Unescape(Get("/api/out?tab=" + tab)); }

    public void Dispose()
    {
        try { Process.Start("pkill", "-s " + proc.Id).WaitForExit(); } catch { }
        try { proc.WaitForExit(5000); } catch { }
        try { Directory.Delete(Run, true); } catch { }
    }
}

// Один запуск на класс тестов: машина BMW через EDIABAS и кабель K+DCAN (без ELM327).
public class BmwApp : DiagnostApp { public BmwApp() : base("ELM=0 TESTAPI=2") { WaitAutoBackup(); } }

// Один запуск на класс тестов: только ELM327 по Wi-Fi (без кабеля, EDIABAS для активаций остаётся).
public class ObdApp : DiagnostApp
{
    public ObdApp() : this("CABLE=0") { }
    // команды идут, когда программа уже нашла ELM327 (режим OBD-II), а не раньше
    protected ObdApp(string env) : base(env) { Win.Until(() => Get("/api/status"), s => s.Contains("\"elm\":true")); }
}

// Окно программы под её Xvfb: кнопки по подписи, «Yes» в окне подтверждения (xdotool).
static class Win
{
    public static string Until(Func<string> get, Func<string, bool> ok, int seconds = 60)
    {
        string s = "";
        for (int i = 0; i < seconds * 4; i++) { s = get(); if (ok(s)) return s; Thread.Sleep(250); }
        throw new Exception("не дождались: " + s);
    }

    // команда оболочки с DISPLAY/XAUTHORITY Xvfb программы (его папка — Run); $X — pid этого Xvfb
    public static string Sh(DiagnostApp app, string cmd)
    {
        string f = Path.Combine(app.Run, "win.sh");
        File.WriteAllText(f, "X=$(for p in $(pgrep -x Xvfb); do [ \"$(readlink /proc/$p/cwd)\" = '" + app.Run + "' ] && echo $p; done | head -1)\n" +
            "c=$(tr '\\0' '\\n' < /proc/$X/cmdline)\nexport DISPLAY=$(echo \"$c\" | grep '^:') XAUTHORITY=$(echo \"$c\" | grep -A1 '^-auth$' | tail -1)\n" + cmd + "\n");
        var psi = new ProcessStartInfo("bash", "\"" + f + "\"") { UseShellExecute = false, RedirectStandardOutput = true };
        using (Process p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
    }

    public static void Click(DiagnostApp app, string name)
    {
        // xdotool search --name не сравнивает кириллицу: подпись каждого видимого окна сверяется grep'ом
        Sh(app, "for i in $(seq 40); do for w in $(xdotool search --onlyvisible --name ''); do xdotool getwindowname $w | grep -qxE '" + name +
            "' && { xdotool mousemove --window $w 10 10 click 1; exit; }; done; sleep 0.5; done");
        Thread.Sleep(500);
    }

    public static void Yes(DiagnostApp app) { Click(app, "Yes"); }

    public static void Click(DiagnostApp app, int x, int y) { Sh(app, "xdotool mousemove " + x + " " + y + " click 1"); Thread.Sleep(1000); }

    // «Да» (клавиша Y) в вопросах окна, пока в тексте не появится done; текст — в ответ.
    public static string ConfirmUntil(DiagnostApp app, Func<string> text, string done)
    {
        string t = "";
        for (int i = 0; i < 60 && !(t = text()).Contains(done); i++) { Sh(app, "xdotool key y"); Thread.Sleep(700); }
        return t;
    }
}
