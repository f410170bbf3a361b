using System;
using System.Collections.Generic;

partial class BackupApp {
    // ---------- оп. 3: чтение кодировки ----------
    string codeReadSgbd;
    string codeReadFriendly;
    const int FRM_LAMP_ADDR = 0x3400;          // блок проверки ламп FRM, 16 байт

    // ---------- карта NcsDummy на вкладке кодировки ----------
    List<CBlk> mapBlks;
    List<CFn> mapFns;                          // null/пусто = карты нет
    string mapName;

    // ---------- оп. 4: запись из .cod ----------
    string codeWriteFile;
    Dictionary<string, string> cwJobCache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // ---------- вкладка «Опции», оп. 8/9 ----------
    string optSgbd;
    List<CodeFunc> optFuncChoices = new List<CodeFunc>();
    CodeFunc optWriteFunc;
    OptState optWriteState;
    const string MAP_OTHER = "(другое)";       // байты не совпали ни с одним состоянием

    // ---------- вкладка «Функции» ----------
    const string MAP_KEEP = "(не менять)";
    string funFilter = "";                     // поиск, в верхнем регистре
    bool funBuilding;
    List<CFn> editFns;
    Dictionary<CBlk, byte[]> mapBlockCur = new Dictionary<CBlk, byte[]>();
    Dictionary<CFn, CVal> mapPending = new Dictionary<CFn, CVal>();

    // ---------- оп. 17: DPF ----------
    static readonly string[] DpfJobs;          // таблицы — в статическом конструкторе
    static readonly string[] DpfModHints;

    // ---------- встроенный пакет баз (app.data.bin) ----------
    const string PACK_KEY = null;   // ключа здесь нет: ресурса app.data.bin в сборке нет, PackLoad обходится без него
    static Dictionary<string, byte[]> _pack;   // null = ещё не загружен
    static readonly object _packLock;
}
