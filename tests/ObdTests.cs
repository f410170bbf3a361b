using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

// Задания OBD-II через ELM327 по Wi-Fi (stubs/Elm327, машина sample_obd.txt): со страницы, как их запускает пользователь.
public class ObdTests : IClassFixture<ObdApp>
{
    readonly ObdApp app;
    public ObdTests(ObdApp app) { this.app = app; }

    [Fact]
    public void VehicleLine_FromTheVinOfTheEcu()
    {
        app.WaitIdle();
        string st = app.Get("/api/status");
        Assert.Contains("\"vehicle\":\"Volkswagen Jetta VI · 2013 г.\"", st);
        Assert.Contains("\"vin\":\"WVWZZZ16ZDM012345\"", st);
    }

    [Fact]
    public void Errors_ReadsEmissionCodes()
    {
        string text = app.RunCmd("errors", "errors");
        Assert.Contains("\"text\":\"OBD-II · ошибки двигателя (ELM327 WiFi 127.0.0.1:", text);
        Assert.Contains("─── СОХРАНЁННЫЕ ОШИБКИ (2) ───\r\n   P0133\r\n   P0171", text);
        Assert.Contains("─── НЕПОДТВЕРЖДЁННЫЕ (pending) (1) ───\r\n   P0420", text);
    }

    [Fact]
    public void Live_ReadsEngineSensors()
    {
        Assert.Contains("Температура ОЖ:               83 °C", app.RunCmd("live"));
    }

    [Fact]
    public void LiveMonitor_UpdatesEnginePids()
    {
        app.WaitIdle();
        Assert.Contains("\"ok\":true", app.Post("/api/run?cmd=monitor"));
        string live = "";
        for (int i = 0; i < 80 && !live.Contains("\"name\":\"Температура ОЖ\""); i++) { Thread.Sleep(250); live = app.Get("/api/live"); }
        app.Post("/api/stop");
        app.WaitIdle();
        Assert.Contains("{\"name\":\"Температура ОЖ\",\"val\":\"83\",\"unit\":\"°C\"", live);
    }

    [Fact]
    public void Readiness_ShowsMonitorsNotComplete()
    {
        string text = app.RunCmd("obd", "errors");
        Assert.Contains("Катализатор:                  НЕ готов", text);
        Assert.Contains("Итог: 5 из 7 мониторов готовы.", text);
    }

    [Fact]
    public void CatalystTest_StoppedEarly_JudgesTheRecording()
    {
        app.WaitIdle();
        Assert.Contains("\"ok\":true", app.Post("/api/run?cmd=elmcat"));
        Thread.Sleep(6000);
        app.Post("/api/stop");
        app.WaitIdle();
        Assert.Contains("Задний зонд: среднее 0.65 В", app.Out("info"));
    }

    [Fact]
    public void FreezeFrame_ShowsConditionsOfTheCode()
    {
        string text = app.RunCmd("elmfreeze");
        Assert.Contains("Кадр сохранён по ошибке: P0133", text);
        Assert.Contains("Обороты двигателя:            1726 об/мин", text);
    }

    [Fact]
    public void Passport_ReadsVinAndEcuInfo()
    {
        string text = app.RunCmd("passport");
        Assert.Contains("VIN:                        WVWZZZ16ZDM012345", text);
        Assert.Contains("Калибровка ПО (CALID):      03L906023XX12345", text);
    }

    [Fact]
    public void UdsScan_FindsCodesOfAllUnits()
    {
        string text = app.RunCmd("elmscan", "errors");
        Assert.Contains("Ответило блоков: 4 · ошибок всего: 4", text);
        Assert.Contains("─── ABS / ESP · 1K0907379AC ESP MK60EC1  [0x03 · TP2.0] ───\r\n   00287", text);
    }

    [Fact]
    public void HvBattery_WithToyotaChosen_ReadsBlockVoltages()
    {
        app.WaitIdle();
        Assert.Contains("\"ok\":true", app.Post("/api/set?profile=Toyota"));
        string text = app.RunCmd("elmhv");
        Assert.Contains("Блоков прочитано: 14 · суммарно 210.8 В", text);
        Assert.Contains("Блок  5:  14.60 В   ← слабейший", text);
    }
}

// Машина tests/data/obd_silent.txt: двигатель не отвечает на чтение кодов (03 и 07), адаптер говорит NO DATA.
public class ObdSilentApp : ObdApp { public ObdSilentApp() : base("CABLE=0 OBD=tests/data/obd_silent.txt") { } }

public class ObdSilentTests : IClassFixture<ObdSilentApp>
{
    readonly ObdSilentApp app;
    public ObdSilentTests(ObdSilentApp app) { this.app = app; }

    [Fact]
    public void Errors_NoReplyToBothReads_IsReportedNotNoErrors()
    {
        string text = app.RunCmd("errors", "errors");
        Assert.Contains("Не удалось прочитать ошибки (нет ответа авто).", text);
        Assert.DoesNotContain("Ошибок двигателя по OBD нет.", text);
    }
}

// Машина GM tests/data/obd_gm.txt: коробка 7E2 отдаёт коды только на GMLAN $A9 81 12 (UUDT-кадры на 0x5EA).
public class ObdGmApp : ObdApp { public ObdGmApp() : base("CABLE=0 OBD=tests/data/obd_gm.txt") { } }

public class ObdGmTests : IClassFixture<ObdGmApp>
{
    readonly ObdGmApp app;
    public ObdGmTests(ObdGmApp app) { this.app = app; }

    [Fact]
    public void UdsScan_GmBlock_ReadsCodesThroughGmlan()
    {
        Assert.Contains("[0x7E2 · GMLAN] ───\r\n   P0700", app.RunCmd("elmscan", "errors"));
    }
}

// Стирание ошибок по OBD-II: запись со страницы разрешена (testapi=2), подтверждения — в окне программы.
public class ObdWriteApp : ObdApp { public ObdWriteApp() : base("CABLE=0 TESTAPI=2") { } }

public class ObdClearTests : IClassFixture<ObdWriteApp>
{
    readonly ObdWriteApp app;
    public ObdClearTests(ObdWriteApp app) { this.app = app; }

    [Fact]
    public void ClearErrors_Mode04_EmptiesEngineMemory()
    {
        app.WaitIdle();
        Assert.Contains("\"ok\":true", app.Post("/api/run?cmd=clearerr"));
        Assert.Contains("Ошибки стёрты (Mode 04).", Win.ConfirmUntil(app, () => app.Out("errors"), "Ошибки стёрты"));
        app.WaitIdle();
        Assert.DoesNotContain("P0171", app.RunCmd("errors", "errors"));
    }

    [Fact]
    public void UdsClear_ClearsEveryUnitOfTheScan()
    {
        app.RunCmd("elmscan", "errors");
        Assert.Contains("\"ok\":true", app.Post("/api/link?url=http://diagnost/udsclear"));
        Assert.Contains("Готово: 4 из 4.", Win.ConfirmUntil(app, () => app.Out("errors"), "Готово:"));
        app.WaitIdle();
    }
}

// Без ELM327 и без кабеля (EDIABAS есть): в профиле K-line задание K-line отклоняется словами программы.
public class KlineApp : DiagnostApp { public KlineApp() : base("ELM=0 CABLE=0") { } }

public class KlineTests : IClassFixture<KlineApp>
{
    readonly KlineApp app;
    public KlineTests(KlineApp app) { this.app = app; }

    [Fact]
    public void KlineScan_WithoutCable_IsRefused()
    {
        app.WaitIdle();
        Assert.Contains("\"ok\":true", app.Post("/api/set?profile=" + Uri.EscapeDataString("Другая марка — K-line (не BMW)")));
        Assert.Contains("\"vehicle\":\"Другая марка по K-line:", app.Get("/api/status"));
        Assert.Contains("Кабель K-line (K+DCAN / KKL) не обнаружен — подключите его к OBD-разъёму и USB.", app.RunCmd("kline", "errors"));
    }
}

// Ни EDIABAS, ни адаптера: чтение ошибок OBD-II отклоняется словами программы.
public class BareApp : DiagnostApp { public BareApp() : base("EDIABAS=0 ELM=0 CABLE=0") { } }

public class NoAdapterTests : IClassFixture<BareApp>
{
    readonly BareApp app;
    public NoAdapterTests(BareApp app) { this.app = app; }

    [Fact]
    public void Errors_WithoutElm_IsRefused()
    {
        Assert.Contains("OBD-адаптер (ELM327) не подключён — подключите его (USB, Bluetooth или Wi-Fi) и повторите.", app.RunCmd("errors", "errors"));
    }
}

// Активации BMW через EDIABAS (stubs/Ediabas): поиск (op 25) и запуск (op 26) с подтверждением в окне.
public class ActivationTests : IClassFixture<BmwApp>
{
    readonly BmwApp app;
    public ActivationTests(BmwApp app) { this.app = app; }

    [Fact]
    public void Acts_FindsActivationsOfTheCar()
    {
        Assert.Contains("Всего активаций: 6.", app.RunCmd("acts", "test"));   // 5 известных + регулировка DSC как «эксперт»
        Assert.Contains("{\"job\":\"STEUERN_ABBLENDLICHT\",\"shown\":\"Ближний свет\"", app.Get("/api/acts"));
    }

    [Fact]
    public void Act_RunsAndSwitchesOff()
    {
        app.WaitIdle();
        Assert.Contains("\"ok\":true", app.Post("/api/link?url=http://diagnost/act/FRM_70~STEUERN_ABBLENDLICHT"));
        string text = Win.ConfirmUntil(app, () => app.Out("test"), "выключено");
        app.WaitIdle();
        Assert.Contains("STAT_ABBLENDLICHT = 1", text);
        Assert.Contains("✓ выключено (STEUERN_ABBLENDLICHT_AUS).", text);
    }
}
