using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

// Задания BMW через EDIABAS (группа svc2): старт и строка авто, бэкап, паспорт, план, VO/FA, CBS, готовность OBD,
// сервис-функции, ТЕСТЫ, история, тема — со страницы (/api) и из окна (xdotool), на машине stubs/Ediabas.
public class ServiceTests : IClassFixture<BmwApp>
{
    const string Vin = "5UXFE43528L012345";
    readonly BmwApp app;
    public ServiceTests(BmwApp app) { this.app = app; }

    [Fact]
    public void Start_NamesVinVoltageEngineAndChassis()
    {
        string st = Win.Until(() => app.Get("/api/status"), s => !s.Contains("\"engine\":null"));
        Assert.Contains("\"vin\":\"" + Vin + "\"", st);
        Assert.Contains("\"volt\":12.6", st);
        Assert.Contains("\"engine\":\"N52", st);
        Assert.Contains("BMW X5 (E70)", System.Text.RegularExpressions.Regex.Unescape(st));
    }

    [Fact]
    public void NewVin_StartsAutomaticBackup()
    {
        Win.Until(() => app.Log(), s => s.Contains("[AUTOBKP] новый VIN " + Vin));
        string dir = Path.Combine(app.Run, "home", "Desktop", "BMW_Backup");
        Win.Until(() => Directory.Exists(dir) ? string.Join(" ", Directory.GetDirectories(dir, Vin + "_*")) : "", s => s.Length > 0);
    }

    [Fact]
    public void Backup_SavesEveryBlockWithCoding()
    {
        string o = app.RunCmd("backup");
        Assert.Contains("Сохранено: 13 из 13", o);
        Assert.Contains("HKL — дверь багажника (HKL_70)   + кодировка", o);
    }

    [Fact]
    public void Backup_UnwrittenFileIsNotCountedAsSaved()
    {
        app.WaitIdle();
        // на месте CAS.txt в папке бэкапа (VIN и минута запуска) стоит каталог — файл блока не записать
        var blocked = new string[2];
        for (int m = 0; m < 2; m++)
        {
            blocked[m] = Path.Combine(app.Run, "home", "Desktop", "BMW_Backup", Vin + "_" + DateTime.Now.AddMinutes(m).ToString("yyyy-MM-dd_HHmm"), "CAS.txt");
            File.Delete(blocked[m]);
            Directory.CreateDirectory(blocked[m]);
        }
        try
        {
            string o = app.RunCmd("backup");
            Assert.Contains("Сохранено: 12 из 13", o);
            Assert.Contains("CAS — доступ / иммобилайзер (CAS) — нет ответа", o);
        }
        finally { foreach (string d in blocked) Directory.Delete(d); }
    }

    [Fact]
    public void Passport_ListsModulesMileageAndEquipment()
    {
        string o = app.RunCmd("passport");
        Assert.Contains("SACHNR HW: 9147215", o);
        Assert.Contains("152,412 км", o);
        Assert.Contains("источник: CAS / C_FA_LESEN", o);
    }

    [Fact]
    public void Plan_RunsPassportMileageAndFaults()
    {
        string o = app.RunCmd("plan");
        Assert.Contains("ШАГ 3/3 — ОШИБКИ", o);
        Assert.Contains("5E20", o);
    }

    [Fact]
    public void Vo_ReadsFactoryOrderFromCas()
    {
        string o = app.RunCmd("vo");
        Assert.Contains("Серия кузова         : E70", o);
        Assert.Contains("ЗАВОДСКИЕ ОПЦИИ (9)", o);
    }

    [Fact]
    public void Cbs_ReadsServiceItemsFromKombi()
    {
        string o = app.RunCmd("cbs");
        Assert.Contains("позиций у этого авто: 4", o);
        Assert.Matches(@"Моторное масло\s+ост\. 1 250 км", o);
        Assert.Contains("до 04.2027", o);
    }

    [Fact]
    public void CbsReset_LowVoltageBlocksTheWrite()
    {
        app.RunCmd("cbs");
        Assert.Contains("\"pending\"", app.Post("/api/link?url=http://diagnost/cbsreset/Oel"));
        Win.Yes(app);
        Assert.Contains("напряжение 12.6 В < 13 — ЗАБЛОКИРОВАНО", Win.Until(() => app.Out("info"), s => s.Contains("ЗАБЛОКИРОВАНО")));
        Assert.DoesNotContain("[CBS] RESET KOMB70", app.Log());
    }

    [Fact]
    public void Readiness_ShowsMonitorsOfTheEngine()
    {
        string o = app.RunCmd("obd", "errors");
        Assert.Matches(@"Улавливание паров \(EVAP\):\s+НЕ готов", o);
        Assert.Contains("4 из 5 мониторов готовы", o);
    }

    [Fact]
    public void ServiceFunctions_FindTheJobOfTheUnit()
    {
        Assert.Contains("\"id\":\"egs-adapt\"", app.Get("/api/svcdefs"));
        Assert.Contains("{\"job\":\"STEUERN_ADAPTIONEN_LOESCHEN\",\"writes\":true}", app.Post("/api/findjobs?mod=EGS&key=ADAPTION"));
    }

    [Fact]
    public void TestsTab_ReadingJobWritesItsResults()
    {
        app.WaitIdle();
        Assert.Contains("\"STAT_LENKWINKEL_WERT\":\"-2.5\"", app.Post("/api/job?sgbd=DSC_87&job=STATUS_LENKWINKEL"));
        Assert.Contains("STAT_LENKWINKEL_WERT = -2.5", app.Out("test"));
    }

    [Fact]
    public void ModuleRestart_UnitWithoutResetJobSaysSo()
    {
        app.WaitIdle();
        Win.Click(app, "ТЕСТЫ");
        Win.Click(app, "ПЕРЕЗАПУСТИТЬ МОДУЛЬ");
        Win.Yes(app);
        Assert.Contains("в CAS нет job'а перезапуска", Win.Until(() => app.Out("test"), s => s.Contains("перезапуска")));
    }

    [Fact]
    public void History_ListsTheCarAndItsOperations()
    {
        string h = Win.Until(() => app.Get("/api/history"), s => s.Contains("\"kind\":\"connect\""));
        Assert.Contains("\"vin\":\"" + Vin + "\"", h);
    }

    [Fact]
    public void Theme_RecoloursWindowAndIsRemembered()
    {
        app.WaitIdle();
        Win.Click(app, "ТЕСТЫ");
        Win.Click(app, ".*СЕРВИС-АДАПТАЦИИ");
        Win.Click(app, "🌓|◐");
        Assert.Contains("theme=dark", Win.Until(() => File.ReadAllText(app.Data("settings.txt")), s => s.Contains("theme=")));
        Thread.Sleep(500);
        Assert.DoesNotContain("[СБОЙ]", app.Log());
    }
}

// Запуск с файлами пользователя (справочник KMM, расшифровка SA) и машиной на зарядном (KL30 13.8 В):
// stubs/start с EDIABAS=0 не кладёт свою машину и заглушку среды — их кладёт сюда тест.
public class SvcApp : DiagnostApp
{
    public SvcApp() : base("ELM=0 EDIABAS=0 TESTAPI=2", delegate(string data)
    {
        File.Copy(Tool.Data("kmm_e70.txt"), Path.Combine(data, "kmm.txt"));
        File.Copy(Tool.Data("sa_codes_e70.txt"), Path.Combine(data, "sa_codes.txt"));
        string run = Path.GetFullPath(Path.Combine(data, "..", "..", "..", ".."));
        File.WriteAllText(Path.Combine(run, "car.txt"), File.ReadAllText(Path.Combine(Root, "stubs", "Ediabas", "diagnost_car.txt"))
            .Replace("STAT_SPANNUNG_KL30_WERT=12.6", "STAT_SPANNUNG_KL30_WERT=13.8"));
        File.Copy(Path.Combine(Root, "004_DS2", "bin", "Debug", "net48", "apiNET32.dll"), Path.Combine(run, "C:\\EDIABAS\\Bin\\NET\\4.0\\apiNET32.dll"));
    })
    { WaitAutoBackup(); }
}

public class ServiceUserDataTests : IClassFixture<SvcApp>
{
    readonly SvcApp app;
    public ServiceUserDataTests(SvcApp app) { this.app = app; }

    [Fact]
    public void AutoProfile_SwitchesToChassisTheAnchorsConfirm()
    {
        app.WaitIdle();
        Assert.Contains("\"ok\":true", app.Post("/api/set?profile=" + Uri.EscapeDataString("Авто")));
        Win.Until(() => app.Log(), s => s.Contains("автопереключение профиля: «Авто» -> «E70"));
        Assert.Contains("\"profile\":\"E70", Win.Until(() => app.Get("/api/status"), s => s.Contains("\"profile\":\"E70")));
    }

    [Fact]
    public void Vo_NamesOptionsFromUserFile()
    {
        Assert.Contains("$205   Автоматическая коробка передач", app.RunCmd("vo"));
    }

    [Fact]
    public void CbsReset_WritesTheFullIntervalToKombi()
    {
        app.RunCmd("cbs");
        app.Post("/api/link?url=http://diagnost/cbsreset/Oel");
        Win.Yes(app);
        Assert.Contains("CBS_RESET принят блоком KOMB70", Win.Until(() => app.Out("info"), s => s.Contains("CBS_RESET")));
        Assert.Contains("[CBS] RESET KOMB70 args=6 param=Oel;100;255;255;25000;7", app.Log());
    }

    [Fact]
    public void ServiceFunction_RunsTheWritingJobAfterConfirm()
    {
        app.WaitIdle();
        app.Post("/api/link?url=http://diagnost/svcrun/EGS~STEUERN_ADAPTIONEN_LOESCHEN");
        Win.Yes(app);
        string o = Win.Until(() => app.Out("info"), s => s.Contains("=== готово ==="));
        Assert.Contains("=== EGS : STEUERN_ADAPTIONEN_LOESCHEN ===", o);
    }
}
