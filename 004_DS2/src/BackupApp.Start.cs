using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

// ---- Окно: сборка шапки, навигации и страниц, восстановление настроек, запуск фоновых потоков ----
internal partial class BackupApp : Form
{
    const string E70Profile = "E70 — BMW X5 (2006–2013)";
    Panel[] pages;         // страницы навигации: 0 СЕРВИС, 1 ОШИБКИ, 2 ТЕСТЫ, 3 КОДИРОВАНИЕ, 4 ГРАФИКИ, 5 ИИ ДИАГНОСТ

    public BackupApp()
    {
        uiThreadId = Thread.CurrentThread.ManagedThreadId;
        th = SetGet("theme", "light") == "dark" ? Theme.Dark : Theme.Light;
        try { using (Graphics g = Graphics.FromHwnd(IntPtr.Zero)) Dpi.S = g.DpiX / 96f; } catch { }
        Text = "Diagnost.net " + AppVer();
        try { byte[] ib = IcoBytes(); Icon ico = ib != null ? new Icon(new MemoryStream(ib)) : ExeIcon(); if (ico != null) Icon = ico; } catch { }
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(Dpi.I(1280), Dpi.I(820));
        MinimumSize = new Size(Dpi.I(980), Dpi.I(640));
        Font = new Font(Fx.UI, 9.5f);
        BackColor = th.Bg; ForeColor = th.Text;
        _expTip = new ToolTip();

        // ---------- настройки (те же ключи, что пишет SetPut) ----------
        int n;
        if (int.TryParse(SetGet("waitmode", "1"), out n) && n >= 0 && n < WAIT_MS.Length) waitMode = n;
        string ad = SetGet("adapter", "auto");
        pinnedId = (ad.Length == 0 || string.Equals(ad, "auto", StringComparison.OrdinalIgnoreCase)) ? null : ad;
        kklPort = SetGet("kkl", null);
        if (int.TryParse(SetGet("testapi", "0"), out n) && n >= 0 && n <= 2) apiMode = n;

        // ---------- профили кузова ----------
        profiles = new Dictionary<string, List<object[]>>();
        profileOrder = new List<string>();
        models = new Dictionary<string, ModelInfo>(StringComparer.OrdinalIgnoreCase);
        profiles["Авто"] = DefaultE70(); profileOrder.Add("Авто");
        models["Авто"] = new ModelInfo { code = "Авто" };
        profiles[E70Profile] = DefaultE70(); profileOrder.Add(E70Profile);
        models["E70"] = new ModelInfo { code = "E70", make = "BMW", model = "X5", body = "внедорожник", years = "2006–2013", engines = { new EngMap { key = "MSV70", name = "N52 (3.0 бензин, DME MSV70)" } } };
        profiles[KlProfile] = new List<object[]>(); profileOrder.Add(KlProfile);
        string cur = SetGet("profile", E70Profile);
        if (!profiles.ContainsKey(cur)) cur = E70Profile;
        currentProfile = cur;
        MODS = profiles[cur].ToArray();
        transport = TransportForChassis(ChassisCodeOf(cur));
        codemap = ReadCodeMap();

        // ---------- окно ----------
        SuspendLayout();
        Panel content = new Panel { Dock = DockStyle.Fill };
        pages = new Panel[6];
        for (int i = 0; i < pages.Length; i++) { pages[i] = new Panel { Dock = DockStyle.Fill, Visible = false }; content.Controls.Add(pages[i]); }
        BuildServicePage(pages[0]);
        BuildErrorsPage(pages[1]);
        BuildTestsTab(pages[2]);
        BuildCodingPage(pages[3]);
        BuildTripPage(pages[4]);
        BuildAiPage(pages[5]);
        Controls.Add(content);
        Controls.Add(BuildStatusRow());
        Controls.Add(BuildNav());
        Controls.Add(BuildHeader());
        Shown += OnFormShown;
        Resize += OnFormResize;
        FormClosing += OnFormClosing;
        // рабочий цикл — когда у окна уже есть дескриптор (Ui шлёт через BeginInvoke)
        Load += delegate { new Thread(EdiabasLoop) { IsBackground = true, Name = "ediabas" }.Start(); };
        ResumeLayout();
        // дескриптор окна — до первого BeginInvoke (его шлёт ItemCheck списка бэкапа при заполнении в ApplyProfile)
        CreateHandle();

        ApplyTheme(this);
        suppressProfile = true;
        cmbChassis.SelectedItem = cur;
        suppressProfile = false;
        ApplyProfile(cur);
        ShowPage(0);
        ApiBuildCmds();
        if (apiMode > 0) WebOpen(apiMode);
        TrayInit();

        // телеметрия: первая отправка через TM_FIRST_DELAY_S, затем раз в TM_PERIOD_S
        new Thread(delegate()
        {
            for (int i = 0; i < TM_FIRST_DELAY_S * 10 && !tmStop; i++) Thread.Sleep(100);
            while (!tmStop)
            {
                try { TmFlush(); } catch (Exception ex) { FLog("[ТЕЛЕМЕТРИЯ] " + ex.Message); }
                for (int i = 0; i < TM_PERIOD_S * 10 && !tmStop; i++) Thread.Sleep(100);
            }
        }) { IsBackground = true, Name = "telemetry" }.Start();
        // справочник KMM — в фоне, проверка якорей ждёт kmmReady
        new Thread(delegate()
        {
            try { KmmLoad(); } catch (Exception ex) { FLog("[KMM] справочник не загружен: " + ex.Message); }
        }) { IsBackground = true, Name = "kmm" }.Start();
    }

    // ---------- шапка: кузов / марка, строка авто, кнопки ----------
    Panel BuildHeader()
    {
        Panel hdr = new Panel { Dock = DockStyle.Top, Height = Dpi.I(64) };
        lblCh = new Label { Text = "Кузов", AutoSize = true, Font = new Font(Fx.UI_SB, 10f, FontStyle.Bold) };
        lblCh.Tag = "dim";
        cmbChassis = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = new Font(Fx.UI, 10f) };
        foreach (string p in profileOrder) cmbChassis.Items.Add(p);
        cmbChassis.SelectedIndexChanged += OnChassisChanged;
        cmbWrap = new Panel { Size = new Size(Dpi.I(280), cmbChassis.PreferredHeight) };
        cmbWrap.Controls.Add(cmbChassis);
        cmbBrand = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = new Font(Fx.UI, 10f) };
        cmbBrand.Items.Add(ElmBrandAuto);
        foreach (string b in ElmBrands) cmbBrand.Items.Add(b);
        cmbBrand.SelectedIndex = 0;
        cmbBrand.SelectedIndexChanged += OnBrandChanged;
        brandWrap = new Panel { Size = new Size(Dpi.I(220), cmbBrand.PreferredHeight), Visible = false };
        brandWrap.Controls.Add(cmbBrand);
        lblVehicle = new Label { AutoSize = false, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(Fx.UI, 10f) };

        hdrBtns = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, Padding = new Padding(0, Dpi.I(12), Dpi.I(10), 0) };
        RoundBtn bTheme = MkOutline(Fx.Ico("🌓", "◐"), 38); bTheme.Width = 46; bTheme.Click += OnThemeClick;
        _expTip.SetToolTip(bTheme, "Светлая / тёмная тема");
        RoundBtn bDetect = MkOutline("Обновить", 38); bDetect.Width = 112; bDetect.Click += OnDetectClick;
        btnStop = Mk("СТОП", CRed, 38); btnStop.Width = 90; btnStop.Enabled = false; btnStop.Click += OnStopClick;
        RoundBtn bLogs = MkOutline("Логи", 38); bLogs.Width = 80; bLogs.Click += OnLogsClick;
        RoundBtn bHist = MkOutline("История", 38); bHist.Width = 100; bHist.Click += OnHistoryClick;
        foreach (RoundBtn b in new RoundBtn[] { bTheme, bDetect, btnStop, bLogs, bHist }) { b.Margin = new Padding(Dpi.I(6), 0, 0, 0); hdrBtns.Controls.Add(b); }

        hdr.Controls.Add(lblVehicle); hdr.Controls.Add(lblCh); hdr.Controls.Add(cmbWrap); hdr.Controls.Add(brandWrap); hdr.Controls.Add(hdrBtns);
        hdr.Resize += OnHeaderResize;
        return hdr;
    }

    // ---------- кнопки страниц ----------
    Panel BuildNav()
    {
        FlowLayoutPanel nav = new FlowLayoutPanel { Dock = DockStyle.Top, Height = Dpi.I(52), WrapContents = false, Padding = new Padding(Dpi.I(12), Dpi.I(6), 0, 0) };
        string[] titles = { "СЕРВИС", "ОШИБКИ", "ТЕСТЫ", "КОДИРОВАНИЕ", "ГРАФИКИ", "ИИ ДИАГНОСТ" };
        navBtns = new RoundBtn[titles.Length];
        for (int i = 0; i < titles.Length; i++)
        {
            int k = i;
            navBtns[i] = MkOutline(titles[i], 38);
            navBtns[i].Width = 150; navBtns[i].BackColor = CAccent; navBtns[i].Margin = new Padding(0, 0, Dpi.I(6), 0);
            navBtns[i].Click += delegate { ShowPage(k); };
            nav.Controls.Add(navBtns[i]);
        }
        return nav;
    }

    // Показать страницу idx; её кнопка — залитая, остальные — контур.
    void ShowPage(int idx)
    {
        for (int i = 0; i < pages.Length; i++)
        {
            pages[i].Visible = i == idx;
            navBtns[i].Outline = i != idx;
            navBtns[i].Invalidate();
        }
        activePageIdx = idx;
    }

    // ---------- строка состояния (внизу) ----------
    Panel BuildStatusRow()
    {
        FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = Dpi.I(40), WrapContents = false, Padding = new Padding(Dpi.I(12), Dpi.I(6), 0, 0) };
        lblActivity = new Label { AutoSize = false, Width = Dpi.I(360), Height = Dpi.I(24), TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        bar = new ProgressBar { Width = Dpi.I(200), Height = Dpi.I(14), Margin = new Padding(Dpi.I(6), Dpi.I(6), Dpi.I(12), 0) };
        cmbWait = new ComboBox { Width = Dpi.I(260), DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
        cmbWait.Items.AddRange(WAIT_NAMES);
        cmbWait.SelectedIndex = waitMode;
        cmbWait.SelectedIndexChanged += delegate
        {
            if (cmbWait.SelectedIndex < 0) return;
            waitMode = cmbWait.SelectedIndex;
            SetPut("waitmode", waitMode.ToString());
        };
        lblStatus = new Label { AutoSize = true, Margin = new Padding(Dpi.I(14), Dpi.I(5), 0, 0) };
        row.Controls.Add(lblActivity); row.Controls.Add(bar); row.Controls.Add(cmbWait); row.Controls.Add(lblStatus);
        return row;
    }

    RichTextBox OutBox()
    {
        return new RichTextBox { ReadOnly = true, ScrollBars = RichTextBoxScrollBars.Vertical, BackColor = th.Field, ForeColor = th.FieldText,
                                 BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 10f), DetectUrls = false };
    }

    // ---------- 0: СЕРВИС — плитки и консоль «ИНФО» ----------
    void BuildServicePage(Panel p)
    {
        svcTiles = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(Dpi.I(14), Dpi.I(12), Dpi.I(4), Dpi.I(2)) };
        btnPlan = Tile(Fx.Ico("📋", "≡"), "ПЛАН ОБСЛУЖИВАНИЯ", StartPlan);
        btnPassport = Tile(Fx.Ico("🪪", "#"), "ПАСПОРТ АВТО", delegate { if (elmMode) StartElmPassport(); else StartPassport(); });
        btnCbs = Tile(Fx.Ico("🛢", "○"), "СЕРВИС-ИНТЕРВАЛЫ (CBS)", StartCbs);
        btnDpf = Tile(Fx.Ico("💨", "≈"), "САЖЕВЫЙ ФИЛЬТР", StartDpf);
        btnBattReg = Tile(Fx.Ico("🔋", "+"), "РЕГИСТРАЦИЯ АКБ", PresetBattReg);
        btnLive = Tile(Fx.Ico("📈", "~"), "ЖИВЫЕ ДАННЫЕ", StartLive);
        btnWakeup = Tile(Fx.Ico("🌙", "z"), "НЕ ЗАСЫПАЕТ / РАЗРЯД", StartWakeup);
        btnKline = Tile(Fx.Ico("🔌", "K"), "K-LINE", delegate { StartKlineScan(false); });
        btnVo = Tile(Fx.Ico("🏷", "VO"), "КОМПЛЕКТАЦИЯ (VO)", StartVo);
        btnObd = Tile(Fx.Ico("✅", "OBD"), "ГОТОВНОСТЬ OBD", StartReadiness);
        foreach (TileBtn t in new TileBtn[] { btnPlan, btnPassport, btnCbs, btnDpf, btnBattReg, btnLive, btnWakeup, btnKline, btnVo, btnObd }) svcTiles.Controls.Add(t);
        txtInfo = OutBox();
        txtInfo.MouseClick += InfoMouseClick; txtInfo.MouseMove += InfoMouseMove;
        Panel box = WithExportIcon(txtInfo);
        box.Padding = new Padding(Dpi.I(14), 0, Dpi.I(14), Dpi.I(12));
        p.Controls.Add(box);
        p.Controls.Add(svcTiles);
    }

    // ---------- 1: ОШИБКИ ----------
    void BuildErrorsPage(Panel p)
    {
        FlowLayoutPanel row = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(Dpi.I(14), Dpi.I(12), 0, Dpi.I(8)) };
        btnErrors = Mk("ЧИТАТЬ ОШИБКИ", CAccent, 40); btnErrors.Width = 230;
        btnErrors.Click += delegate { Start(2); };
        RoundBtn erase = MkOutline("СТЕРЕТЬ ОШИБКИ", 40); erase.Width = 210; erase.OutlineColor = CRed; erase.Tag = null;
        erase.Margin = new Padding(Dpi.I(12), 0, 0, 0);
        erase.Click += delegate { StartClear(); };
        row.Controls.Add(btnErrors); row.Controls.Add(erase);
        txtErrors = OutBox();
        txtErrors.MouseClick += ErrorsMouseClick; txtErrors.MouseMove += ErrorsMouseMove;
        Panel box = WithExportIcon(txtErrors);
        box.Padding = new Padding(Dpi.I(14), 0, Dpi.I(14), Dpi.I(12));
        p.Controls.Add(box);
        p.Controls.Add(row);
    }

    // ---------- 3: КОДИРОВАНИЕ — «Функции», «Кодировка», опции, бэкап ----------
    void BuildCodingPage(Panel p)
    {
        TabControl tabs = new TabControl { Dock = DockStyle.Fill, Font = new Font(Fx.UI, 10f) };
        TabPage tFun = new TabPage("Функции"), tCode = new TabPage("Кодировка"), tOpt = new TabPage("Опции"), tBak = new TabPage("Резервная копия");
        BuildFunTab(tFun);
        BuildCodeTab(tCode);
        BuildOptTab(tOpt);
        BuildBackupTab(tBak);
        tabs.TabPages.AddRange(new TabPage[] { tFun, tCode, tOpt, tBak });
        p.Controls.Add(tabs);
    }

    void BuildFunTab(TabPage t)
    {
        FlowLayoutPanel top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(Dpi.I(12), Dpi.I(10), 0, 0) };
        Label lm = new Label { Text = "Блок:", AutoSize = true, Margin = new Padding(0, Dpi.I(9), Dpi.I(6), 0) }; lm.Tag = "dim";
        cmbFunMod = new ComboBox { Width = Dpi.I(280), DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
        cmbFunMod.SelectedIndexChanged += delegate { LoadFunModule(); };
        cmbFunVar = new ComboBox { Width = Dpi.I(220), DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Enabled = false };
        btnFunRead = Mk("СЧИТАТЬ", CAccent, 34); btnFunRead.Width = 130; btnFunRead.Margin = new Padding(Dpi.I(12), 0, 0, 0);
        btnFunRead.Click += delegate { StartFunRead(); };
        top.Controls.Add(lm); top.Controls.Add(cmbFunMod); top.Controls.Add(cmbFunVar); top.Controls.Add(btnFunRead);

        FlowLayoutPanel flt = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(Dpi.I(12), Dpi.I(6), 0, Dpi.I(4)) };
        cmbFunCat = new ComboBox { Width = Dpi.I(180), DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
        cmbFunCat.Items.AddRange(FUN_CATS);
        cmbFunCat.SelectedIndex = 0;
        cmbFunCat.SelectedIndexChanged += delegate { RefreshFunList(); };
        chkFunSafe = new CheckBox { Text = "только безопасные", AutoSize = true, Margin = new Padding(Dpi.I(12), Dpi.I(5), 0, 0) };
        chkFunSafe.CheckedChanged += delegate { RefreshFunList(); };
        Label lf = new Label { Text = "поиск:", AutoSize = true, Margin = new Padding(Dpi.I(12), Dpi.I(7), Dpi.I(4), 0) }; lf.Tag = "dim";
        TextBox txtFunFilter = new TextBox { Width = Dpi.I(200), BorderStyle = BorderStyle.FixedSingle };
        txtFunFilter.TextChanged += delegate { funFilter = txtFunFilter.Text.Trim().ToUpper(); RefreshFunList(); };
        flt.Controls.Add(cmbFunCat); flt.Controls.Add(chkFunSafe); flt.Controls.Add(lf); flt.Controls.Add(txtFunFilter);

        lblFunInfo = new Label { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(Dpi.I(12), Dpi.I(2), 0, Dpi.I(4)), Text = "Выберите блок и нажмите «СЧИТАТЬ» — функции покажут текущие значения." };
        lblFunInfo.Tag = "dim";

        gridFun = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, AllowUserToResizeRows = false,
                                     RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BorderStyle = BorderStyle.None };
        gridFun.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Функция", ReadOnly = true, FillWeight = 55 });
        gridFun.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Новое значение", FillWeight = 25 });
        gridFun.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Сейчас", ReadOnly = true, FillWeight = 20 });
        gridFun.CellValueChanged += FunCellChanged;
        gridFun.CurrentCellDirtyStateChanged += delegate { if (gridFun.IsCurrentCellDirty) gridFun.CommitEdit(DataGridViewDataErrorContexts.Commit); };

        FlowLayoutPanel bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(Dpi.I(12), Dpi.I(8), 0, Dpi.I(8)) };
        btnMapWrite = Mk("ЗАПИСАТЬ ИЗМЕНЕНИЯ", CRed, 36); btnMapWrite.Width = 220;
        btnMapWrite.Click += delegate { StartFunWrite(); };
        RoundBtn preview = MkOutline("ПРЕДПРОСМОТР", 36); preview.Width = 160; preview.Margin = new Padding(Dpi.I(12), 0, 0, 0);
        preview.Click += delegate { ShowFunDryRun(); };
        lblMapPending = new Label { Text = "изменений: 0", AutoSize = true, Margin = new Padding(Dpi.I(12), Dpi.I(10), 0, 0) };
        lblMapPending.Tag = "dim";
        lblFunStatus = new Label { AutoSize = true, Margin = new Padding(Dpi.I(12), Dpi.I(10), 0, 0) };
        bottom.Controls.Add(btnMapWrite); bottom.Controls.Add(preview); bottom.Controls.Add(lblMapPending); bottom.Controls.Add(lblFunStatus);

        t.Controls.Add(gridFun); t.Controls.Add(bottom); t.Controls.Add(lblFunInfo); t.Controls.Add(flt); t.Controls.Add(top);
    }

    // ---------- 4: ГРАФИКИ ----------
    void BuildTripPage(Panel p)
    {
        Panel left = new Panel { Dock = DockStyle.Left, Width = Dpi.I(320), Padding = new Padding(Dpi.I(12)) };
        cmbTripPreset = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
        cmbTripPreset.Items.AddRange(new object[] { "Набор: свой выбор", "Набор: двигатель", "Набор: колёса и скорость" });
        cmbTripPreset.SelectedIndex = tripPreset;
        cmbTripPreset.SelectedIndexChanged += delegate { if (cmbTripPreset.SelectedIndex < 0) return; tripPreset = cmbTripPreset.SelectedIndex; ApplyTripPreset(tripPreset); };
        cmbTripMode = new ComboBox { Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat };
        cmbTripMode.Items.AddRange(new object[] { "Опрос: быстро", "Опрос: обычно", "Опрос: редко (долгая запись)" });
        cmbTripMode.SelectedIndex = tripMode;
        cmbTripMode.SelectedIndexChanged += delegate { if (cmbTripMode.SelectedIndex >= 0) tripMode = cmbTripMode.SelectedIndex; };
        clbTrip = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false, BorderStyle = BorderStyle.FixedSingle };
        clbTrip.ItemCheck += delegate(object s, ItemCheckEventArgs e)
        {
            string nm = clbTrip.Items[e.Index].ToString();
            bool on = e.NewValue == CheckState.Checked;
            if (scope != null) scope.SetVisible(nm, on);
            lock (tripLock) { if (on) tripChecked.Add(nm); else tripChecked.Remove(nm); }
        };
        FlowLayoutPanel btns = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, Dpi.I(8), 0, 0) };
        RoundBtn bRun = Mk(Fx.Ico(Fx.IC_PLAY, Fx.IC_PLAY_FB) + " НАЧАТЬ ЗАПИСЬ", CAccent, 36); bRun.Width = 170;
        bRun.Click += delegate { StartTrip(); };
        RoundBtn bStop = MkOutline("■ СТОП", 36); bStop.Width = 110; bStop.Margin = new Padding(Dpi.I(8), 0, 0, 0);
        bStop.Click += delegate { tripRun = false; };
        RoundBtn bOpen = MkOutline("Открыть сохранённый лог…", 36); bOpen.Width = 288; bOpen.Margin = new Padding(0, Dpi.I(8), 0, 0);
        bOpen.Click += delegate
        {
            using (OpenFileDialog d = new OpenFileDialog { Filter = "Запись графика (*.csv)|*.csv|Все файлы|*.*" })
            {
                string dir = Path.Combine(DesktopRoot(), "graphs");
                if (Directory.Exists(dir)) d.InitialDirectory = dir;
                if (d.ShowDialog(this) == DialogResult.OK) LoadTripCsv(d.FileName);
            }
        };
        btns.Controls.Add(bRun); btns.Controls.Add(bStop); btns.Controls.Add(bOpen);
        lblTripStat = new Label { Dock = DockStyle.Bottom, AutoSize = true, Padding = new Padding(0, Dpi.I(6), 0, 0), Text = "запись не идёт" };
        lblTripStat.Tag = "dim";
        left.Controls.Add(clbTrip); left.Controls.Add(lblTripStat); left.Controls.Add(btns); left.Controls.Add(cmbTripMode); left.Controls.Add(cmbTripPreset);
        scope = new ScopeView { Dock = DockStyle.Fill };
        p.Controls.Add(scope);
        p.Controls.Add(left);
    }

    // ---------- 5: ИИ ДИАГНОСТ ----------
    void BuildAiPage(Panel p)
    {
        txtAiChat = OutBox();
        txtAiChat.Dock = DockStyle.Fill; txtAiChat.Font = new Font(Fx.UI, 10.5f);
        Panel ask = new Panel { Dock = DockStyle.Bottom, Height = Dpi.I(84), Padding = new Padding(0, Dpi.I(8), 0, 0) };
        TextBox q = new TextBox { Dock = DockStyle.Fill, Multiline = true, BorderStyle = BorderStyle.FixedSingle, Font = new Font(Fx.UI, 10.5f) };
        FlowLayoutPanel qb = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        RoundBtn send = Mk("СПРОСИТЬ", CAccent, 36); send.Width = 150; send.Margin = new Padding(Dpi.I(8), 0, 0, Dpi.I(4));
        Action doSend = delegate { string s = q.Text.Trim(); if (s.Length == 0) return; q.Clear(); AiAsk(s); };
        send.Click += delegate { doSend(); };
        q.KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Enter && !e.Shift) { e.SuppressKeyPress = true; doSend(); } };
        RoundBtn clear = MkOutline("Очистить", 30); clear.Width = 150; clear.Margin = new Padding(Dpi.I(8), 0, 0, 0);
        clear.Click += delegate { ApiAiClear(); };
        qb.Controls.Add(send); qb.Controls.Add(clear);
        ask.Controls.Add(q); ask.Controls.Add(qb);
        FlowLayoutPanel topRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(0, 0, 0, Dpi.I(6)) };
        chkAiCtx = new CheckBox { Text = "подмешивать данные машины (ошибки, датчики, паспорт)", AutoSize = true, Checked = true };
        lblAiStatus = new Label { AutoSize = true, Margin = new Padding(Dpi.I(16), Dpi.I(4), 0, 0) };
        lblAiStatus.Tag = "dim";
        topRow.Controls.Add(chkAiCtx); topRow.Controls.Add(lblAiStatus);
        Panel wrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(Dpi.I(14), Dpi.I(12), Dpi.I(14), Dpi.I(12)) };
        wrap.Controls.Add(txtAiChat); wrap.Controls.Add(ask); wrap.Controls.Add(topRow);
        p.Controls.Add(wrap);
    }

    // ---------- мелкое ----------
    void SaveProfileChoice(string name) { SetPut("profile", name); }

    // VIN опознан: «Открыть папку» ведёт к последнему бэкапу этой машины (папки VIN_дата в DesktopRoot).
    void RefreshCarDocs(string vin)
    {
        try
        {
            string[] dirs = Directory.GetDirectories(DesktopRoot(), vin + "_*");
            if (dirs.Length == 0) return;
            Array.Sort(dirs);
            lastDir = dirs[dirs.Length - 1];
        }
        catch (Exception ex) { FLog("[БЭКАП] папки машины " + vin + ": " + ex.Message); }
    }

    // Подпись сбоя для телеметрии: тип исключения и верхний кадр стека.
    static string CrashSig(Exception ex)
    {
        if (ex == null) return "?";
        string at = "";
        try
        {
            System.Diagnostics.StackFrame f = new System.Diagnostics.StackTrace(ex, false).GetFrame(0);
            System.Reflection.MethodBase m = f != null ? f.GetMethod() : null;
            if (m != null) at = " @ " + (m.DeclaringType != null ? m.DeclaringType.Name + "." : "") + m.Name;
        }
        catch { }
        return ex.GetType().Name + at;
    }
}
