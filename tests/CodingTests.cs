using System;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

// Машина BMW (EDIABAS + кабель), запись со страницы разрешена; до запуска в папку данных кладутся
// база функций tests/data/funcdb.txt и карта опций codemap.txt (её программа читает при старте).
// Окна подтверждения записи отвечаются «Да» с клавиатуры (Win, xdotool), как пользователь у окна.
public class CodingApp : DiagnostApp
{
    public CodingApp() : base("ELM=0 TESTAPI=2", delegate(string data)
    {
        File.Copy(Tool.Data("funcdb.txt"), Path.Combine(data, "funcdb.txt"));
        File.WriteAllText(Path.Combine(data, "codemap.txt"), "HKL_70|Avtozakrytie|Автозакрытие|1|learned 2026-12-13|ВКЛ|24,25|01,10|ВЫКЛ|24,25|00,00\n");
    })
    {
        WaitAutoBackup();
    }

    // Блок вкладки «Функции» выбирается со страницы и считывается (op 21).
    public string FunRead(string mod)
    {
        WaitIdle();
        Assert.Contains("\"ok\":true", Post("/api/set?funmod=" + Uri.EscapeDataString(mod)));
        RunCmd("funread");
        return Get("/api/fun");
    }

    // Запись по базе (op 20) со страницы: «Да» в окнах подтверждения (команда из браузера, сама запись), пока в статусе не появится done.
    public string FunWrite(string done)
    {
        Assert.Contains("\"ok\":true", Post("/api/run?cmd=funwrite"));
        return Win.ConfirmUntil(this, () => Get("/api/fun"), done);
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
        Assert.Contains("\"name\":\"TAGFAHRLICHT\",\"cat\":\"СВЕТ\",\"safe\":true,\"kind\":0,\"ok\":true,\"cur\":\"вкл\",\"on\":true,\"pend\":null,\"vals\":[\"aktiv\",\"nicht_aktiv\"]", fun);
    }

    [Fact]
    public void FunWrite_CarKeepsTheNewValue()
    {
        app.FunRead(FRM);
        Assert.Contains("\"ok\":true", app.Post("/api/set?fun=1&val=5_mal"));
        Assert.Contains("станет: 01 05 00", Regex.Unescape(app.Get("/api/fundry")));
        string fun = app.FunWrite("Записано и проверено");
        Assert.Contains("Записано и проверено: блоков 1, изменений 1.", fun);
        Assert.Contains("coding 3000: 01 05 00 00 00 00 00 00 00 3C", Car());
    }

    [Fact]
    public void FunWrite_NotReadBack_IsRolledBack()
    {
        app.FunRead(FZD);
        Assert.Contains("\"ok\":true", app.Post("/api/set?fun=0&val=aktiv"));
        string fun = app.FunWrite("Запись с ошибками");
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
