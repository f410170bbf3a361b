using System;
using System.Collections.Generic;

partial class BackupApp {
    // ---------- поиск адаптера ELM (ElmDetectTick, поток цикла) ----------
    Elm327 elm;                                // null = адаптера нет
    string elmComPort;                         // PortTag: "COM3", "BLE …", "J2534 …", "WiFi …"
    string elmVer;
    int elmProbeTick;                          // круговой перебор кандидатов
    int foreignProbeTick;                      // при K+DCAN — чужие адаптеры раз в 10 тиков
    int ftdiElmProbeTick;                      // adapterTick последней ELM-пробы FTDI
    int adapterTick;                           // счётчик AdapterTick
    int elmWifiReconTick;

    // ---------- Wi-Fi: энергосбережение ----------
    volatile bool wifiPowerBusy;               // сбрасывается в пуле потоков
    volatile bool wifiPowerFixed;
    volatile string localWarn;                 // "warn" в /status, если нет rulesWarn

    // ---------- напряжение и машина через ELM (ElmProbe) ----------
    int ecuVoltState;                          // 0 не решено, 1 PID 42, 2 PID 42 отброшен
    int ecuVoltFails;
    double atrvOffset;                         // ЭБУ минус ATRV
    bool atrvOffsetKnown;
    int elmNoCarTicks;
    int elmIdleNoCar;

    // ---------- режим OBD-II в интерфейсе (поток окна) ----------
    bool elmUiOn;
    string elmWelcomedTag;                     // порт, для которого уже было приветствие

    // ---------- OBD-II: таблицы и СТОП ----------
    const int CatTestSec = 120;                // тест катализатора: минута ХХ + минута 2000–2500
    static readonly object[][] ObdLivePids;    // таблицы — в статическом конструкторе
    static readonly string[] ReadyMonSpark;
    static readonly string[] ReadyMonDiesel;
    static readonly string[] ElmProtoNames;
    volatile bool scanStop;                    // СТОП от окна, опрашивают рабочие циклы

    // ---------- скан UDS / TP2.0 ----------
    bool udsSweepReq;
    string udsBrand;
    bool udsIs29;
    CanBus udsHsBus;
    bool udsHdrDirty;
    bool udsRawUsed;
    readonly List<string> udsTp20Quiet = new List<string>();
    List<UdsHit> lastUds;
    static readonly int[] TP20_ADDR;

    // ---------- K-line ----------
    const string KlProfile = "Другая марка — K-line (не BMW)";
    bool klDeepReq;
    List<KlHit> lastKline;
    static readonly byte[] KlSlowCandidates;
    static readonly byte[] KlVagAddrs;
    static readonly int[] KlVagBauds;
    static readonly byte[] KlSsmDst;
    bool klUiInit, klUiKl, klUiCable, klUiComm, klUiElm, klUiEd;   // прошлые входы ApplyKlUiCore
    AdapterKind klUiKind;

    // ---------- активации ----------
    static readonly string[][] ACT_DICT;
    static readonly string[][] ACT_QUAL;
    static readonly string[][] ARG_RU;
    static readonly string[] ResetJobs;
    string actSgbd, actJob;
    string actArg;
    int actDuration;                           // секунды удержания
    volatile bool actStopReq;
}
