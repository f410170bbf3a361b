using System.Collections.Generic;
using System.Drawing;

// ---- Объявления: сервисные операции (бэкап, CBS, тесты, пробег, VO, сон, живые данные) ----
partial class BackupApp {
    // общее: цвета (статический конструктор)
    static readonly Color CAccent;
    static readonly Color CRed;

    // бэкап (op 1)
    readonly List<object[]> reqMods = new List<object[]>();
    string lastDir = "";

    // СЕРВИС / ТО: таблицы и кэши
    static readonly string[] CbsModHints;
    static readonly Dictionary<string, string> CbsRu;
    readonly Dictionary<string, HashSet<string>> _jobsCache = new Dictionary<string, HashSet<string>>(System.StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, int> _svcKindCache = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, CbsTable> _cbsTableCache = new Dictionary<string, CbsTable>(System.StringComparer.OrdinalIgnoreCase);
    readonly Dictionary<string, string[][]> _argCache = new Dictionary<string, string[][]>(System.StringComparer.OrdinalIgnoreCase);
    List<ScanRow> lastScan;                    // null до первого опроса ошибок

    // ТЕСТЫ (op 6 / 7 / 18)
    string testSgbd;
    string testJob;
    string testArg = "";
    string testKey = "";
    bool testOutInfo;
    static readonly string[][] SvcDefs;

    // пробег
    static readonly string[] MileageFields;

    // ошибки (ОШИБКИ / ПЛАН)
    readonly List<StyleRange> styleRanges = new List<StyleRange>();

    // готовность OBD (op 23)
    static readonly string[] ReadinessJobs;
    static readonly string[][] ReadyMon;

    // комплектация VO/FA
    static readonly string[] VoJobs;
    static readonly string[] VoModHints;
    bool faPacked;
    Dictionary<string, string> saCodes;        // null до EnsureSaCodes()

    // сон / пробуждение (op 10)
    static readonly string[] WAKE_JOB_KEYS;
    static readonly string[] WAKE_JOB_SKIP;
    static readonly Dictionary<string, string> WAKE_FRIENDLY;
    static readonly HashSet<string> WAKE_BUS_ONLY;

    // живые данные и запись поездки
    static readonly string[] LiveEngineJobs;
    static readonly string[] LiveChassisJobs;
    static readonly string[] LiveTransJobs;
    volatile bool liveMonRun;
    readonly object tripLock = new object();
    readonly HashSet<string> tripChecked = new HashSet<string>();                   // под tripLock
    readonly Dictionary<string, string[]> tripKeyJob = new Dictionary<string, string[]>();  // метка → {sgbd, job}
    readonly Dictionary<string, int> tripKeyPrio = new Dictionary<string, int>();
    readonly Dictionary<string, string> tripKeyUnit = new Dictionary<string, string>();
}
