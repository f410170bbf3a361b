/*
 * Builds the backup tab and runs the backup of each requested control unit. DoBackup writes a text
 * dump of ident and fs_lesen results per unit, coding as .cod files, and a _summary.txt into a
 * VIN_date folder, then writes a per-unit report into txtInfo. The rest supports the CBS/SIA
 * service read: job discovery via _JOBS, table and argument lookups, candidate ordering, and
 * merging positions from several units. Start, StartCbs and AutoBackupOnNewVin only set busy and
 * op (1 for backup, 16 for CBS). DoBackup and DoCbs do the reading and finish with EndBusy. The
 * per-SGBD caches store only non-empty results, so a unit that failed to answer is asked again
 * next time.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Ediabas;

internal partial class BackupApp : Form
{
    void BuildBackupTab(TabPage t)
    {
        // Column 0 stretches and column 1 fits the toggle button. Row 1 is fixed at 178 px for the
        // unit list, and row 3 takes the remaining height for the log.
        var lay = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 4, Padding = new Padding(16), BackColor = th.Bg };
        lay.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        lay.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lay.RowStyles.Add(new RowStyle(SizeType.Absolute, 178f));    // список — фикс
        lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        lay.Controls.Add(new Label { Text = "Блоки для резервной копии", AutoSize = true, Font = new Font(Fx.UI_SB, 10f, FontStyle.Bold) }, 0, 0);

        clb = new CheckedListBox
        {
            Dock = DockStyle.Fill,
            CheckOnClick = true,
            Font = new Font(Fx.UI, 10.5f),
            IntegralHeight = false,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = th.Field,
            ForeColor = th.FieldText
        };
        // Each MODS entry is read here and in DoBackup as [0] display name, [1] SGBD, [2] bool
        // "read coding". All items start checked, which matches the initial toggle caption.
        foreach (object[] m in MODS) clb.Items.Add((string)m[0], true);
        // ItemCheck fires before the new state is applied, so CheckedItems would still be stale
        // here; BeginInvoke defers both updates until after the change.
        clb.ItemCheck += delegate { BeginInvoke((Action)(delegate { UpdateToggle(); UpdateBackupEnabled(); })); };
        lay.Controls.Add(clb, 0, 1);

        btnToggle = MkOutline("Отменить все", 32);
        btnToggle.Width = 134;
        btnToggle.Dock = DockStyle.Top;
        btnToggle.Click += delegate { ToggleAll(); };
        lay.Controls.Add(btnToggle, 1, 1);

        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, BackColor = th.Bg, Margin = new Padding(0, 6, 0, 0) };
        btnBackup = Mk("Сделать резервную копию", CAccent, 46);
        btnBackup.Width = 250;
        btnBackup.Click += delegate { Start(1); };
        btnOpen = MkOutline("Открыть папку", 46);
        btnOpen.Width = 178;
        btnOpen.Margin = new Padding(10, 0, 0, 0);
        // Opens the last backup folder, or the backup root if no backup ran yet. Any failure of
        // the shell launch is ignored.
        btnOpen.Click += delegate { try { Process.Start(lastDir.Length > 0 ? lastDir : DesktopRoot()); } catch { } };
        row.Controls.Add(btnBackup);
        row.Controls.Add(btnOpen);
        lay.Controls.Add(row, 0, 2);
        lay.SetColumnSpan(row, 2);

        var logP = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, BackColor = th.Bg, Margin = new Padding(0, 8, 0, 0) };
        logP.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        logP.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        var logL = new Label { Text = "Журнал", AutoSize = true };
        logL.Tag = "dim";
        logP.Controls.Add(logL, 0, 0);
        txtLog = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = th.Field, ForeColor = th.FieldText, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9.5f) };
        logP.Controls.Add(txtLog, 0, 1);
        lay.Controls.Add(logP, 0, 3);
        lay.SetColumnSpan(logP, 2);
        t.Controls.Add(lay);
    }
    // Куда складывать бэкапы: Desktop\BMW_Backup; если он недоступен для записи — локальный AppData.
    static string DesktopRoot()
    {
        // CreateDirectory also succeeds when the folder already exists, so the Desktop path is
        // returned on every normal call. The filesystem is touched on each call.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), "BMW_Backup");
        try { Directory.CreateDirectory(dir); return dir; }
        catch { }
        string alt = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost", "BMW_Backup");
        // If the fallback cannot be created either, its path is still returned and later writes
        // into it fail in their own try blocks.
        try { Directory.CreateDirectory(alt); } catch { }
        FLog("[FS] Desktop недоступен для записи — использую " + alt);
        return alt;
    }
    // Папка для файлов кодирования внутри корня бэкапов
    static string CodeRoot()
    {
        string c = Path.Combine(DesktopRoot(), "coding");
        try { Directory.CreateDirectory(c); } catch { }
        return c;
    }

    /// <summary>
    /// Also true for an empty list (0 == 0).
    /// </summary>
    bool AllChecked() { return clb.CheckedItems.Count == clb.Items.Count; }
    void UpdateToggle() { btnToggle.Text = AllChecked() ? "Отменить все" : "Выбрать все"; }
    /// <summary>
    /// Backup is possible only when idle and at least one unit is checked.
    /// </summary>
    void UpdateBackupEnabled() { btnBackup.Enabled = !busy && clb.CheckedItems.Count > 0; }

    void ToggleAll()
    {
        // A partial selection counts as not all checked, so the first click checks everything.
        // Each SetItemChecked also raises ItemCheck and queues deferred updates; the direct calls
        // below refresh at once.
        bool check = !AllChecked();
        for (int i = 0; i < clb.Items.Count; i++) clb.SetItemChecked(i, check);
        UpdateToggle();
        UpdateBackupEnabled();
    }

    void DoBackup()
    {
        string v = vin ?? "NOVIN";
        // Folder name is VIN_yyyy-MM-dd_HHmm, e.g. WXXX_2024-01-05_0930. Two backups in the same
        // minute share one folder and overwrite its files. AutoBackupOnNewVin relies on the VIN
        // prefix.
        string folder = v + "_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm");
        string dir = Path.Combine(DesktopRoot(), folder);
        // Not guarded, unlike the later file writes: an exception here leaves DoBackup
        // immediately.
        Directory.CreateDirectory(dir);
        lastDir = dir;
        Log("=== Бэкап: " + dir + " ===");
        Ui(delegate { bar.Maximum = reqMods.Count; bar.Value = 0; });
        var sumLines = new StringBuilder();
        sumLines.AppendLine("Diagnost backup " + DateTime.Now + (vin != null ? "  VIN " + vin : ""));
        int i = 0, ok = 0;
        // One entry per processed unit; the Ui report at the end is built only from this list.
        var report = new List<string[]>();   // [имя, sgbd, статус: ok | ok+cod | skip | alt]
        bool stopped = false;
        foreach (var m in reqMods)
        {
            string sgbd = (string)m[1];
            // The stop flag is checked once per unit, so the unit in progress always finishes. i
            // is the number already processed.
            if (scanStop) { Log("=== ОСТАНОВЛЕНО пользователем на " + i + "/" + reqMods.Count + " ==="); stopped = true; break; }
            // Units rejected by SkipAltEngine are not queried. They advance the counter and
            // progress but never count toward ok.
            if (SkipAltEngine(sgbd, (string)m[0]))
            {
                Log("[" + (i+1) + "/" + reqMods.Count + "] " + m[0] + " — не опрашиваю, двигатель этой машины " + engineSgbd);
                sumLines.AppendLine(sgbd + " SKIP-ALT");
                report.Add(new string[]{(string)m[0], sgbd, "alt"});
                i++; BusyTick(i, reqMods.Count, (string)m[0]); continue;
            }
            Log("[" + (i + 1) + "/" + reqMods.Count + "] " + m[0]);
            BusyTick(i, reqMods.Count, "Бэкап: " + (string)m[0]);
            var sb = new StringBuilder();
            sb.AppendLine(m[0] + "  SGBD " + sgbd + "  " + DateTime.Now);
            sb.AppendLine(new string('=', 50));
            bool got = false;
            // Both jobs are tried independently; the unit counts as answered if either one
            // succeeds. DumpResults runs right after each successful job, before the next job
            // replaces the results.
            foreach (string jn in new string[] { "ident", "fs_lesen" })
            {
                // An exception from the job counts the same as no answer.
                bool y = false; try { y = JobRead(sgbd, jn); } catch { }
                sb.AppendLine("\n--- " + jn + " -> " + (y ? "OK" : "нет ответа") + " ---");
                if (y) { got = true; DumpResults(sb); }
            }
            bool hadCoding = false; int blocksSaved = 0;
            // Coding is read only for units flagged in m[2] that answered at least one of the two
            // jobs.
            if ((bool)m[2] && got)
            {
                // First attempt: C_C_LESEN plus CaptureCoding, saved as SGBD.cod. hadCoding
                // becomes true only if that file was actually written.
                try { if (JobOk(sgbd, "C_C_LESEN")) { string cfld; var cd = CaptureCoding(out cfld); if (cd != null) { sb.AppendLine("\n--- CODING (" + cfld + ", " + cd.Length + " байт) ---\r\n" + Hex(cd)); hadCoding = SaveCod(sgbd, (string)m[0], cfld, cd, Path.Combine(dir, sgbd + ".cod")); } } } catch { }
                // C_C_LESEN не дал кодировку — читаем блоки кодирования по базе шасси
                if (!hadCoding)
                {
                    try
                    {
                        // Fallback: coding blocks listed for this chassis and SGBD, each read and
                        // saved separately as SGBD_BASE.cod. For example, base 0x3000 gives
                        // SGBD_3000.cod. A stop request ends the block loop, but the unit's .txt
                        // is still written.
                        List<CBlk> blocks = FuncDbBlocksFor(ChassisCodeOf(currentProfile), sgbd);
                        foreach (CBlk cb in blocks)
                        {
                            if (scanStop) break;
                            byte[] bd = null; try { bd = ReadCodingRange(sgbd, cb.bas, cb.len); } catch { }
                            if (bd != null)
                            {
                                sb.AppendLine("\n--- CODING BLOCK " + cb.bas.ToString("X") + " " + cb.name + " (" + bd.Length + " байт) ---\r\n" + Hex(bd));
                                if (SaveCod(sgbd, (string)m[0], "BLOCK_" + cb.name + "@" + cb.bas.ToString("X"), bd, Path.Combine(dir, sgbd + "_" + cb.bas.ToString("X") + ".cod"))) blocksSaved++;
                            }
                        }
                        if (blocksSaved > 0) hadCoding = true;
                    }
                    catch (Exception _e) { FLog("[БЭКАП] блочная кодировка " + sgbd + ": " + _e.Message); }
                }
            }
            // The .txt is written even when no job answered. If it cannot be written, the unit is
            // reported as skip even though .cod files may already exist.
            try { File.WriteAllText(Path.Combine(dir, sgbd + ".txt"), sb.ToString(), Encoding.UTF8); }
            catch (Exception _e) { FLog("[БЭКАП] " + sgbd + ".txt НЕ ЗАПИСАЛСЯ: " + _e.Message); got = false; }
            // When blocks were saved, the log shows their count; a single C_C_LESEN coding shows
            // only the coding mark.
            if (got) { ok++; Log("    сохранено " + sgbd + (blocksSaved > 0 ? " (+кодировка, блоков " + blocksSaved + ")" : hadCoding ? " (+кодировка)" : "")); sumLines.AppendLine(sgbd + " OK" + (hadCoding ? "+COD" : "")); report.Add(new string[] { (string)m[0], sgbd, hadCoding ? "ok+cod" : "ok" }); }
            else { Log("    пропущен"); sumLines.AppendLine(sgbd + " SKIP"); report.Add(new string[] { (string)m[0], sgbd, "skip" }); }
            i++; BusyTick(i, reqMods.Count, (string)m[0]);
        }
        // A failure to write the summary is ignored; the report below does not depend on it.
        try { File.WriteAllText(Path.Combine(dir, "_summary.txt"), sumLines.ToString(), Encoding.UTF8); } catch { }
        Log("=== Готово " + ok + "/" + reqMods.Count + " ===");
        // scanStop is read again here, so the history line marks a stop requested at any point
        // during the run.
        HistoryAdd("backup", ok + "/" + reqMods.Count + " блоков · " + folder + (scanStop ? " · ОСТАНОВЛЕН" : ""));
        int totN = reqMods.Count;
        Ui(delegate
        {
            // The report replaces whatever txtInfo held; its link and style range lists are
            // cleared together with the text.
            _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear();
            AppendStyled("БЭКАП БЛОКОВ · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + (vin != null ? " · VIN " + vin : "") + "\r\n", th.FieldText, FontStyle.Bold);
            AppendStyled("Папка: " + dir + "\r\n", CErrGray(), FontStyle.Regular);
            // The headline is green if at least one unit was saved and red if none were.
            AppendStyled("Сохранено: " + ok + " из " + totN + (stopped ? "   · ОСТАНОВЛЕН пользователем" : "") + "\r\n\r\n",
                ok > 0 ? CErrGreen() : CErrRed(), FontStyle.Bold);
            foreach (string[] r in report)
            {
                if (r[2] == "ok" || r[2] == "ok+cod")
                    AppendStyled("   ✓  " + r[0] + " (" + r[1] + ")" + (r[2] == "ok+cod" ? "   + кодировка" : "") + "\r\n", CErrGreen(), FontStyle.Regular);
                else if (r[2] == "alt")
                    AppendStyled("   ·  " + r[0] + " — чужой двигатель, не опрашивался\r\n", CErrGray(), FontStyle.Regular);
                else
                    AppendStyled("   •  " + r[0] + " (" + r[1] + ") — нет ответа\r\n", CErrGray(), FontStyle.Regular);
            }
            AppendStyled("\r\nЧто сохранено: ident (паспорт блока), память ошибок и кодировка (у кодируемых блоков)\r\nв папку выше — это «снимок» машины для отката и сравнения.\r\n",
                CErrGray(), FontStyle.Italic);
            try { txtInfo.SelectionStart = 0; txtInfo.ScrollToCaret(); } catch { }
        });
        // Reached only if nothing above threw; an exception from the unguarded steps skips
        // EndBusy.
        EndBusy();
    }

    // .cod: считанное кодирование с заголовком (блок, VIN, поле, время, длина)
    bool SaveCod(string sgbd, string friendly, string field, byte[] data, string file)
    {
        // KEY=VALUE lines that ParseCod reads back. HEX is uppercase with no separators, e.g.
        // bytes 0A FF become 0AFF. TIME uses the current culture's format.
        var sb = new StringBuilder();
        sb.AppendLine("SGBD=" + sgbd);
        sb.AppendLine("MODULE=" + friendly);
        sb.AppendLine("VIN=" + (vin ?? ""));
        sb.AppendLine("FIELD=" + field);
        sb.AppendLine("TIME=" + DateTime.Now);
        sb.AppendLine("LEN=" + data.Length);
        sb.AppendLine("HEX=" + BitConverter.ToString(data).Replace("-", ""));
        // Returns false on any write failure so callers can count only the files that exist.
        try { File.WriteAllText(file, sb.ToString(), Encoding.UTF8); return true; }
        catch (Exception _e) { FLog("SaveCod НЕ ЗАПИСАЛСЯ (" + file + "): " + _e.Message); return false; }
    }

    // Читает .cod как пары КЛЮЧ=ЗНАЧЕНИЕ
    Meta ParseCod(string file)
    {
        var m = new Meta();
        // Splits at the first '=', so values may themselves contain '='. Lines without '=' or
        // starting with it are skipped, and a repeated key keeps its last value. An unreadable
        // file yields an empty Meta.
        try { foreach (string ln in File.ReadAllLines(file)) { int e = ln.IndexOf('='); if (e > 0) m.d[ln.Substring(0, e)] = ln.Substring(e + 1); } }
        catch { }
        return m;
    }

    void AutoBackupOnNewVin()
    {
        try
        {
            // Nothing happens without a VIN.
            if (string.IsNullOrEmpty(vin)) return;
            string d = DesktopRoot();
            // ОДНА папка на машину: есть папка, начинающаяся с VIN, — бэкап уже сделан
            foreach (string s in Directory.GetDirectories(d))
            {
                string n = Path.GetFileName(s);
                if (n != null && n.StartsWith(vin, StringComparison.OrdinalIgnoreCase))
                { FLog("[AUTOBKP] для " + vin + " бэкап уже есть: " + n); return; }
            }
            Ui(delegate
            {
                // Busy state is checked inside the Ui delegate, together with the assignments that
                // claim it, rather than before the folder scan.
                if (busy || op != 0) { FLog("[AUTOBKP] занято — пропускаю автобэкап"); return; }
                FLog("[AUTOBKP] новый VIN " + vin + " — запускаю автоматический бэкап");
                HistoryAdd("autobackup", "VIN " + vin + " -> запущен");
                // The auto-backup requests every MODS entry, ignoring the checkboxes.
                reqMods.Clear(); for (int i = 0; i < MODS.Length; i++) reqMods.Add(MODS[i]);
                busy = true; btnBackup.Enabled = false; btnBackup.Text = "АВТО-БЭКАП...";
                if (btnOpen != null) btnOpen.Enabled = false;
                // op is set last, after busy and the buttons, using the same op code as the manual
                // backup.
                op = 1;
            });
        }
        catch (Exception _e) { FLog("AutoBackupOnNewVin искл: " + _e.Message); }
    }

    // ========================= CBS ==========================
    static int IntOf(string s)
    {
        // Spaces are removed first. A last separator followed by at most two digits is a fraction
        // and is cut: "9,00" becomes 9 and "12,5" becomes 12. "1.234" has three digits after it,
        // so the separators are dropped and the result is 1234. Anything unparsable returns 0.
        s = (s ?? "").Trim().Replace(" ", "");
        // дробная часть в EDIABAS — «.00» после запятой: «9,00 км» → 9, не 900
        int dot = s.LastIndexOfAny(new char[]{'.', ','});
        if (dot >= 0 && s.Length - dot - 1 <= 2) s = s.Substring(0, dot);
        s = s.Replace(".", "").Replace(",", "");
        int x; if (!int.TryParse(s, out x)) return 0;
        return x;
    }
    static string Pick(Dictionary<string, string> d, params string[] keys)
    {
        // Returns the value of the first key, in argument order, whose value is non-empty; null if
        // none.
        foreach (string k in keys) { string v; if (d.TryGetValue(k, out v) && !string.IsNullOrEmpty(v)) return v; }
        return null;
    }
    // Код таблицы: «0x..» — шестнадцатеричный, иначе десятичный
    static int ParseHexId(string s)
    {
        s = (s ?? "").Trim();
        // "0x1A" gives 26 and "26" gives 26. Unparsable input gives 0, which LoadCbsTable treats
        // as no id.
        if (s.StartsWith("0x") || s.StartsWith("0X")) { int x; return int.TryParse(s.Substring(2), System.Globalization.NumberStyles.HexNumber, null, out x) ? x : 0; }
        int v; return int.TryParse(s, out v) ? v : 0;
    }
    // Текст из таблицы EDIABAS: отрезать всё до первой буквы и непечатаемые символы в конце
    static string CleanDe(string s)
    {
        s = (s ?? "").Trim();
        // Skips everything before the first ASCII letter, so "12 Oel" becomes "Oel". Text with no
        // ASCII letter becomes empty.
        int i = 0; while (i < s.Length && !((s[i] >= 'A' && s[i] <= 'Z') || (s[i] >= 'a' && s[i] <= 'z'))) i++;
        string t = s.Substring(i).Trim();
        // Trims trailing characters outside printable ASCII (below space or above '~'), such as
        // control bytes. A non-ASCII letter at the end is trimmed too.
        int z = t.Length; while (z > 0 && (t[z-1] < ' ' || t[z-1] > '~') && !((t[z-1] >= 'A' && t[z-1] <= 'Z') || (t[z-1] >= 'a' && t[z-1] <= 'z'))) z--;
        return t.Substring(0, z);
    }

    // Русское название CBS-пункта по немецкому; нет в словаре — как есть
    static string RuName(string de)
    {
        if (string.IsNullOrEmpty(de)) return null;
        // Lookup uses the trimmed text, and the trimmed text is also the fallback.
        string ru; return CbsRu.TryGetValue(de.Trim(), out ru) ? ru : de.Trim();
    }

    // Имена задач блока (_JOBS); непустой список кэшируется
    HashSet<string> JobNameSet(string sgbd)
    {
        HashSet<string> hit;
        // The cached set is shared between callers and must not be modified.
        if (_jobsCache.TryGetValue(sgbd, out hit)) return hit;
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (JobOk(sgbd, "_JOBS", 3000))
            {
                ushort rs;
                Ediabas.API.apiResultSets(out rs);
                // Result sets are numbered 1..rs; each JOBNAME is added trimmed, and matching
                // ignores case.
                for (ushort i = 1; i <= rs; i++)
                {
                    string jn;
                    if (Ediabas.API.apiResultText(out jn, "JOBNAME", i, "")) names.Add(jn.Trim());
                }
            }
        }
        catch { }
        // A failed or empty _JOBS answer is not cached, so the unit is asked again on the next
        // call.
        if (names.Count > 0) _jobsCache[sgbd] = names;
        return names;
    }

    // Приборка — по подсказкам в имени SGBD
    static bool IsKombi(string sgbd)
    {
        string s = (sgbd ?? "").ToUpperInvariant();
        // The SGBD is uppercased and matched with ordinal Contains, so only uppercase hints can
        // ever match.
        foreach (string k in CbsModHints) if (s.Contains(k)) return true;
        return false;
    }

    // Кандидаты на чтение CBS: приборки первыми, затем прочие блоки; не ответившие в последнем опросе — убираются
    List<object[]> CbsCandidates()
    {
        object[][] all = MODS;
        var res = new List<object[]>();
        if (all == null) return res;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object[] m in all)
        {
            string s = (string)m[1];
            // The first pass adds instrument-cluster units without the SkipAltEngine check; seen
            // keeps each SGBD only once across both passes.
            if (IsKombi(s) && seen.Add(s)) res.Add(m);
        }
        foreach (object[] m in all)
        {
            string s = (string)m[1];
            if (!SkipAltEngine(s, (string)m[0]) && seen.Add(s)) res.Add(m);
        }
        List<ScanRow> st = lastScan;
        // Non-responders are dropped only if the last scan had at least one responder. A scan
        // where nothing answered does not empty the list.
        if (st != null && CountResponded(st) > 0)
        {
            var dead = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ScanRow sr in st) if (!sr.responded && sr.sgbd != null) dead.Add(sr.sgbd);
            if (dead.Count > 0) res.RemoveAll(delegate (object[] m) { return dead.Contains((string)m[1]); });
        }
        return res;
    }

    // Тип сервисного блока: 1 — CBS, 2 — SIA, 0 — нет
    int ServiceKind(string sgbd)
    {
        int hit;
        if (_svcKindCache.TryGetValue(sgbd, out hit)) return hit;
        var jn = JobNameSet(sgbd);
        hit = 0;
        // CBS needs both the read and the reset job; SIA needs any one of the four names.
        if (jn.Contains("CBS_DATEN_LESEN") && jn.Contains("CBS_RESET")) hit = 1;
        else if (jn.Contains("STATUS_AIF_SIA_DATEN_LESEN") || jn.Contains("STEUERN_SIA_RESET")
              || jn.Contains("AIF_SIA_DATEN_LESEN") || jn.Contains("SIA_RESET")) hit = 2;
        if (jn.Count > 0) _svcKindCache[sgbd] = hit;             // пустой нигде не кэшируем
        return hit;
    }

    // Таблица CBS-позиций блока (_TABLE CBSKENNUNG): код → обозначение и немецкий текст
    CbsTable LoadCbsTable(string sgbd)
    {
        CbsTable hit;
        if (_cbsTableCache.TryGetValue(sgbd, out hit)) return hit;
        hit = new CbsTable();
        try
        {
            // Rows carry COLUMN0 as the id, COLUMN1 as the designation and COLUMN2 as the German
            // text.
            if (JobOkP(sgbd, "_TABLE", "CBSKENNUNG", 2500))
            {
                ushort rs;
                Ediabas.API.apiResultSets(out rs);
                for (ushort i = 1; i <= rs; i++)
                {
                    string sc, sd0, sde;
                    Ediabas.API.apiResultText(out sc, "COLUMN0", i, "");
                    Ediabas.API.apiResultText(out sd0, "COLUMN1", i, "");
                    Ediabas.API.apiResultText(out sde, "COLUMN2", i, "");
                    int ci = ParseHexId(sc);
                    if (ci > 0)
                    {
                        // For a repeated id, the first row wins in each map independently.
                        if (!string.IsNullOrEmpty(sd0) && !hit.code.ContainsKey(ci)) hit.code[ci] = sd0.Trim();
                        if (!string.IsNullOrEmpty(sde) && !hit.de.ContainsKey(ci)) hit.de[ci] = CleanDe(sde);
                    }
                }
            }
        }
        catch { }
        // Caching depends on the code map alone; a table that filled only the text map is reloaded
        // next time.
        if (hit.code.Count > 0) _cbsTableCache[sgbd] = hit;     // пустой результат — НЕ кэшируем
        return hit;
    }

    // Аргументы задачи (_ARGUMENTS): имена и «имя (тип) — комментарий»
    string[] GetJobArgs(string sgbd, string job) { string[] info; return GetJobArgs(sgbd, job, out info); }
    string[] GetJobArgs(string sgbd, string job, out string[] info)
    {
        // Cache key is "sgbd|job"; names and info are cached together as a pair.
        string key = sgbd + "|" + job;
        string[][] hit;
        if (_argCache.TryGetValue(key, out hit)) { info = hit[1]; return hit[0]; }
        var names = new List<string>();                        // имена ARG
        var det = new List<string>();                          // «имя (тип) — расшифровка»
        try
        {
            if (JobOkP(sgbd, "_ARGUMENTS", job, 2500))
            {
                ushort rs;
                Ediabas.API.apiResultSets(out rs);
                for (ushort i = 1; i <= rs; i++)
                {
                    string arg;
                    if (!Ediabas.API.apiResultText(out arg, "ARG", i, "")) continue;
                    if (arg == null || arg.Trim().Length == 0) continue;
                    arg = arg.Trim();
                    names.Add(arg);
                    string at; if (!Ediabas.API.apiResultText(out at, "ARGTYPE", i, "")) at = ""; at = (at ?? "").Trim();
                    string c = "";
                    // Comment sources in order of preference: ARGCOMMENT0..5 joined, then
                    // COMMENT0..5 joined, then a single ARGCOMMENT.
                    for (int k = 0; k < 6; k++) { string ac; if (Ediabas.API.apiResultText(out ac, "ARGCOMMENT" + k, i, "") && ac != null && ac.Trim().Length > 0) c = c + (c.Length > 0 ? " " : "") + ac.Trim(); }
                    if (c.Length == 0) for (int k = 0; k < 6; k++) { string rt; if (Ediabas.API.apiResultText(out rt, "COMMENT" + k, i, "") && rt != null && rt.Trim().Length > 0) c = c + (c.Length > 0 ? " " : "") + rt.Trim(); }
                    if (c.Length == 0) { string rt; if (Ediabas.API.apiResultText(out rt, "ARGCOMMENT", i, "") && rt != null) c = rt.Trim(); }
                    c = c.Replace("\r", " ").Replace("\n", " ");
                    // Longer comments are cut to 117 characters plus "...", 120 in total.
                    if (c.Length > 120) c = c.Substring(0, 117) + "...";
                    // det gets an entry in every iteration that adds a name, so info[k] always
                    // describes res[k].
                    det.Add(arg + (at.Length > 0 ? " (" + at + ")" : "") + (c.Length > 0 ? " — " + c : ""));
                }
            }
        }
        catch { }
        string[] res = names.ToArray();
        info = det.ToArray();
        if (res.Length > 0) _argCache[key] = new string[][] { res, info };
        return res;
    }

    // Запуск чтения CBS: сама работа — в DoCbs (op = 16)
    void StartCbs()
    {
        if (busy) return;
        // busy СРАЗУ — чтобы повторный клик не запустил второе чтение
        busy = true;
        Ui(delegate { _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); if (btnCbs != null) { btnCbs.Enabled = false; btnCbs.Text = "ЧИТАЮ CBS..."; } });
        op = 16;
    }

    void DoCbs()
    {
        FLog("[CBS] === чтение " + DateTime.Now + " ===");
        string sg; int k;
        // ReadCbs always returns a list, so lastCbs is never null and Count below is safe.
        lastCbs = ReadCbs(out sg, out k);
        cbsSgbd = sg; cbsKind = k;
        RenderCbs();
        HistoryAdd("cbs", (sg == null ? "не прочитан" : CbsSourceLine() + " · тип " + (k == 2 ? "SIA" : "CBS") + " · позиций " + lastCbs.Count));
        EndBusy();
    }

    // Поиск блока-источника и чтение позиций; результат — список строк + источник + тип
    List<CbsItem> ReadCbs(out string sgbd, out int kind)
    {
        sgbd = null; kind = 0;
        var items = new List<CbsItem>();
        // Per-read state is reset first, so results of a previous read never mix into this one.
        siaLines = new List<string>();
        cbsSgbds = new List<string>();
        lastBbv = null;
        List<object[]> cand = CbsCandidates();
        FLog("[CBS] кандидатов на опрос: " + cand.Count + (lastScan != null ? " (не ответившие в опросе ошибок пропущены)" : ""));
        int i = 0;
        foreach (object[] m in cand)
        {
            if (scanStop) break;
            string cs = (string)m[1];
            BusyTick(i, cand.Count, "Сервис: " + (string)m[0]);
            int sk = ServiceKind(cs);
            if (sk == 1)
            {
                // The table is loaded before CBS_DATEN_LESEN, so ParseCbsSets reads that job's
                // results and not the _TABLE results.
                CbsTable tab = LoadCbsTable(cs);
                bool got = false; try { got = JobOk(cs, "CBS_DATEN_LESEN", 2500); } catch { }
                FLog("[CBS] " + cs + ": CBS-блок, CBS_DATEN_LESEN " + (got ? "ответил" : "молчит"));
                if (got)
                {
                    var list = ParseCbsSets(tab);
                    foreach (CbsItem x in list) x.sgbd = cs;
                    if (list.Count > 0)
                    {
                        cbsSgbds.Add(cs);
                        MergeCbs(items, list);
                        // Positions from every answering CBS unit are merged. The reported source
                        // becomes the first CBS unit with positions, replacing an earlier SIA or
                        // cluster fallback.
                        if (sgbd == null || kind != 1) { sgbd = cs; kind = 1; }
                    }
                    else if (sgbd == null) { sgbd = cs; kind = 1; }
                    // BBV достаточно прочитать один раз
                    if (lastBbv == null && JobNameSet(cs).Contains("DSC_EEPROM_LESEN")) lastBbv = ReadBbv(cs);
                }
            }
            else if (sk == 2)
            {
                // Prefers the STATUS_ variant and otherwise uses AIF_SIA_DATEN_LESEN, even for
                // units detected only by a reset job.
                string aj = JobNameSet(cs).Contains("STATUS_AIF_SIA_DATEN_LESEN") ? "STATUS_AIF_SIA_DATEN_LESEN" : "AIF_SIA_DATEN_LESEN";
                bool got = false; try { got = JobOk(cs, aj, 2500); } catch { }
                FLog("[CBS] " + cs + ": SIA-блок, " + aj + " " + (got ? "ответил" : "молчит"));
                if (got)
                {
                    var list = ParseSia();
                    // The first SIA unit with lines ends the whole scan and becomes the source,
                    // even if CBS positions were already collected; those positions are still
                    // returned.
                    if (list.Count > 0) { sgbd = cs; kind = 2; siaLines = list; break; }
                    if (sgbd == null) { sgbd = cs; kind = 2; }
                }
            }
            else if (sk == 0 && sgbd == null && IsKombi(cs) && JobNameSet(cs).Count > 0)
            {
                sgbd = cs; kind = 0;
            }
            i++; BusyTick(i, cand.Count, "Сервис: " + (string)m[0]);
        }
        FLog("[CBS] позиций " + items.Count + " из блоков: " + (cbsSgbds.Count > 0 ? string.Join(", ", cbsSgbds.ToArray()) : "нет"));
        return items;
    }

    // Объединение позиций по коду: позиция не от приборки важнее, второй источник — в altSgbd
    void MergeCbs(List<CbsItem> items, List<CbsItem> got)
    {
        foreach (CbsItem a in got)
        {
            CbsItem hit = null;
            // Codes match case-insensitively. A duplicate inside got merges with its earlier copy,
            // which is already in items.
            foreach (CbsItem b in items) if (string.Equals(b.code, a.code, StringComparison.OrdinalIgnoreCase)) { hit = b; break; }
            if (hit == null) { items.Add(a); continue; }
            // A position from a non-cluster unit replaces one from the cluster in the same slot,
            // and the cluster becomes altSgbd. Otherwise only the first different second source is
            // recorded.
            if (IsKombi(hit.sgbd) && !IsKombi(a.sgbd)) { a.altSgbd = hit.sgbd; items[items.IndexOf(hit)] = a; }
            else if (hit.altSgbd == null && !string.Equals(hit.sgbd, a.sgbd, StringComparison.OrdinalIgnoreCase))
                hit.altSgbd = a.sgbd;
        }
    }
}
