using System;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// ---- Общая обвязка окна: вызовы в UI-поток, диалоги, «занято», строка состояния, шапка ----
internal partial class BackupApp : Form
{
    int uiThreadId;        // поток окна (задаётся в конструкторе)
    Label lblStatus;       // строка индикаторов: EDIABAS / кабель / связь / напряжение / зажигание / батарея
    FlowLayoutPanel hdrBtns;   // кнопки шапки справа (тема, «Обновить», СТОП, логи, история)

    // Выполнить в потоке окна, НЕ дожидаясь: цикл вызывает это под _apiLock.
    void Ui(Action a)
    {
        try
        {
            if (IsDisposed || Disposing) return;
            if (!IsHandleCreated)
            {
                // окна ещё нет: из его же потока — сразу, из чужого — некуда отправить
                if (Thread.CurrentThread.ManagedThreadId == uiThreadId) a();
                return;
            }
            if (InvokeRequired) BeginInvoke(a);
            else a();
        }
        catch (ObjectDisposedException) { } catch (InvalidOperationException) { }
    }

    // Поставить в очередь окна; ar — для ожидания. В потоке окна выполняется сразу (ar = null).
    bool UiPost(Action a, out IAsyncResult ar)
    {
        ar = null;
        try
        {
            if (IsDisposed || Disposing || !IsHandleCreated) return false;
            if (!InvokeRequired) { a(); return true; }
            ar = BeginInvoke(a);
            return true;
        }
        catch (ObjectDisposedException) { return false; } catch (InvalidOperationException) { return false; }
    }

    // Да/Нет с предупреждением; «Нет» по умолчанию. Можно звать из любого потока.
    DialogResult Ask(string text, string caption)
    {
        return MsgBoxFront(text, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
    }

    // Окно сообщения поверх всего, даже когда программа свёрнута или спрятана в трей.
    DialogResult MsgBoxFront(string text, string caption, MessageBoxButtons b, MessageBoxIcon i, MessageBoxDefaultButton d)
    {
        if (InvokeRequired)
        {
            try { return (DialogResult)Invoke((Func<DialogResult>)delegate { return MsgBoxFront(text, caption, b, i, d); }); }
            catch (ObjectDisposedException) { return DialogResult.None; } catch (InvalidOperationException) { return DialogResult.None; }
        }
        if (!Visible || IsDisposed)
            using (Form top = new Form { TopMost = true, ShowInTaskbar = false })
                return MessageBox.Show(top, text, caption, b, i, d);
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
        return MessageBox.Show(this, text, caption, b, i, d);
    }

    // Строка ввода: введённый текст или null при отмене. Можно звать из любого потока.
    string AskInput(string prompt, string title, string def)
    {
        if (InvokeRequired)
        {
            try { return (string)Invoke((Func<string>)delegate { return AskInput(prompt, title, def); }); }
            catch (ObjectDisposedException) { return null; } catch (InvalidOperationException) { return null; }
        }
        using (Form f = new Form())
        {
            f.Text = title; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MinimizeBox = false; f.MaximizeBox = false;
            f.StartPosition = FormStartPosition.CenterParent; f.ShowInTaskbar = false;
            f.BackColor = th.Bg; f.ForeColor = th.Text; f.Font = new Font(Fx.UI, 10f);
            f.ClientSize = new Size(Dpi.I(460), 10);
            Label l = new Label { Text = prompt, AutoSize = true, MaximumSize = new Size(Dpi.I(430), 0), Location = new Point(Dpi.I(14), Dpi.I(12)) };
            f.Controls.Add(l);
            int y = l.Top + l.PreferredHeight + Dpi.I(10);
            TextBox tb = new TextBox { Text = def ?? "", Location = new Point(Dpi.I(14), y), Width = Dpi.I(430), BackColor = th.Field, ForeColor = th.FieldText, BorderStyle = BorderStyle.FixedSingle };
            f.Controls.Add(tb);
            y = tb.Bottom + Dpi.I(12);
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(Dpi.I(254), y), Width = Dpi.I(90), Height = Dpi.I(30) };
            Button no = new Button { Text = "Отмена", DialogResult = DialogResult.Cancel, Location = new Point(Dpi.I(354), y), Width = Dpi.I(90), Height = Dpi.I(30) };
            f.Controls.Add(ok); f.Controls.Add(no);
            f.AcceptButton = ok; f.CancelButton = no;
            f.ClientSize = new Size(Dpi.I(460), ok.Bottom + Dpi.I(12));
            return f.ShowDialog(Visible ? this : null) == DialogResult.OK ? tb.Text : null;
        }
    }

    // ---------- «занято» ----------
    void ShowBusy(string title)
    {
        webBusyLine = title;
        if (lblActivity != null) lblActivity.Text = title;
        if (btnStop != null) btnStop.Enabled = true;
        if (bar != null) { bar.Maximum = 100; bar.Value = 0; }
    }

    // Конец операции: busy снят, полоса и кнопки — как до Start*. Из любого потока.
    void EndBusy()
    {
        lock (_busyLock) busy = false;
        webBusyLine = null;
        Ui(delegate
        {
            if (lblActivity != null) lblActivity.Text = "";
            if (btnStop != null) btnStop.Enabled = false;
            if (bar != null) bar.Value = 0;
            if (btnBackup != null) { btnBackup.Text = "Сделать резервную копию"; UpdateBackupEnabled(); }
            if (btnOpen != null) btnOpen.Enabled = true;
            if (btnErrors != null) { btnErrors.Enabled = true; btnErrors.Text = "ЧИТАТЬ ОШИБКИ"; }
            if (btnCodeRead != null) { btnCodeRead.Enabled = true; btnCodeRead.Text = "ПРОЧИТАТЬ КОДИРОВКУ"; }
            if (btnCodeWrite != null) btnCodeWrite.Enabled = codeWriteFile != null;
            if (btnOptRead != null) { btnOptRead.Enabled = true; btnOptRead.Text = UiText.codingRead; }
            if (btnOptWrite != null) btnOptWrite.Enabled = true;
            if (btnFindTests != null) { btnFindTests.Enabled = true; btnFindTests.Text = Fx.Ico(Fx.IC_SEARCH, Fx.IC_SEARCH_FB) + " НАЙТИ"; }
            if (btnRunTest != null) btnRunTest.Enabled = true;
            if (btnStgReset != null) { btnStgReset.Enabled = true; btnStgReset.Text = "ПЕРЕЗАПУСТИТЬ МОДУЛЬ"; }
            foreach (TileBtn t in new TileBtn[] { btnPlan, btnPassport, btnCbs, btnDpf, btnBattReg, btnLive, btnWakeup, btnKline, btnVo, btnObd })
                if (t != null) { t.Enabled = true; t.Text = t.Caption; }
        });
    }

    // Ход операции из рабочего потока: done из total, что сейчас делается.
    void BusyTick(int done, int total, string what)
    {
        if (what != null) webBusyLine = what;
        Ui(delegate
        {
            if (bar != null)
            {
                bar.Maximum = Math.Max(1, total);
                bar.Value = Math.Max(0, Math.Min(done, bar.Maximum));
            }
            if (what != null && lblActivity != null) lblActivity.Text = what;
        });
    }

    // ---------- мелочи ----------
    Color CText() { return th.Text; }

    // Плитка страницы СЕРВИС.
    TileBtn Tile(string icon, string text, Action onClick)
    {
        TileBtn b = new TileBtn { Caption = icon + "\n" + text, Font = new Font(Fx.UI_SB, 10f, FontStyle.Bold),
                                  Width = Dpi.I(170), Height = Dpi.I(84), Margin = new Padding(0, 0, Dpi.I(10), Dpi.I(10)) };
        b.Text = b.Caption;
        b.BackColor = th.Card; b.ForeColor = th.Text; b.FlatAppearance.BorderColor = th.Border;
        b.Click += delegate { onClick(); };
        return b;
    }

    // Байты → "0A 1B 2C".
    static string Hex(byte[] b)
    {
        if (b == null) return "";
        StringBuilder sb = new StringBuilder(b.Length * 3);
        for (int i = 0; i < b.Length; i++) { if (i > 0) sb.Append(' '); sb.Append(b[i].ToString("X2")); }
        return sb.ToString();
    }

    // "0A1B2C" / "0A 1B 2C" / "0A-1B" → байты; иной символ — FormatException.
    static byte[] FromHex(string s)
    {
        StringBuilder h = new StringBuilder();
        foreach (char c in s ?? "")
            if (!char.IsWhiteSpace(c) && c != '-') h.Append(c);
        if (h.Length % 2 != 0) throw new FormatException("нечётное число HEX-знаков");
        byte[] r = new byte[h.Length / 2];
        for (int i = 0; i < r.Length; i++) r[i] = Convert.ToByte(h.ToString(i * 2, 2), 16);
        return r;
    }

    // Текст ошибки EDIABAS; никогда не бросает (зовётся и когда API не поднялся).
    static string SafeErr()
    {
        try { string e = Ediabas.API.apiErrorText(); return string.IsNullOrEmpty(e) ? "(нет текста ошибки)" : e; }
        catch (Exception ex) { return "(API недоступен: " + ex.Message + ")"; }
    }

    static string AppVer()
    {
        return typeof(BackupApp).Assembly.GetName().Version.ToString(3);
    }

    // Питание ноутбука; null, где платформа его не сообщает (Mono: NotImplementedException).
    static PowerStatus PowerNow()
    {
        try { return SystemInformation.PowerStatus; } catch (NotImplementedException) { return null; }
    }

    // Индикаторы связи — из рабочего цикла, поэтому сами уходят в поток окна.
    void RenderStatus(bool ediabas, bool cable, bool comm, double volt, double ign, PowerStatus ps)
    {
        string t = (ediabas ? "✓" : "✗") + " EDIABAS    " + (cable ? "✓" : "✗") + " кабель    " + (comm ? "✓" : "✗") + " связь с авто    "
                 + "АКБ: " + (volt > 0 ? volt.ToString("0.0") + " В" : "—") + "    зажигание: " + (ign < 0 ? "—" : ign > 0 ? "ВКЛ" : "ВЫКЛ");
        if (ps != null && ps.BatteryChargeStatus != BatteryChargeStatus.NoSystemBattery && ps.BatteryLifePercent <= 1f)
            t += "    ноутбук: " + (int)Math.Round(ps.BatteryLifePercent * 100) + "%" + (ps.PowerLineStatus == PowerLineStatus.Online ? " (зарядка)" : "");
        bool ok = comm;
        bool bad = !ediabas && !cable;
        Ui(delegate
        {
            if (lblStatus == null) return;
            lblStatus.Text = t;
            lblStatus.ForeColor = ok ? CGreen : bad ? CErrRed() : CErrGray();
        });
    }

    // Шапка: слева «Кузов/Марка» + список, затем строка авто; кнопки — справа (hdrBtns).
    void LayoutHeader()
    {
        if (lblCh == null || lblCh.Parent == null) return;
        Control hdr = lblCh.Parent;
        int x = Dpi.I(14);
        lblCh.Location = new Point(x, (hdr.ClientSize.Height - lblCh.Height) / 2);
        x = lblCh.Right + Dpi.I(8);
        Control wrap = hdrMulti ? brandWrap : cmbWrap;
        if (wrap != null) { wrap.Location = new Point(x, (hdr.ClientSize.Height - wrap.Height) / 2); x = wrap.Right + Dpi.I(14); }
        int right = hdrBtns != null ? hdrBtns.Left : hdr.ClientSize.Width;
        if (lblVehicle != null)
        {
            lblVehicle.Location = new Point(x, Dpi.I(6));
            lblVehicle.Size = new Size(Math.Max(0, right - x - Dpi.I(8)), hdr.ClientSize.Height - Dpi.I(12));
        }
    }

    // Под размер окна: ширина кнопок навигации и раскладка шапки.
    void UpdateResponsive()
    {
        if (navBtns != null && navBtns.Length > 0)
        {
            int w = Math.Max(Dpi.I(96), Math.Min(Dpi.I(180), (ClientSize.Width - Dpi.I(24)) / navBtns.Length - Dpi.I(6)));
            foreach (RoundBtn b in navBtns) if (b != null) b.Width = w;
        }
        LayoutHeader();
    }
}
