using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

partial class BackupApp {
    // ---------- цикл операций: блокировки и состояние адаптера ----------
    readonly object _apiLock = new object();   // одна сессия EDIABAS на всех
    readonly object _busyLock = new object();  // проверка-и-установка busy
    volatile bool ediabasInit;
    volatile bool probePaused;
    volatile bool lastEdiabas, lastCable, lastComm;
    double lastVolt = -1, lastIgn = -1;        // -1 = неизвестно
    volatile int bmwProbeComm;                 // 0 нет пробы, 1 ответил, 2 молчит
    double bmwProbeVolt, bmwProbeIgn;
    volatile string bmwProbeId;                // "net:<ip>" / "ftdi:<COM>"
    static bool tmEdiabasSaid;
    static string tmAdapter;

    // ---------- транспорт / кабель / напряжение / двигатель / VIN ----------
    volatile TransportMode transport;
    string cablePort;
    string enetAdapterIp;
    string lastGoodProbe;
    int commProbeTick, gmProbeTick;
    int noCommTicks, reinitTries, voltRetryTick;
    bool prevFtdi;
    bool vinTried, engineTried, voltSrcTried, set0Dumped;
    string voltSgbd, voltJob, voltRes;
    volatile string detectedEngine, engineSgbd;
    static readonly string[] VoltJobs;         // таблицы — в статическом конструкторе
    static readonly string[] VoltModHints;
    static readonly string[] VoltStrong;
    static readonly string[] VoltBad;
    static readonly string[] EngineSgbds;
    static readonly string[] VinJobs;

    // ---------- профиль / кузов ----------
    volatile string pendingAutoProfile;
    bool suppressProfile;
    static readonly Dictionary<string, string[]> ChassisAnchorsBase;
    bool chassisChecked;
    string chassisAnchorWhy;
    volatile string mismatchCode;

    // ---------- шапка: марка, цвет ----------
    volatile string elmBrandManual;            // null = марка по VIN
    static readonly string[] ElmBrands;
    static readonly Color CGreen;

    // ---------- журнал и окна вывода ----------
    static string _logFile;
    static readonly object _logLock;
    readonly Dictionary<string, Font> _styleFonts = new Dictionary<string, Font>();
    List<LinkRange> linkRanges = new List<LinkRange>(), linkRangesTest = new List<LinkRange>();
    List<StyleRange> styleRangesTest = new List<StyleRange>();

    // ---------- трей ----------
    bool trayExit;
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int RegisterWindowMessage(string lpString);

    // ---------- веб-сервер ----------
    int webPort;
    volatile bool webRun;
    volatile string webToken;
    volatile int lastWebPoll;                  // Environment.TickCount
    static DateTime _webSpawned;
    static readonly string[] WEB_CHROMIUM;
    static readonly string[] WEB_TITLES;
    static readonly Regex WEB_TITLE_VER;
    static readonly string[] WEB_API;
    static readonly string[] WEB_POST;
    static readonly string[] WEB_BODY_FIELDS;
    static readonly Dictionary<string, int> tmSeen;   // под tmLock

    // ---------- пробег ----------
    static readonly string[] MileageJobs;
    static readonly string[] MileageHints;

    // ---------- живые данные ----------
    static readonly string[][] LiveMap;        // {фрагмент, подпись, ед., приоритет}

    // ---------- функции / карта ----------
    string mapFilter = "";
    List<CBlk> editBlks;
    string editName;
    string funLoadedSgbd, funLoadedChassis;
    static readonly string[] FUN_CATS;
    static readonly Dictionary<string, string> FDB_ALIAS;

    // ---------- условия ошибки (UW) ----------
    static readonly string[][] UwMap;          // {фрагмент, подпись, ед.}
    static readonly Dictionary<string, string[]> UwLabels;
    static readonly Regex UwNum;

    // ---------- графики и прочие таблицы ----------
    static readonly string[][] TripPresetKeys;
    static readonly string[] WAIT_NAMES;
    static readonly string[] CbsJobs;
}
