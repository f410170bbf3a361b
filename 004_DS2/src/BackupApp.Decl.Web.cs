using System.Collections.Generic;

// ---- Объявления: веб-сервер и /api/*, ИИ-чат, телеметрия, обновление ----
partial class BackupApp {
    // сервер: журнал отказов, файлы страницы, иконка, команды
    static readonly object _denyLock;          // создаётся в статическом конструкторе
    static string lastDeny;                    // под _denyLock
    static int lastDenyTick;
    static int denySkipped;
    static readonly string[] WEB_FILES;        // статический конструктор
    static byte[] _icoCache;
    List<ApiCmd> apiCmds;                      // null до ApiBuildCmds()

    // /api/status, /api/profiles, /api/set
    volatile int lastOp;
    volatile string webBusyLine;
    volatile bool elmMode;                     // режим OBD-II (ELM327)
    volatile bool elmVoltApprox;
    string vehicleLine;
    const string ElmBrandAuto = "Авто (по VIN)";
    int waitMode = 1;                          // индекс в WAIT_MS: «обычно»
    static readonly int[] WAIT_MS;             // статический конструктор
    volatile DS2.AdapterSnapshot lastSnapshot;
    static volatile string rulesWarn;
    static volatile string rulesNotice;
    volatile string pinnedId;                  // null — авто
    string kklPort;

    // /api/errors, /api/fault
    List<ScanRow> prevScan;
    string prevScanStamp;
    string lastScanStamp;
    List<string> lastDupes;
    Dictionary<string, FaultEntry> faultDb;    // null до EnsureFaultDb()

    // /api/acts
    volatile List<ActInfo> lastActs;
    string lastActsStamp;

    // /api/live
    volatile List<LiveVal> lastLive;
    string lastLiveKind;                       // "mon" / "snap"
    int lastLiveCycle;
    string lastLiveStamp;

    // графики (поездка)
    int tripMode;
    int tripPreset;
    volatile bool tripRun;
    const int TM_BATCH = 100;                  // событий в одном POST

    // /api/fun
    List<FuncVar> funVars;

    // ИИ-чат
    volatile bool aiBusy;
    List<string[]> aiHist = new List<string[]>();   // {роль, текст}
    string aiKey;

    // телеметрия
    const int TM_PERIOD_S = 300;               // период отправки, с
    static readonly object tmLock;             // статический конструктор
    const string AiPublicToken = "diagnost-public";
    const int AiPort = 443;

    // самообновление
    const int UPD_FIRST_DELAY_S = 90;
    const int UPD_PERIOD_S = 21600;            // раз в 6 часов
    const int UPD_MAX_BYTES = 64 * 1024 * 1024;
    const string UPD_MODULUS = "";             // ключ владельца; пусто — подпись не сходится никогда
    const string UPD_EXPONENT = "AQAB";
    static volatile bool updPending;
}
