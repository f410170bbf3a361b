/*
 * Handles the form's output side: a daily text log and a key=value settings file under
 * LocalApplicationData, the tray icon with its menu, and styled, clickable text in the rich text
 * result boxes. Log and ErrL write each line to the file through FLog before touching any control,
 * so the file gets it even when the window is gone. AppendStyled records colour/style ranges and
 * AppendLink records link ranges in lists chosen by the target box; HandleRichClick later maps a
 * click back to a range and hands its URL to DispatchUrl. Out and CurLinks both follow _out, so
 * redirecting output means setting _out before appending. Tray menu items flip shared flags
 * (probePaused, the stop flags, web state through WebOpen/WebStop) and then relabel the menu
 * through the TrayUpdate methods.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Diagnostics;
using System.Net.Sockets;
using System.Collections.Generic;
using Windows.Storage.Streams;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Devices.Enumeration;

internal partial class BackupApp : Form
{
    // ---------- file logging ----------
    internal static string LogDir()
    {
        // The folder is created on every call; a failure is swallowed and the path is still
        // returned, so a later append simply fails silently inside FLog.
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost", "logs");
        try { Directory.CreateDirectory(d); } catch {}
        return d;
    }
    internal static void FLog(string s) // append one line to today's log file
    {
        try
        {
            // The lock serialises writers from any thread. The file name is fixed on the first
            // call, so a session running past midnight keeps writing to the first day's file.
            lock (_logLock)
            {
                if (_logFile == null)
                    _logFile = Path.Combine(LogDir(), "diagnost-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log");
                // Each call opens, appends and closes the file; any I/O error is swallowed by the
                // outer catch, so logging never throws to the caller.
                File.AppendAllText(_logFile, DateTime.Now.ToString("HH:mm:ss.fff") + "  " + s + "\r\n", Encoding.UTF8);
            }
        }
        catch {}
    }
    static void TrimOldLogs()
    {
        try
        {
            // Names carry a yyyy-MM-dd date, so sorting by name puts the oldest days first and the
            // first del entries are the ones dropped. With 20 files, del = 6 and the 14 newest
            // stay; with 14 or fewer, del is zero or negative and nothing is deleted.
            string[] files = Directory.GetFiles(LogDir(), "diagnost-*.log");
            Array.Sort(files);
            int keep = 14, del = files.Length - keep;
            for (int i = 0; i < del; i++) { try { File.Delete(files[i]); } catch {} }
        }
        catch {}
    }
    void OpenLogs()
    {
        // The folder path is quoted so a profile path with spaces reaches explorer as one
        // argument.
        try { FLog("[UI] открываю папку логов"); Process.Start("explorer.exe", "\"" + LogDir() + "\""); }
        catch (Exception ex) { Log("Не удалось открыть папку логов: " + ex.Message); }
    }
    // --- user settings (key=value в %LOCALAPPDATA%\Diagnost\settings.txt) ---
    static string SettingsFile() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost", "settings.txt"); }
    /// <summary>
    /// Reads the whole file on each call, with no cache. Blank lines, '#' lines, lines without '='
    /// and lines starting with '=' are skipped. The key match ignores case, the first match wins,
    /// and the trimmed value may be empty. A missing or unreadable file gives def.
    /// </summary>
    internal static string SetGet(string key, string def)
    {
        try
        {
            string f = SettingsFile();
            if (!File.Exists(f)) return def;
            foreach (string raw in File.ReadAllLines(f, Encoding.UTF8))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                if (string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                    return line.Substring(eq + 1).Trim();
            }
        }
        catch {}
        return def;
    }
    /// <summary>
    /// Rewrites the whole file. The first line whose key matches (ignoring case) is replaced by
    /// key=val in the caller's spelling; otherwise the pair is appended. Comments and blank lines
    /// are kept. Errors are swallowed, so a failed save leaves no trace.
    /// </summary>
    static void SetPut(string key, string val)
    {
        try
        {
            string f = SettingsFile();
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            List<string> lines = File.Exists(f) ? new List<string>(File.ReadAllLines(f, Encoding.UTF8)) : new List<string>();
            bool done = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                { lines[i] = key + "=" + val; done = true; break; }
            }
            if (!done) lines.Add(key + "=" + val);
            File.WriteAllLines(f, lines.ToArray(), Encoding.UTF8);
        }
        catch {}
    }

    // ---------- ТРЕЙ: значок в системной области + связь с веб-интерфейсом ----------
    internal static void TrayCleanupStatic() // гарантированное снятие значка с панели (окно могло не успеть)
    {
        // The field is cleared after disposing, so a second call does nothing.
        try { if (_trayStatic != null) { _trayStatic.Visible = false; _trayStatic.Dispose(); _trayStatic = null; } } catch {}
    }

    void TrayInit()
    {
        try
        {
            // miWeb and miProbe start with empty text; TrayUpdateProbeItem and TrayUpdateWebItem
            // at the end of TrayInit fill them in from the current state.
            ContextMenuStrip m = new ContextMenuStrip();
            ToolStripMenuItem open = new ToolStripMenuItem("Открыть Diagnost", null, (s,e)=>TrayOpenWeb());
            open.Font = new Font(m.Font, FontStyle.Bold);
            m.Items.Add(open);
            m.Items.Add(new ToolStripSeparator());
            miWeb = new ToolStripMenuItem("", null, (s,e)=>TrayToggleWeb()); m.Items.Add(miWeb);
            miProbe = new ToolStripMenuItem("", null, (s,e)=>TrayToggleProbe()); m.Items.Add(miProbe);
            m.Items.Add(new ToolStripMenuItem("Остановить операцию", null, (s,e)=>TrayStopOp()));
            m.Items.Add(new ToolStripMenuItem("Логи", null, (s,e)=>OpenLogs()));
            m.Items.Add(new ToolStripSeparator());
            // trayExit is set before Close, so the flag is already true while the form is closing.
            m.Items.Add(new ToolStripMenuItem("Выход", null, (s,e)=>{ trayExit = true; Close(); }));
            tray = new NotifyIcon { Visible = true, ContextMenuStrip = m };
            // Loads diagnost.ico from APPDIR at the system small-icon size when the file exists;
            // any load error is ignored and the form's own icon is used instead.
            try { string ico = Path.Combine(APPDIR, "diagnost.ico"); if (File.Exists(ico)) tray.Icon = new Icon(ico, SystemInformation.SmallIconSize); } catch {}
            if (tray.Icon == null) tray.Icon = this.Icon;
            tray.DoubleClick += (s,e)=>TrayOpenWeb();
            // The static copy lets TrayCleanupStatic hide the icon without going through this form
            // instance.
            _trayStatic = tray;
            TrayUpdateProbeItem();
            TrayUpdateWebItem();
        }
        catch (Exception ex) { FLog("[ТРЕЙ] значок не создан: " + ex.Message); tray = null; }
    }
    void TrayDispose()
    {
        // The static reference is dropped first, so TrayCleanupStatic will not dispose the icon a
        // second time.
        _trayStatic = null;
        try { if (tray != null) { tray.Visible = false; tray.Dispose(); tray = null; } } catch {}
    }
    // --- ручное управление фоновым опросом шины (пункт в меню трея) ---
    void TrayToggleProbe()
    {
        // Only the flag is flipped here; the label and tooltip are then refreshed to match it.
        probePaused = !probePaused;
        FLog("[ТРЕЙ] опрос шины " + (probePaused ? "поставлен на паузу" : "возобновлён") + " вручную");
        TrayUpdateProbeItem();
    }
    void TrayOpenWeb() // пункт "Открыть Diagnost" в меню трея и двойной клик по значку
    {
        // When the web interface is already running, WebOpen is not called. Otherwise it starts
        // with apiMode raised to at least 1, so an apiMode of 0 opens with 1.
        if (!webRun && !WebOpen(Math.Max(1, apiMode)))
        {
            TrayUpdateWebItem();
            TrayBalloon("Веб-интерфейс не запустился — порт занят другой программой. Подробности в логе.");
            return;
        }
        TrayUpdateWebItem();
        // A failed browser launch still leaves the server running; the balloon shows the address
        // so it can be opened by hand.
        if (!WebLaunch())
            TrayBalloon("Браузер не открылся. Адрес: " + WebUrl());
    }
    // --- ручное управление веб-интерфейсом (пункт в меню трея) ---
    void TrayToggleWeb()
    {
        if (webRun)
        {
            WebStop();
            TrayBalloon("Веб-интерфейс выключен — открытые вкладки браузера больше не работают.");
        }
        else if (!WebOpen(Math.Max(1, apiMode)))
            TrayBalloon("Веб-интерфейс не запустился — порт занят другой программой.");
        // Refreshed in every branch, so the label reflects webRun after both a stop and a failed
        // start.
        TrayUpdateWebItem();
    }
    void TrayUpdateWebItem()
    {
        try
        {
            if (miWeb != null)
            {
                miWeb.Text = webRun ? "Веб-интерфейс: работает — выключить"
                                    : "Веб-интерфейс: выключен — включить";
                miWeb.Checked = webRun;
            }
        }
        catch {}
    }
    void TrayUpdateProbeItem()
    {
        try
        {
            if (miProbe != null)
            {
                miProbe.Text = probePaused ? "Опрос шины: НА ПАУЗЕ — включить" : "Опрос шины: идёт — поставить на паузу";
                miProbe.Checked = !probePaused; // галочка = функция включена
            }
            // The tray tooltip also flags a paused probe, so the state is visible without opening
            // the menu.
            if (tray != null) tray.Text = probePaused ? "Diagnost — опрос шины на паузе" : "Diagnost.net";
        }
        catch {}
    }
    void TrayStopOp() // один пункт для всех операций
    {
        if (!busy) { TrayBalloon("Сейчас нечего останавливать — операция не идёт."); return; }
        // lastOp is captured only for the log line.
        int curOp = lastOp;
        // All three stop flags are set together because this path does not know which loop is
        // running; each loop checks its own flag.
        scanStop = true; liveMonRun = false; tripRun = false; // спросит каждая операция в своём цикле
        Ui(delegate { if (btnStop != null) btnStop.Enabled = false; if (lblActivity != null) lblActivity.Text = "останавливаю — дожидаюсь текущего блока…"; });
        FLog("[СТОП] из меню значка (операция " + curOp + ")");
    }
    protected override void WndProc(ref Message m)
    {
        // The zero check keeps an unset message id from matching message 0. A handled message is
        // not passed on to base.
        if (WM_SHOW_DIAGNOST != 0 && m.Msg == WM_SHOW_DIAGNOST) { TrayOpenWeb(); return; }
        base.WndProc(ref m);
    }
    void TrayBalloon(string text)
    {
        // Shows for 7000 ms; does nothing when the tray icon was never created or has been
        // disposed.
        try { if (tray == null) return; tray.BalloonTipTitle = "Diagnost"; tray.BalloonTipText = text; tray.ShowBalloonTip(7000); } catch {}
    }

    void Log(string s)
    {
        FLog(s); // копия в файл всегда (и при ошибках), независимо от состояния окна
        try
        {
            // After shutdown (stop set or the box disposed) the line goes only to the file. From a
            // worker thread BeginInvoke queues the append without waiting; disposal races during
            // teardown are swallowed.
            if (txtLog.IsDisposed || stop) return;
            if (txtLog.InvokeRequired) txtLog.BeginInvoke((Action)delegate { txtLog.AppendText(s + "\r\n"); });
            else { txtLog.AppendText(s + "\r\n"); }
        }
        catch (ObjectDisposedException) {} catch (InvalidOperationException) {}
    }
    void ErrL(string s)
    {
        FLog("[ОШИБКИ] " + s);   // найденные ошибки тоже в лог-файл
        // Error lines use the theme's field text colour in regular style, so StyleKind records no
        // range for them unless that colour equals one of the palette colours below.
        AppendStyled(s + "\r\n", th.FieldText, FontStyle.Regular);
    }
    // цвета текущей темы
    Color CErrRed()   { return th.IsDark ? Color.FromArgb(255, 110, 110) : Color.FromArgb(176, 16, 16); }
    Color CErrGreen() { return th.IsDark ? Color.FromArgb(102, 216, 110) : Color.FromArgb(22, 128, 34); }
    Color CErrGray()  { return th.IsDark ? Color.FromArgb(154, 154, 154) : Color.FromArgb(112, 112, 112); }
    Color CErrBlue()  { return th.IsDark ? Color.FromArgb(110, 184, 255) : Color.FromArgb(10, 90, 184); }
    Color CLink() { return th.IsDark ? Color.FromArgb(120, 182, 255) : Color.FromArgb(0, 74, 192); }
    RichTextBox Out()
    {
        // Callers redirect output by setting _out; null means the errors panel.
        if (_out == null) return txtErrors;  // обычный вывод — в txtErrors
        return _out;
    }
    List<LinkRange> CurLinks()
    {
        // Must pick the same box as Out, or link ranges would land in another box's list and
        // clicks would resolve wrong offsets.
        if (ReferenceEquals(_out, txtInfo)) return linkRangesInfo;
        if (ReferenceEquals(_out, txtTestLog)) return linkRangesTest;
        return linkRanges;
    }
    Font StyleFont(RichTextBox t, FontStyle s) // шрифт того же семейства/размера, что у вывода (кэшируется)
    {
        // The key is family|size|style with invariant formatting, so the decimal separator does
        // not depend on locale; a 10 pt bold font gives "Family|10|1". Each combination is created
        // once and reused.
        string key = t.Font.FontFamily.Name + "|" + t.Font.Size.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + (int)s;
        Font f;
        if (!_styleFonts.TryGetValue(key, out f)) { f = new Font(t.Font.FontFamily, t.Font.Size, s); _styleFonts[key] = f; }
        return f;
    }
    void AppendStyled(string text, Color color, FontStyle style)
    {
        RichTextBox t = Out();
        if (t == null) return;
        // Re-enters itself on the UI thread and returns, so the rest always runs on the control's
        // thread.
        if (t.InvokeRequired) { t.BeginInvoke((Action)delegate { AppendStyled(text, color, style); }); return; }
        int start = t.TextLength;
        // Moving the caret to the end with no selection makes the colour and font apply only to
        // the appended text.
        t.SelectionStart = t.TextLength; t.SelectionLength = 0;
        t.SelectionColor = color;
        try { t.SelectionFont = StyleFont(t, style); } catch {} // игнорируем ошибку создания шрифта
        t.AppendText(text);
        // A range is stored only when the text is non-empty and StyleKind names it; the list is
        // chosen by the same box test as CurLinks.
        string kind = StyleKind(color, style);
        if (kind != null)
        {
            int len = t.TextLength - start;
            if (len > 0) (ReferenceEquals(t, txtInfo) ? styleRangesInfo : ReferenceEquals(t, txtTestLog) ? styleRangesTest : styleRanges).Add(new StyleRange { start = start, len = len, k = kind });
        }
    }
    // текстовый вид диапазона (для перекраски при смене темы): исходный цвет → вид класса текущей палитры
    string StyleKind(Color color, FontStyle style)
    {
        // Worked cases: DarkOrange bold gives "warn b"; the current red with bold and italic gives
        // "err b i"; an unknown colour in regular style gives null and is not recorded. Colours
        // are compared against the current theme, so text added under one theme is classified by
        // that theme's palette.
        int a = color.ToArgb();
        if (a == CLink().ToArgb()) return null; // ссылки перекрашиваются через linkRanges
        string col = null;
        if (a == CErrRed().ToArgb()) col = "err";
        else if (a == CErrGreen().ToArgb()) col = "ok";
        else if (a == CErrGray().ToArgb()) col = "dim";
        else if (a == CErrBlue().ToArgb()) col = "info";
        else if (a == Color.DarkOrange.ToArgb()) col = "warn";
        if ((style & FontStyle.Bold) != 0) col = (col == null ? "b" : col + " b");
        if ((style & FontStyle.Italic) != 0) col = (col == null ? "i" : col + " i");
        return col;
    }
    void AppendLink(string label, string url)
    {
        RichTextBox t = Out(); if (t == null) return;
        if (t.InvokeRequired) { t.BeginInvoke((Action)delegate { AppendLink(label, url); }); return; }
        int start = t.TextLength;
        // The link colour makes StyleKind return null, so the link is tracked only in the link
        // list below, not in the style ranges.
        AppendStyled(label, CLink(), FontStyle.Underline);
        int len = t.TextLength - start;
        CurLinks().Add(new LinkRange { start = start, len = len, url = url });
    }
    // --- cross-link navigator: click link text in a result panel to run its action ---
    void DispatchUrl(string url) // выполняет действие по ссылке (общий код для ошибок и "О программе")
    {
        if (string.IsNullOrEmpty(url) || !url.StartsWith("http://diagnost/")) return;
        string act = url.Substring("http://diagnost/".Length);
        if (act == "back") { if (!busy && lastScan != null) RenderScanResults(); return; }
        // The remainder is URL-unescaped, so "fault/P0101%20A" opens details for "P0101 A".
        if (act.StartsWith("fault/")) { if (!busy) { ShowPage(1); OpenFaultDetails(Uri.UnescapeDataString(act.Substring("fault/".Length))); } return; }
        if (act.StartsWith("cbsreset/")) { StartCbsReset(Uri.UnescapeDataString(act.Substring("cbsreset/".Length))); return; } // работает и без busy
        if (act == "dpfregen") { PresetDpfRegen(); return; }
        if (act.StartsWith("uw/")) { if (!busy) { ShowPage(1); StartFreeze(Uri.UnescapeDataString(act.Substring(3))); } return; }
        if (act.StartsWith("act/")) { StartActRun(Uri.UnescapeDataString(act.Substring(4))); return; }
        if (act.StartsWith("svc/")) { PresetSvc(act.Substring(4)); return; }
        // Splits into at most three parts on '~', so "a~b~c~d" gives "a", "b" and "c~d". The first
        // two must be non-empty; a missing third part becomes "".
        if (act.StartsWith("svcrun/")) { string[] parts = Uri.UnescapeDataString(act.Substring(7)).Split(new char[] { '~' }, 3); if (parts.Length >= 2 && parts[0].Length > 0 && parts[1].Length > 0) StartSvcRun(parts[0], parts[1], parts.Length > 2 ? parts[2] : ""); return; }
        if (act == "livemon") { StartMonitor(); return; }
        if (act == "livemonstop") { StopMonitor(); return; }
        if (act == "udsclear") { StartUdsClear(); return; }
        if (act == "udssweep") { if (!busy) StartElmScan(true); return; }
        if (act == "klclear") { StartKlineClear(); return; }
        if (act == "klsweep") { if (!busy) StartKlineScan(true); return; }
    }
    void HandleRichClick(RichTextBox rtb, List<LinkRange> links, MouseEventArgs e)
    {
        // Ranges are half-open (start up to start+len), and the first range containing the index
        // wins.
        if (e.Button != MouseButtons.Left || links.Count == 0) return;
        int idx = rtb.GetCharIndexFromPosition(e.Location);
        foreach (LinkRange lr in links)
            if (idx >= lr.start && idx < lr.start + lr.len) { DispatchUrl(lr.url); break; }
    }
    void HandleRichMove(RichTextBox rtb, List<LinkRange> links, MouseEventArgs e)
    {
        bool inLink = false;
        if (links.Count > 0)
        {
            int idx = rtb.GetCharIndexFromPosition(e.Location);
            foreach (LinkRange lr in links)
                if (idx >= lr.start && idx < lr.start + lr.len) { inLink = true; break; }
        }
        Cursor want = inLink ? Cursors.Hand : Cursors.IBeam;
        // The cursor is assigned only when it changes, not on every mouse move.
        if (rtb.Cursor != want) rtb.Cursor = want;
    }
    void ErrorsMouseClick(object sender, MouseEventArgs e) { HandleRichClick(txtErrors, linkRanges, e); }
    void ErrorsMouseMove(object sender, MouseEventArgs e)  { HandleRichMove(txtErrors, linkRanges, e); }
    void InfoMouseClick(object sender, MouseEventArgs e) { HandleRichClick(txtInfo, linkRangesInfo, e); }
    void InfoMouseMove(object sender, MouseEventArgs e)  { HandleRichMove(txtInfo, linkRangesInfo, e); }
    void TestLogMouseClick(object sender, MouseEventArgs e) { HandleRichClick(txtTestLog, linkRangesTest, e); }
    void TestLogMouseMove(object sender, MouseEventArgs e)  { HandleRichMove(txtTestLog, linkRangesTest, e); }

    Panel WithExportIcon(RichTextBox box)
    {
        // float the exporter in the panel's corner; the box keeps the full size
        Panel p = new Panel { Dock = DockStyle.Fill, BackColor = th.Bg, Margin = new Padding(0) };
        // The box fills the panel and the button floats over its top-right corner.
        box.Dock = DockStyle.Fill;  // the outer panel (sized by its host) drives geometry — no manual Left/Width
        RoundBtn btn = new RoundBtn { Outline = true, OutlineColor = CAccent, Text = Fx.Ico("📤", "↑"), Font = new Font(Fx.EMOJI, 10.5F), Width = 40, Height = 30, Cursor = Cursors.Hand, Anchor = (AnchorStyles.Top | AnchorStyles.Right) };
        btn.Click += delegate { ExportReport(box); };
        _expTip.SetToolTip(btn, "Экспорт отчёта в файл (HTML)");
        p.Controls.Add(box); p.Controls.Add(btn); btn.BringToFront();
        // Keeps the button 20 px from the right edge and 6 px from the top, clamped at 0 on very
        // narrow panels.
        p.SizeChanged += delegate { btn.Left = Math.Max(0, p.ClientSize.Width - btn.Width - 20); btn.Top = 6; };
        btn.Left = 700; btn.Top = 6;  // initial spot; SizeChanged keeps it pinned once the panel is sized
        return p;
    }
    RoundBtn Mk(string text, Color bg, int h)
    {
        // A new Font is created for each button.
        return new RoundBtn { Text = text, BackColor = bg, Font = new Font(Fx.UI, 10.5F, FontStyle.Bold), Height = h, Cursor = Cursors.Hand };
    }
    RoundBtn MkOutline(string text, int h)
    {
        // The outline takes the theme's Dim colour at creation time.
        RoundBtn b = new RoundBtn { Outline = true, OutlineColor = th.Dim, Text = text,
                                    Font = new Font(Fx.UI, 10.5F, FontStyle.Bold),
                                    Height = h, Cursor = Cursors.Hand };
        b.Tag = "obtn"; // обновляется пере-пометкой при смене темы
        return b;
    }
}
