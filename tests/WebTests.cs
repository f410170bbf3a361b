using System;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Один запуск на класс: все заглушки (EDIABAS, кабель, ELM327, сервер), API только для чтения (testapi=1).
public class WebApp : DiagnostApp { public WebApp() : base("TESTAPI=1") { } }

// Локальная страница и /api, ИИ-чат, телеметрия и обновление через заглушку сервера (stubs/Server).
// Телеметрия уходит через 30 с после старта, обновление проверяется через 90 с — оба ждут на одном запуске.
public class WebTests : IClassFixture<WebApp>
{
    readonly WebApp app;
    public WebTests(WebApp app) { this.app = app; }

    static string Wait(Func<string> read, string want, int seconds)
    {
        string s = "";
        for (int i = 0; i < seconds * 4 && !s.Contains(want); i++) { Thread.Sleep(250); s = read() ?? ""; }
        return s;
    }

    static string FileText(string path) { try { return File.ReadAllText(path); } catch (IOException) { return ""; } }

    [Fact]
    public void Page_IsServedWithTokenAndItsScriptTalksToApi()
    {
        string html = app.Http("GET", "/", null, false);
        Assert.Contains("<meta name=\"diagnost-token\" content=\"" + app.Token + "\">", html);
        Assert.Contains("fetch('/api/", app.Http("GET", "/app.js", null, false));
        Assert.Contains("\"ok\":true", app.Get("/api/status"));
    }

    [Fact]
    public void Api_WithoutOrWithWrongToken_Is401()
    {
        Assert.StartsWith("401 ", app.Http("GET", "/api/status", null, false));
        var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + app.WebPort + "/api/status");
        req.Headers["X-Diagnost-Token"] = new string('0', app.Token.Length);
        var ex = Assert.Throws<WebException>(() => req.GetResponse().Close());
        Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)ex.Response).StatusCode);
    }

    [Fact]
    public void ReadOnlyApi_RefusesWriteCommand()
    {
        string r = app.Post("/api/run?cmd=clearerr");
        Assert.Contains("\"ok\":false", r);
        Assert.Contains("testapi=2", r);
    }

    // Чтение ошибок со страницы; его итог — в истории машины и в снимке ошибок (/api/history, /api/errsnap).
    [Fact]
    public void ReadJob_FromPage_LandsInHistoryAndErrorSnapshot()
    {
        Assert.Contains("5E20", app.RunCmd("errors", "errors"));
        string vin = Regex.Match(app.Get("/api/status"), "\"vin\":\"(\\w+)\"").Groups[1].Value;
        Assert.Contains("\"kind\":\"errors\"", app.Get("/api/history?vin=" + vin));
        string id = Regex.Match(app.Get("/api/errsnaps?vin=" + vin), "\"id\":\"(\\w+)\"").Groups[1].Value;
        Assert.Contains("0x5E20", app.Get("/api/errsnap?vin=" + vin + "&id=" + id));
    }

    [Fact]
    public void AiAnswer_FromServer_IsKeptAsDialog()
    {
        Assert.Contains("\"ok\":true", app.Post("/api/aiask", "{\"q\":\"Что с машиной?\"}"));
        Assert.Contains("Вопрос получен: «Что с машиной?»", Wait(() => Regex.Unescape(app.Get("/api/ai")), "Вопрос получен", 30));
        string cur = Regex.Match(app.Get("/api/aidialogs"), "\"cur\":\"([^\"]+)\"").Groups[1].Value;
        Assert.Contains("assistant\tВопрос получен: «Что с машиной?»", FileText(Path.Combine(app.Data("ai"), cur + ".txt")));
    }

    [Fact]
    public void Telemetry_ReachesServer()
    {
        string sent = Wait(() => FileText(Path.Combine(app.Run, "srv", "telemetry.jsonl")), "\"ev\":\"elm_found\"", 90);
        Assert.Contains("\"ev\":\"elm_found\"", sent);
    }

    // Заглушка сервера предлагает версию 99 без подписи владельца — программа её отвергает и exe не трогает.
    [Fact]
    public void Update_NewerVersionWithoutSignature_IsRefused()
    {
        Assert.Contains("update_bad_sig", Wait(() => FileText(app.Data("telemetry.txt")), "update_bad_sig", 150));
        Assert.Contains("ПОДПИСЬ НЕВЕРНА", app.Log());
        Assert.False(File.Exists(Path.Combine(DiagnostApp.Root, "004_DS2", "bin", "Debug", "net48", "Diagnost.exe.old")));
    }
}
