using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;

partial class BackupApp {

    // ---------- пути и сообщения окна ----------
    const string BIN = @"C:\EDIABAS\Bin";
    const string WRAP = @"C:\EDIABAS\Bin\NET\4.0\apiNET32.dll";
    static readonly string APPDIR;            // задаётся в статическом конструкторе
    static readonly int WM_SHOW_DIAGNOST;     // задаётся в статическом конструкторе
    const int WM_SETREDRAW = 0x000B;

    [DllImport("user32.dll")]
    static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    // ---------- флаги и состояние старта ----------
    volatile bool stop;                       // программа закрывается
    static volatile bool tmStop;              // конец потоков обновления и телеметрии
    volatile bool kmmReady;                   // справочник KMM загружен
    int apiMode;                              // 0 — веб выкл., 1 — чтение, 2 — запись

    // ---------- профили кузова ----------
    Dictionary<string, List<object[]>> profiles;
    List<string> profileOrder;
    Dictionary<string, ModelInfo> models;
    volatile string currentProfile;
    volatile object[][] MODS;                 // блоки текущего профиля: {имя, SGBD, кодируется}
    Dictionary<string, List<CodeFunc>> codemap;

    // ---------- вкладка «Бэкап» ----------
    CheckedListBox clb;
    RoundBtn btnToggle, btnBackup, btnOpen;
    TextBox txtLog;

    // ---------- вкладка «Кодировка» ----------
    ComboBox cmbCodeMod;
    RoundBtn btnCodeRead, btnCodeMap, btnCodePick, btnCodeWrite, btnCompare;
    Label lblCodeMap, lblCodeFile;
    TextBox txtHex;

    // ---------- вкладка опций ----------
    ComboBox cmbOptMod, cmbOptFunc, cmbOptVal;
    RoundBtn btnOptRead, btnOptWrite, btnOptLearn;
    ListBox lstOpt;
    Label lblOptStatus;

    // ---------- вкладка «Тесты» ----------
    ComboBox cmbTestMod, cmbFoundJobs;
    TextBox txtTestKey, txtTestArg;
    RoundBtn btnFindTests, btnRunTest, btnStgReset;
    RichTextBox txtTestLog;

    // ---------- страница СЕРВИС: плитки ----------
    FlowLayoutPanel svcTiles;
    TileBtn btnPlan, btnPassport, btnDpf, btnBattReg, btnLive, btnWakeup, btnKline, btnVo, btnObd;
    TileBtn btnElmScan, btnElmLive, btnElmObd, btnElmCat, btnElmFreeze, btnElmHv;

    // ---------- страница ОШИБКИ ----------
    RichTextBox txtErrors;
    RoundBtn btnErrors;

    // ---------- «Функции» ----------
    DataGridView gridFun;
    ComboBox cmbFunMod, cmbFunVar, cmbFunCat;
    CheckBox chkFunSafe;
    RoundBtn btnFunRead;
    Label lblFunInfo, lblFunStatus;

    // ---------- редактор карты ----------
    ComboBox cmbMapMod;
    TextBox txtMapFilter;
    DataGridView gridMap;
    Label lblMapInfo, lblMapPending;
    RoundBtn btnMapWrite;

    // ---------- ГРАФИКИ ----------
    ScopeView scope;
    CheckedListBox clbTrip;
    ComboBox cmbTripMode, cmbTripPreset;
    Label lblTripStat;

    // ---------- ИИ ДИАГНОСТ ----------
    RichTextBox txtAiChat;
    Label lblAiStatus;
    CheckBox chkAiCtx;

    // ---------- шапка и строка состояния ----------
    Label lblCh, lblVehicle, lblActivity;
    Panel cmbWrap, brandWrap;
    ComboBox cmbChassis, cmbBrand, cmbWait;
    RoundBtn btnStop;
    ProgressBar bar;
    bool hdrInit, hdrMulti;

    // ---------- навигация ----------
    RoundBtn[] navBtns;                       // по кнопке на страницу
    int activePageIdx;
    ToolTip _expTip;

    // ---------- трей ----------
    NotifyIcon tray;
    static NotifyIcon _trayStatic;
    ToolStripMenuItem miWeb, miProbe;
}
