using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Машина BMW (EDIABAS + кабель), запись со страницы разрешена; до запуска в папку данных кладутся
// база функций tests/data/funcdb.txt и карта опций codemap.txt (её программа читает при старте).
public class CodingApp : DiagnostApp
{
    public CodingApp() : base("ELM=0 TESTAPI=2", delegate(string data)
    {
        File.Copy(Path.Combine(Tool.Dir, "data", "funcdb.txt"), Path.Combine(data, "funcdb.txt"));
        File.WriteAllText(Path.Combine(data, "codemap.txt"), "HKL_70|Avtozakrytie|Автозакрытие|1|learned 2026-12-13|ВКЛ|24,25|01,10|ВЫКЛ|24,25|00,00\n");
    }) { }

    // Блок вкладки «Функции» выбирается со страницы и считывается (op 21).
    public string FunRead(string mod)
    {
        WaitIdle();
        Assert.Contains("\"ok\":true", Post("/api/set?funmod=" + Uri.EscapeDataString(mod)));
        RunCmd("funread");
        return Get("/api/fun");
    }

    // Запись по базе (op 20) со страницы: «Yes» в обоих окнах подтверждения (команда из браузера, сама запись).
    public string FunWrite()
    {
        Assert.Contains("\"ok\":true", Post("/api/run?cmd=funwrite"));
        Confirm(); Confirm();
        WaitIdle();
        return Get("/api/fun");
    }

    string lastYes;

    // Нажимает «Yes» окна подтверждения программы на её экране Xvfb (xdotool: кнопки Mono — окна X с их текстом).
    void Confirm()
    {
        string display = null, auth = null;
        foreach (string dir in Directory.GetDirectories("/proc"))
        {
            string env;
            try { env = File.ReadAllText(Path.Combine(dir, "environ")); } catch { continue; }
            if (!env.Contains("EDIABAS_CAR=" + Path.Combine(Run, "car.txt") + "\0") || !env.Contains("DISPLAY=")) continue;
            display = Regex.Match(env, "(?:^|\0)DISPLAY=([^\0]*)").Groups[1].Value;
            auth = Regex.Match(env, "(?:^|\0)XAUTHORITY=([^\0]*)").Groups[1].Value;
        }
        Assert.NotNull(display);
        for (int i = 0; i < 80; i++)
        {
            string yes = Xdotool(display, auth, "search --name ^Yes$").Trim();
            if (yes.Length > 0 && yes != lastYes)
            {
                lastYes = yes;
                Xdotool(display, auth, "mousemove --window " + yes.Split('\n')[0] + " 20 10 click 1");
                return;
            }
            Thread.Sleep(250);
        }
        throw new Exception("окно подтверждения не появилось:\n" + Log());
    }

    static string Xdotool(string display, string auth, string args)
    {
        var psi = new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true };
        psi.EnvironmentVariables["DISPLAY"] = display;
        psi.EnvironmentVariables["XAUTHORITY"] = auth;
        using (var p = Process.Start(psi)) { string o = p.StandardOutput.ReadToEnd(); p.WaitForExit(); return o; }
    }
}

// Кодирование BMW (вкладка «Функции», карта опций): со страницы, как их запускает пользователь, на машине stubs/Ediabas.
public class CodingTests : IClassFixture<CodingApp>
{
    const string FRM = "FRM — модуль света", FZD = "FZD — центр крыши";
    readonly CodingApp app;
    public CodingTests(CodingApp app) { this.app = app; }

    string Car() { return File.ReadAllText(Path.Combine(app.Run, "car.txt")); }

    [Fact]
    public void FunRead_ShowsTheValuesInTheCar()
    {
        string fun = app.FunRead(FRM);
        Assert.Contains("\"name\":\"FOLLOW_ME_HOME\",\"cat\":\"СВЕТ\",\"safe\":true,\"kind\":1,\"ok\":true,\"cur\":\"60_s  (00 3C)\"", fun);
    }

    [Fact]
    public void FunWrite_CarKeepsTheNewValue()
    {
        app.FunRead(FRM);
        Assert.Contains("\"ok\":true", app.Post("/api/set?fun=1&val=5_mal"));
        Assert.Contains("станет: 01 05 00", Regex.Unescape(app.Get("/api/fundry")));
        string fun = app.FunWrite();
        Assert.Contains("Записано и проверено: блоков 1, изменений 1.", fun);
        Assert.Contains("coding 3000: 01 05 00 00 00 00 00 00 00 3C", Car());
    }

    [Fact]
    public void FunWrite_NotReadBack_IsRolledBack()
    {
        app.FunRead(FZD);
        Assert.Contains("\"ok\":true", app.Post("/api/set?fun=0&val=aktiv"));
        string fun = app.FunWrite();
        Assert.Contains("с ошибкой 1", fun);
        Assert.Contains("ЗАПИСЬ НЕ ПОДТВЕРЖДЕНА — ВОССТАНАВЛИВАЮ", app.Log());
        Assert.Contains("readonly\ncoding 3000: 00 00 00 00 00 00 00 00", Car().Replace("\r", ""));
    }

    [Fact]
    public void FunTab_StandsOnTheBlockTheBaseKnows()
    {
        Assert.Contains("[БАЗА ФУНКЦИЙ] карта встала на FRM_70", app.Log());
    }

    [Fact]
    public void CodeMap_IsReadAtStart()
    {
        Assert.Contains("[КАРТА ОПЦИЙ] загружено функций: 1 (блоков 1)", app.Log());
    }
}

// Страница только для чтения (testapi=1): пишущая команда кодирования отклоняется.
public class CodingReadOnlyApp : DiagnostApp { public CodingReadOnlyApp() : base("ELM=0 TESTAPI=1") { } }

public class CodingReadOnlyTests : IClassFixture<CodingReadOnlyApp>
{
    readonly CodingReadOnlyApp app;
    public CodingReadOnlyTests(CodingReadOnlyApp app) { this.app = app; }

    [Fact]
    public void FunWrite_RefusedInReadOnlyMode()
    {
        Assert.Contains("пишущая операция запрещена", app.Post("/api/run?cmd=funwrite"));
    }
}
