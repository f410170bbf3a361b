using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Задания BMW через EDIABAS на машине stubs/Ediabas, как их запускает пользователь: со страницы (/api/run, /api/link), перезапуск модуля — в окне.
public class BmwJobsTests : IClassFixture<BmwFaultDbApp>
{
    readonly BmwFaultDbApp app;
    public BmwJobsTests(BmwFaultDbApp app) { this.app = app; }

    [Fact]
    public void Errors_ReadsFaultMemoryOfTheCar()
    {
        string text = app.RunCmd("errors", "errors");
        Assert.Contains("5E20", text);
    }

    [Fact]
    public void FaultLink_ShowsDecodingFromUserFaultDb()
    {
        app.RunCmd("errors", "errors");
        Assert.Contains("\"done\"", app.Post("/api/link?url=http://diagnost/fault/DSC_87%3A0x5E20"));
        string text = app.Out("errors");
        Assert.Contains("Текст блока: Raddrehzahlfühler vorne links", text);
        Assert.Contains("Датчик скорости колеса передний левый", text);
        Assert.Contains("\"found\":true", app.Get("/api/fault?code=0x5E20&sgbd=DSC_87"));
    }

    [Fact]
    public void FreezeFrameLink_ReadsConditionsOfTheFault()
    {
        app.WaitIdle();
        Assert.Contains("\"done\"", app.Post("/api/link?url=http://diagnost/uw/DSC_87%3A0x5E20"));
        Thread.Sleep(500);
        app.WaitIdle();
        string text = app.Out("errors");
        Assert.Contains("УСЛОВИЯ (FS_LESEN_DETAIL)", text);
        Assert.Matches(@"Температура:\s+-3 °C", text);
    }

    [Fact]
    public void Mileage_ComparesTheUnits()
    {
        string text = app.RunCmd("mileage");
        Assert.Contains("Сверка 3 источников:  СОВПАДАЕТ (разброс 14 км)", text);
        Assert.Contains("152,400 км   ·  CAS", text);   // CAS отдаёт пробег текстом с разделителем тысяч
    }

    [Fact]
    public void Live_ReadsEngineAndChassis()
    {
        string text = app.RunCmd("live");
        Assert.Matches(@"Обороты двигателя:\s+812", text);
        Assert.Matches(@"Угол поворота руля:\s+-2\.50", text);
    }

    [Fact]
    public void Monitor_UpdatesUntilStopped()
    {
        app.WaitIdle();
        Assert.Contains("\"ok\":true", app.Post("/api/run?cmd=monitor"));
        string live = "";
        for (int i = 0; i < 60 && !Regex.IsMatch(live, "\"cycle\":[2-9]"); i++) { Thread.Sleep(500); live = app.Get("/api/live"); }
        Assert.Contains("Темп. масла АКПП", live);
        app.Post("/api/stop");
        Assert.Contains("\"busy\":false", app.WaitIdle(10));
        Assert.Contains("\"run\":false", app.Get("/api/live"));
    }

    [Fact]
    public void Wakeup_NamesModulesKeepingTheCarAwake()
    {
        string text = app.RunCmd("wakeup");
        Assert.Contains("Машину держат активной:", text);
        Assert.Contains("IHKA — климат-контроль", text);
    }

    [Fact]
    public void Dpf_ReadsSootLoad()
    {
        string text = app.RunCmd("dpf");
        Assert.Matches(@"Загрузка фильтра:\s+46 %", text);
    }

    [Fact]
    public void Trip_RecordsGraphsAndLogUntilStopped()
    {
        app.WaitIdle();
        Assert.Contains("\"ok\":true", app.Post("/api/run?cmd=trip"));
        string data = "";
        for (int i = 0; i < 60 && !data.Contains("[0."); i++) { Thread.Sleep(500); data = app.Get("/api/graphdata"); }
        Assert.Contains("\"name\":\"Угол поворота руля\"", data);
        app.Post("/api/stop");
        app.WaitIdle(10);
        Assert.Contains("\"run\":false", app.Get("/api/graph"));
        Assert.Matches("\"name\":\"trip_[0-9_]+\\.csv\"", app.Get("/api/graphlogs"));
    }

    // Перезапуск модуля есть только в окне (вкладка ТЕСТЫ): клики и «Да» — как у пользователя.
    [Fact]
    public void ModuleRestart_FromTestsTab_ModuleComesBack()
    {
        app.WaitIdle();
        Win.Click(app, 530, 114);          // вкладка ТЕСТЫ
        Win.Click(app, 219, 280);          // список «Блок:»
        Win.Click(app, 194, 319);          // FRM — модуль света
        Win.Click(app, 200, 322);          // ПЕРЕЗАПУСТИТЬ МОДУЛЬ
        string text = Win.ConfirmUntil(app, () => app.Out("test"), "=== готово ===");
        Assert.Contains("STEUERGERAETE_RESET: выполнен", text);
        Assert.Contains("модуль снова на связи", text);
    }
}

// Стирание меняет машину — своя программа, чтобы другие задания видели ошибки.
public class BmwClearTests : IClassFixture<BmwApp>
{
    readonly BmwApp app;
    public BmwClearTests(BmwApp app) { this.app = app; }

    // Прошлый снимок этой машины (tests/data/err_snap_svc.txt: у DSC была только 0x5E48) — новая 0x5E20;
    // пишущая команда со страницы ждёт «Да» в окне (ApiTestStart, затем вопрос самого стирания); после — ушедшие.
    [Fact]
    public void ClearErrors_ConfirmedInWindow_SnapshotsShowNewThenGoneFaults()
    {
        string vin = Regex.Match(app.Get("/api/status"), "\"vin\":\"([0-9A-Z]+)\"").Groups[1].Value;
        Directory.CreateDirectory(app.Data("errsnap"));
        File.Copy(Tool.Data("err_snap_svc.txt"), app.Data("errsnap/err_" + vin + "_20261101_120000.txt"));
        Assert.Contains("Новых с прошлого опроса: 1.", app.RunCmd("errors", "errors"));
        Assert.Contains("\"pending\":\"clearerr\"", app.Post("/api/run?cmd=clearerr"));
        string text = Win.ConfirmUntil(app, () => app.Out("errors"), "Перечитайте ошибки");
        Assert.Contains("Стёрто в 3 из 3 блоков.", text);
        text = app.RunCmd("errors", "errors");
        Assert.Contains("УШЛИ С ПРОШЛОГО ОПРОСА (4)", text);
        string id = Regex.Match(app.Get("/api/errsnaps?vin=" + vin), "\"id\":\"([0-9_]+)\"").Groups[1].Value;
        Assert.Contains("\"code\":\"0x5E20\"", Regex.Match(app.Get("/api/errsnap?vin=" + vin + "&id=" + id), "\"gone\":.*").Value);
    }
}

// Ни кабеля, ни ELM327: BMW-операция отклоняется с причиной.
public class BmwNoAdapterTests : IClassFixture<NoAdapterApp>
{
    readonly NoAdapterApp app;
    public BmwNoAdapterTests(NoAdapterApp app) { this.app = app; }

    [Fact]
    public void Errors_WithoutCable_IsRefused()
    {
        string text = app.RunCmd("errors", "errors");
        Assert.Contains("Кабель K+DCAN не найден — подключите его к OBD-разъёму и USB и повторите.", text);
    }

    // отклонённый живой режим не остаётся «запущенным»: его можно запустить снова
    [Fact]
    public void Monitor_WithoutCable_IsRefusedAndNotLeftRunning()
    {
        Assert.Contains("Кабель K+DCAN не найден", app.RunCmd("monitor"));
        Assert.Contains("\"run\":false", app.Get("/api/live"));
        Assert.Contains("\"ok\":true", app.Post("/api/run?cmd=monitor"));
    }
}

// То же со своей базой расшифровки ошибок (tests/data/fault_db_svc.txt): программа читает её при первом опросе.
public class BmwFaultDbApp : BmwApp
{
    public BmwFaultDbApp() { File.Copy(Tool.Data("fault_db_svc.txt"), Data("fault_db.txt"), true); }
}

public class NoAdapterApp : DiagnostApp { public NoAdapterApp() : base("CABLE=0 ELM=0 TESTAPI=2") { } }
