using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Ediabas;

internal partial class BackupApp : Form
{
    #region ОШИБКИ — опрос памяти ошибок (op 2), стирание (op 5), условия ошибки (op 22), снимки

    // цель «условий ошибки» (op 22): блок и код — из ссылки uw/SGBD:КОД
    string uwSgbd, uwCode;
    readonly object _faultDbLock = new object();
    // метка перед условиями в FaultRec.extra: по ней в отчёте появляется ссылка «условия»
    const string UW_MARK = "условия: ";
    // задания стирания памяти ошибок — по порядку, до первого удачного
    static readonly string[] ClearJobs = { "FS_LOESCHEN", "STEUERN_FS_LOESCHEN", "FS_LOESCHEN_ALLE" };

    // ---------- op 2: опрос ошибок по всем блокам профиля ----------
    void DoErrors()
    {
        // OBD-II (ELM327): тот же op 2 идёт в свой опрос
        if (elmMode) { DoErrorsElm(); return; }
        FLog("[ОШИБКИ] === " + DateTime.Now + " ===");
        _out = txtErrors;
        EnsureFaultDb();
        object[][] mods = MODS;
        Ui(delegate { bar.Maximum = Math.Max(1, mods.Length); bar.Value = 0; });
        List<ScanRow> rows = new List<ScanRow>();
        List<string> dupes = new List<string>();
        HashSet<string> seenVar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> seenHw = new Dictionary<string, string>();
        int bi = 0;
        foreach (object[] m in mods)
        {
            if (scanStop) break;
            string label = (string)m[0];
            BusyTick(bi, mods.Length, "Ошибки: " + label);
            // ident — чтобы не читать один блок дважды под разными SGBD и отличить «чисто» от «не подтверждено»
            ModId mid = IdentifyOne(m);
            bi++;
            if (mid.status == "другой двигатель") { BusyTick(bi, mods.Length, "Ошибки: " + label); continue; }
            if (IsDupModule(mid, seenVar, seenHw, "ОШИБКИ"))
            {
                dupes.Add(mid.label + " (" + mid.sgbd + ") — тот же блок, прочитанный вторым SGBD");
                BusyTick(bi, mods.Length, "Ошибки: " + label);
                continue;
            }
            ScanRow row = new ScanRow { moduleLabel = mid.label, sgbd = mid.sgbd, confirmed = mid.confirmed };
            bool ok = false; try { ok = JobRead(row.sgbd, "fs_lesen"); } catch { }
            row.responded = ok;
            row.faults = ok ? ReadFaultsStructured() : new List<FaultRec>();
            if (ok) foreach (FaultRec f in row.faults) FLog("[ОШИБКИ] " + row.sgbd + ": " + f.code + " " + f.text + (string.IsNullOrEmpty(f.extra) ? "" : " · " + f.extra));
            rows.Add(row);
            BusyTick(bi, mods.Length, "Ошибки: " + label);
        }
        // прошлый снимок — до записи нового, иначе сравнивать будет не с чем
        lastScan = rows; lastDupes = dupes; LoadPrevErrSnapshot(); SaveErrSnapshot(rows);
        Ui(delegate { RenderErrors(rows, dupes); });
        int tot = 0, withF = 0, resp = 0;
        foreach (ScanRow r in rows) if (r.responded) { resp++; if (r.faults.Count > 0) { withF++; tot += r.faults.Count; } }
        HistoryAdd("errors", "ответили " + resp + "/" + rows.Count + " · с ошибками " + withF + " · ошибок " + tot + (scanStop ? " · ОСТАНОВЛЕН" : ""));
        EndBusy();
    }

    // перерисовать последний опрос (ссылка «« назад»)
    void RenderScanResults()
    {
        Ui(delegate
        {
            _out = txtErrors; txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear();
            RenderErrors(lastScan, lastDupes);
        });
    }

    int CountResponded(List<ScanRow> rows)
    {
        int n = 0;
        if (rows != null) foreach (ScanRow r in rows) if (r.responded) n++;
        return n;
    }

    // ключ сравнения ошибок: код, иначе текст (как SnapKey)
    static string FaultKey(FaultRec f)
    {
        return !string.IsNullOrEmpty(f.code) ? f.code : (f.text ?? "");
    }

    // ошибки последнего fs_lesen: наборы 1..n; пустые (без кода и текста) пропускаются
    List<FaultRec> ReadFaultsStructured()
    {
        List<FaultRec> list = new List<FaultRec>();
        ushort sets;
        if (!API.apiResultSets(out sets)) return list;
        for (ushort s = 1; s <= sets; s++)
        {
            string code = ResTxt("F_ORT_NR", s), text = ResTxt("F_ORT_TEXT", s);
            if (code.Length == 0 && text.Length == 0) continue;
            List<string> ex = new List<string>();
            string cnt = ResTxt("F_ANZ_TEXT", s);
            if (cnt.Length == 0) cnt = ResTxt("F_HFK", s);
            if (cnt.Length > 0) ex.Add("счётчик " + cnt);
            string pres = ResTxt("F_VORHANDEN_TEXT", s);
            if (pres.Length > 0) ex.Add(pres);
            string uwText = ResTxt("F_UW_TEXT", s);
            List<string> uw = new List<string>();
            foreach (string[] u in UwOfSet(s)) uw.Add(u[0] + "=" + u[1] + (u[2].Length > 0 ? " " + u[2] : ""));
            if (uw.Count > 0) ex.Add(UW_MARK + string.Join(", ", uw.ToArray()));
            else if (uwText.Length > 0) ex.Add(UW_MARK + uwText);
            list.Add(new FaultRec { code = code, text = text, extra = string.Join(" · ", ex.ToArray()) });
        }
        return list;
    }

    // текст результата набора s, "" если нет
    string ResTxt(string name, ushort s)
    {
        string v = null;
        try { v = ResultValueText(name, s); } catch { }
        return (v ?? "").Trim();
    }

    // условия (UW) одного набора: {подпись, значение, ед.}. Пары F_UWn_TEXT/_WERT/_EINH и одиночные F_UW_*.
    List<string[]> UwOfSet(ushort s)
    {
        List<string[]> res = new List<string[]>();
        ushort cnt;
        if (!API.apiResultNumber(out cnt, s)) return res;
        Regex pair = new Regex("^F_UW(\\d+)_(TEXT|WERT|EINH|NR)$", RegexOptions.IgnoreCase);
        HashSet<string> done = new HashSet<string>();
        for (ushort k = 1; k <= cnt; k++)
        {
            string nm;
            if (!API.apiResultName(out nm, k, s)) continue;
            string u = nm.ToUpperInvariant();
            if (!u.StartsWith("F_UW") || u == "F_UW_ANZ" || u == "F_UW_TEXT" || u.EndsWith("_EINH")) continue;
            Match pm = pair.Match(u);
            if (pm.Success)
            {
                string n = pm.Groups[1].Value;
                if (!done.Add(n)) continue;
                string t = ResTxt("F_UW" + n + "_TEXT", s), w = ResTxt("F_UW" + n + "_WERT", s), e = ResTxt("F_UW" + n + "_EINH", s);
                if (w.Length == 0) continue;
                string[] lab = UwLabelOf(t.Length > 0 ? t : nm);
                res.Add(new string[] { lab != null ? lab[0] : (t.Length > 0 ? t : nm), UwValue(w), e.Length > 0 ? e : (lab != null ? lab[1] : "") });
                continue;
            }
            string v = ResTxt(nm, s);
            if (v.Length == 0) continue;
            string[] label = UwLabelOf(u.Substring(4));
            string unit = ResTxt(nm + "_EINH", s);
            res.Add(new string[] { label != null ? label[0] : nm, UwValue(v), unit.Length > 0 ? unit : (label != null ? label[1] : "") });
        }
        return res;
    }

    // подпись условия по UwMap (первый подходящий фрагмент): {подпись, ед.} или null
    static string[] UwLabelOf(string nameOrText)
    {
        string u = (nameOrText ?? "").ToUpperInvariant();
        foreach (KeyValuePair<string, string[]> kv in UwLabels) if (u.Contains(kv.Key)) return kv.Value;
        return null;
    }

    // число из значения условия («  800 1/min» → «800»); без числа — текст как есть
    static string UwValue(string v)
    {
        Match m = UwNum.Match(v ?? "");
        return m.Success ? m.Value.Replace(',', '.') : (v ?? "");
    }

    // фрагмент → {подпись, ед.} в порядке UwMap (порядок вставки = порядок поиска)
    static Dictionary<string, string[]> BuildUwLabels()
    {
        Dictionary<string, string[]> d = new Dictionary<string, string[]>();
        foreach (string[] r in UwMap) if (!d.ContainsKey(r[0])) d.Add(r[0], new string[] { r[1], r[2] });
        return d;
    }

    static Regex MakeUwNum()
    {
        return new Regex("[-+]?\\d+(?:[.,]\\d+)?", RegexOptions.Compiled);
    }

    // ---------- вывод опроса ----------
    // Пишет в Out(): во время ПЛАНА это txtInfo, иначе txtErrors. Окно не очищает.
    void RenderErrors(List<ScanRow> rows, List<string> dupes)
    {
        if (rows == null) return;
        Dictionary<string, ScanRow> prevBy = new Dictionary<string, ScanRow>(StringComparer.OrdinalIgnoreCase);
        if (prevScan != null) foreach (ScanRow r in prevScan) if (!prevBy.ContainsKey(r.sgbd)) prevBy[r.sgbd] = r;
        string head = "ОШИБКИ · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + (vin != null ? " · VIN " + vin : "");
        AppendStyled(head + "\r\n", th.FieldText, FontStyle.Bold);
        if (prevScanStamp != null) AppendStyled("сравнение с прошлым опросом от " + prevScanStamp + "\r\n", CErrGray(), FontStyle.Italic);
        int withF = 0, tot = 0, clean = 0, unkn = 0, silent = 0, news = 0;
        foreach (ScanRow r in rows)
        {
            if (!r.responded) { silent++; continue; }
            if (r.faults.Count > 0) { withF++; tot += r.faults.Count; } else if (r.confirmed) clean++; else unkn++;
        }
        AppendStyled("Опрошено блоков: " + rows.Count + " · ответили " + CountResponded(rows) + " · с ошибками " + withF + " (ошибок " + tot + ")\r\n\r\n", CErrGray(), FontStyle.Regular);
        if (withF > 0)
        {
            AppendStyled("─── БЛОКИ С ОШИБКАМИ (" + withF + ") ───\r\n", CErrRed(), FontStyle.Bold);
            foreach (ScanRow r in rows)
            {
                if (!r.responded || r.faults.Count == 0) continue;
                ScanRow pr; bool cmp = prevBy.TryGetValue(r.sgbd, out pr) && pr.responded && pr.faults != null;
                HashSet<string> old = new HashSet<string>();
                if (cmp) foreach (FaultRec f in pr.faults) old.Add(FaultKey(f));
                AppendStyled("\r\n  " + r.moduleLabel + " (" + r.sgbd + ") — " + r.faults.Count + " ошиб.\r\n", th.FieldText, FontStyle.Bold);
                foreach (FaultRec f in r.faults)
                {
                    AppendStyled("    • ", th.FieldText, FontStyle.Regular);
                    if (!string.IsNullOrEmpty(f.code)) AppendLink(f.code, "http://diagnost/fault/" + Uri.EscapeDataString(r.sgbd + ":" + f.code));
                    AppendStyled("  " + (f.text ?? ""), CErrRed(), FontStyle.Regular);
                    if (cmp && !old.Contains(FaultKey(f))) { news++; AppendStyled("  НОВАЯ", Color.DarkOrange, FontStyle.Bold); }
                    AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
                    if (!string.IsNullOrEmpty(f.extra)) AppendStyled("        " + f.extra + "\r\n", CErrGray(), FontStyle.Regular);
                    if (!string.IsNullOrEmpty(f.code) && (f.extra ?? "").Contains(UW_MARK))
                    {
                        AppendStyled("        ", th.FieldText, FontStyle.Regular);
                        AppendLink("условия в момент ошибки", "http://diagnost/uw/" + Uri.EscapeDataString(r.sgbd + ":" + f.code));
                        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
                    }
                }
            }
            AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        }
        // ушли: были в прошлом опросе, нет сейчас — только у блоков, ответивших оба раза
        List<string> gone = new List<string>();
        foreach (ScanRow r in rows)
        {
            ScanRow pr;
            if (!r.responded || !prevBy.TryGetValue(r.sgbd, out pr) || !pr.responded || pr.faults == null) continue;
            HashSet<string> cur = new HashSet<string>();
            foreach (FaultRec f in r.faults) cur.Add(FaultKey(f));
            foreach (FaultRec f in pr.faults) if (!cur.Contains(FaultKey(f))) gone.Add(r.moduleLabel + ": " + f.code + "  " + f.text);
        }
        if (gone.Count > 0)
        {
            AppendStyled("─── УШЛИ С ПРОШЛОГО ОПРОСА (" + gone.Count + ") ───\r\n", CErrGreen(), FontStyle.Bold);
            foreach (string g in gone) AppendStyled("   •  " + g + "\r\n", CErrGreen(), FontStyle.Regular);
            AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        }
        if (clean > 0)
        {
            AppendStyled("─── БЕЗ ОШИБОК (" + clean + ") ───\r\n", CErrGreen(), FontStyle.Bold);
            foreach (ScanRow r in rows) if (r.responded && r.faults.Count == 0 && r.confirmed) AppendStyled("   •  " + r.moduleLabel + " (" + r.sgbd + ")\r\n", th.FieldText, FontStyle.Regular);
            AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        }
        if (unkn > 0)
        {
            AppendStyled("─── ОШИБОК НЕТ, НО БЛОК НЕ ОПОЗНАН (" + unkn + ") ───\r\n", Color.DarkOrange, FontStyle.Bold);
            foreach (ScanRow r in rows) if (r.responded && r.faults.Count == 0 && !r.confirmed) AppendStyled("   •  " + r.moduleLabel + " (" + r.sgbd + ")\r\n", th.FieldText, FontStyle.Regular);
            AppendStyled("   (ident не дал номера детали — пустая память ошибок может быть ответом другого варианта SGBD)\r\n\r\n", CErrGray(), FontStyle.Italic);
        }
        if (silent > 0)
        {
            AppendStyled("─── НЕТ ОТВЕТА (" + silent + ") ───\r\n", CErrGray(), FontStyle.Bold);
            foreach (ScanRow r in rows) if (!r.responded) AppendStyled("   •  " + r.moduleLabel + " (" + r.sgbd + ")\r\n", CErrGray(), FontStyle.Regular);
            AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        }
        if (dupes != null && dupes.Count > 0)
        {
            AppendStyled("─── НЕ ОПРАШИВАЛИСЬ ПОВТОРНО (" + dupes.Count + ") ───\r\n", CErrGray(), FontStyle.Bold);
            foreach (string d in dupes) AppendStyled("   •  " + d + "\r\n", CErrGray(), FontStyle.Regular);
            AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        }
        if (withF == 0 && CountResponded(rows) > 0) AppendStyled("Ошибок в ответивших блоках нет.\r\n", CErrGreen(), FontStyle.Bold);
        if (news > 0) AppendStyled("Новых с прошлого опроса: " + news + ".\r\n", Color.DarkOrange, FontStyle.Bold);
        if (withF > 0) AppendStyled("Код ошибки — ссылка на расшифровку.\r\n", CErrGray(), FontStyle.Italic);
        RichTextBox box = Out();
        try { box.SelectionStart = 0; box.ScrollToCaret(); } catch { }
    }

    // ---------- расшифровка одной ошибки (ссылка fault/SGBD:КОД) ----------
    void OpenFaultDetails(string key)
    {
        string sgbd = "", code = key ?? "";
        int i = code.IndexOf(':');
        if (i > 0) { sgbd = code.Substring(0, i); code = code.Substring(i + 1); }
        EnsureFaultDb();
        FaultEntry e = FaultLookup(sgbd, code);
        ScanRow row = null; FaultRec own = null;
        List<ScanRow> ls = lastScan;
        if (ls != null) foreach (ScanRow r in ls)
            if (string.Equals(r.sgbd, sgbd, StringComparison.OrdinalIgnoreCase) && r.faults != null)
                foreach (FaultRec f in r.faults) if (f.code == code) { row = r; own = f; break; }
        _out = txtErrors; txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear();
        AppendStyled("ОШИБКА " + code + (row != null ? " · " + row.moduleLabel : "") + (sgbd.Length > 0 ? " (" + sgbd + ")" : "") + "\r\n\r\n", th.FieldText, FontStyle.Bold);
        if (own != null)
        {
            AppendStyled("Текст блока: " + own.text + "\r\n", CErrRed(), FontStyle.Regular);
            if (!string.IsNullOrEmpty(own.extra)) AppendStyled(own.extra + "\r\n", CErrGray(), FontStyle.Regular);
            AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        }
        if (e == null)
        {
            AppendStyled("Расшифровки в базе ошибок нет — действует текст самого блока.\r\n", CErrGray(), FontStyle.Italic);
            AppendStyled("Своя база: " + FaultDbUserFile() + " (строка: SGBD:КОД|заголовок|описание|причина;…|шаг;…|связанные;…)\r\n", CErrGray(), FontStyle.Italic);
        }
        else
        {
            if (!string.IsNullOrEmpty(e.title)) AppendStyled(e.title + "\r\n", CErrBlue(), FontStyle.Bold);
            if (!string.IsNullOrEmpty(e.desc)) AppendStyled(e.desc + "\r\n", th.FieldText, FontStyle.Regular);
            FaultList("Возможные причины", e.causes);
            FaultList("Что проверить", e.steps);
            FaultList("Связанные ошибки", e.related);
        }
        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        if (own != null && (own.extra ?? "").Contains(UW_MARK))
        {
            AppendLink("условия в момент ошибки", "http://diagnost/uw/" + Uri.EscapeDataString(sgbd + ":" + code));
            AppendStyled("     ", th.FieldText, FontStyle.Regular);
        }
        AppendLink("« назад", "http://diagnost/back");
        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
    }

    void FaultList(string title, List<string> items)
    {
        if (items == null || items.Count == 0) return;
        AppendStyled("\r\n" + title + ":\r\n", CErrGreen(), FontStyle.Bold);
        foreach (string s in items) AppendStyled("   •  " + s + "\r\n", th.FieldText, FontStyle.Regular);
    }

    // поиск в базе: «SGBD:код», затем код; код пробуется и с префиксом 0x, и без
    FaultEntry FaultLookup(string sgbd, string code)
    {
        Dictionary<string, FaultEntry> db = faultDb;
        if (db == null || string.IsNullOrEmpty(code)) return null;
        string alt = code.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? code.Substring(2) : "0x" + code;
        FaultEntry f;
        foreach (string c in new string[] { code, alt })
        {
            if (!string.IsNullOrEmpty(sgbd) && db.TryGetValue(sgbd + ":" + c, out f)) return f;
            if (db.TryGetValue(c, out f)) return f;
        }
        return null;
    }

    static string FaultDbUserFile()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost", "fault_db.txt");
    }

    // база расшифровки ошибок: сначала файл пользователя, затем встроенная; один раз за запуск.
    // Строка: [SGBD:]КОД|заголовок|описание|причины через ;|шаги через ;|связанные через ;
    void EnsureFaultDb()
    {
        lock (_faultDbLock)
        {
            if (faultDb != null) return;
            Dictionary<string, FaultEntry> db = new Dictionary<string, FaultEntry>(StringComparer.OrdinalIgnoreCase);
            string user = FaultDbUserFile();
            if (File.Exists(user))
            {
                try { ParseFaultLines(db, File.ReadAllLines(user, Encoding.UTF8)); }
                catch (Exception ex) { FLog("EnsureFaultDb польз.файл: " + ex.Message); }
            }
            string[] packed = PackLines("fault_db.txt");
            if (packed != null) ParseFaultLines(db, packed);
            FLog(db.Count > 0 ? "[ОШИБКИ] база расшифровки: " + db.Count + " записей" : "[ОШИБКИ] база расшифровки пуста — текст блоков без расшифровки");
            faultDb = db;
        }
    }

    static void ParseFaultLines(Dictionary<string, FaultEntry> db, string[] lines)
    {
        foreach (string line in lines)
        {
            string l = line.Trim();
            if (l.Length == 0 || l.StartsWith("#")) continue;
            string[] p = l.Split('|');
            string key = p[0].Trim();
            // первая запись кода побеждает: файл пользователя читается первым
            if (key.Length == 0 || p.Length < 2 || db.ContainsKey(key)) continue;
            int c = key.IndexOf(':');
            FaultEntry e = new FaultEntry { code = c > 0 ? key.Substring(c + 1) : key, title = p[1].Trim(), desc = p.Length > 2 ? p[2].Trim() : "" };
            if (p.Length > 3) SplitInto(e.causes, p[3]);
            if (p.Length > 4) SplitInto(e.steps, p[4]);
            if (p.Length > 5) SplitInto(e.related, p[5]);
            db[key] = e;
        }
    }

    static void SplitInto(List<string> to, string s)
    {
        foreach (string x in s.Split(';')) if (x.Trim().Length > 0) to.Add(x.Trim());
    }

    // ---------- снимки опросов: err_<VIN>_yyyyMMdd_HHmmss.txt ----------
    static string ErrSnapDir()
    {
        string d = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost", "errsnap");
        try { Directory.CreateDirectory(d); } catch { }
        return d;
    }

    // прошлый опрос этой машины — последний снимок; без VIN или снимка — null
    void LoadPrevErrSnapshot()
    {
        prevScan = null; prevScanStamp = null;
        if (!HistVinOk(vin)) return;
        List<string> fs = ErrSnapFiles(vin);
        if (fs.Count == 0) return;
        string last = fs[fs.Count - 1];
        try
        {
            List<ScanRow> rows = new List<ScanRow>();
            foreach (SnapMod m in ParseSnapFile(last))
            {
                ScanRow r = new ScanRow { sgbd = m.sgbd, moduleLabel = m.label, responded = m.resp, faults = new List<FaultRec>() };
                foreach (string[] f in m.faults) r.faults.Add(new FaultRec { code = f[0], text = f[1], extra = f[2] });
                rows.Add(r);
            }
            prevScan = rows;
            prevScanStamp = SnapDateOf(SnapIdOf(last));
        }
        catch (Exception ex) { FLog("[ОШИБКИ] прошлый снимок не прочитан: " + ex.Message); }
    }

    void SaveErrSnapshot(List<ScanRow> rows)
    {
        DateTime now = DateTime.Now;
        lastScanStamp = now.ToString("yyyy-MM-dd HH:mm");
        if (!HistVinOk(vin) || rows == null) return;
        StringBuilder sb = new StringBuilder();
        foreach (ScanRow r in rows)
        {
            sb.Append("M|").Append(SnapField(r.sgbd)).Append('|').Append(SnapField(r.moduleLabel)).Append('|').Append(r.responded ? "1" : "0").Append("\r\n");
            if (r.faults != null) foreach (FaultRec f in r.faults)
                sb.Append("F|").Append(SnapField(r.sgbd)).Append('|').Append(SnapField(f.code)).Append('|').Append(SnapField(f.text)).Append('|').Append(SnapField(f.extra)).Append("\r\n");
        }
        string fp = Path.Combine(ErrSnapDir(), "err_" + vin + "_" + now.ToString("yyyyMMdd_HHmmss") + ".txt");
        try { File.WriteAllText(fp, sb.ToString(), new UTF8Encoding(false)); FLog("[ОШИБКИ] снимок: " + fp); }
        catch (Exception ex) { FLog("[ОШИБКИ] снимок не записан: " + ex.Message); }
    }

    // поле снимка: без '|' и переводов строк — иначе строка развалится при разборе
    static string SnapField(string s)
    {
        return (s ?? "").Replace('|', '/').Replace("\r", " ").Replace("\n", " ");
    }

    // ---------- op 5: стирание ошибок ----------
    void StartClear()
    {
        lock (_busyLock) { if (busy || op != 0) return; busy = true; }
        Ui(delegate { ShowPage(1); _out = txtErrors; txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear(); });
        op = 5;
    }

    void DoClearErrors()
    {
        if (elmMode) { DoClearElm(); return; }
        _out = txtErrors;
        FLog("[ОШИБКИ] === стирание " + DateTime.Now + " ===");
        // есть опрос — стираем только там, где нашлись ошибки; иначе — все блоки профиля
        List<object[]> targets = new List<object[]>();
        List<ScanRow> ls = lastScan;
        if (ls != null) { foreach (ScanRow r in ls) if (r.responded && r.faults.Count > 0) targets.Add(new object[] { r.moduleLabel, r.sgbd }); }
        else foreach (object[] m in MODS) if (!SkipAltEngine((string)m[1], (string)m[0])) targets.Add(m);
        AppendStyled("СТИРАНИЕ ОШИБОК · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + (vin != null ? " · VIN " + vin : "") + "\r\n\r\n", th.FieldText, FontStyle.Bold);
        if (targets.Count == 0) { AppendStyled("В последнем опросе ошибок нет — стирать нечего.\r\n", CErrGreen(), FontStyle.Bold); EndBusy(); return; }
        string what = ls != null ? "в " + targets.Count + " блоках с ошибками (по последнему опросу)" : "во ВСЕХ блоках профиля (" + targets.Count + ")";
        if (Ask("Стереть память ошибок " + what + "?\n\nСтёртые ошибки пропадут из блоков. Если причина не устранена, ошибка вернётся.\nЗапишите или сохраните отчёт до стирания.\n\nПродолжить?", "Стереть ошибки") != DialogResult.Yes)
        {
            AppendStyled("Отменено.\r\n", CErrGray(), FontStyle.Regular); EndBusy(); return;
        }
        Ui(delegate { bar.Maximum = Math.Max(1, targets.Count); bar.Value = 0; });
        int done = 0, cleared = 0, left = 0;
        foreach (object[] m in targets)
        {
            if (scanStop) break;
            string label = (string)m[0], sgbd = (string)m[1];
            BusyTick(done, targets.Count, "Стираю: " + label);
            string used = null;
            foreach (string j in ClearJobs)
            {
                bool ok = false;
                try { ok = JobOk(sgbd, j, 4000) && JobStatusOk(); } catch { }
                if (ok) { used = j; break; }
            }
            AppendStyled("  " + (label + " (" + sgbd + "):").PadRight(44), th.FieldText, FontStyle.Regular);
            if (used == null) AppendStyled("не стёрто (" + SafeErr() + ")\r\n", CErrRed(), FontStyle.Bold);
            else
            {
                cleared++;
                // перечитать: что вернулось сразу — присутствует сейчас, причина не устранена
                int back = -1;
                try { if (JobRead(sgbd, "fs_lesen")) back = ReadFaultsStructured().Count; } catch { }
                if (back > 0) left += back;
                AppendStyled("стёрто (" + used + ")" + (back > 0 ? " · вернулось сразу: " + back : "") + "\r\n", back > 0 ? Color.DarkOrange : CErrGreen(), FontStyle.Bold);
            }
            done++;
            BusyTick(done, targets.Count, "Стираю: " + label);
        }
        AppendStyled("\r\nСтёрто в " + cleared + " из " + targets.Count + " блоков." + (left > 0 ? " Вернулось сразу: " + left + " — эти ошибки присутствуют сейчас." : "") + "\r\n", cleared == targets.Count && left == 0 ? CErrGreen() : Color.DarkOrange, FontStyle.Bold);
        AppendStyled("Перечитайте ошибки («ОШИБКИ»), чтобы обновить отчёт.\r\n", CErrGray(), FontStyle.Italic);
        HistoryAdd("clear", "стёрто " + cleared + "/" + targets.Count + (left > 0 ? " · вернулось " + left : "") + (scanStop ? " · ОСТАНОВЛЕН" : ""));
        EndBusy();
    }

    // ---------- op 22: условия в момент ошибки (ссылка uw/SGBD:КОД) ----------
    void StartFreeze(string arg)
    {
        int i = (arg ?? "").IndexOf(':');
        if (i <= 0 || i == arg.Length - 1) return;
        lock (_busyLock) { if (busy || op != 0) return; busy = true; }
        uwSgbd = arg.Substring(0, i); uwCode = arg.Substring(i + 1);
        Ui(delegate { _out = txtErrors; txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear(); });
        op = 22;
    }

    void DoFreezeFrame()
    {
        _out = txtErrors;
        string sg = uwSgbd, code = uwCode;
        FLog("[ОШИБКИ] условия " + sg + " " + code);
        AppendStyled("УСЛОВИЯ В МОМЕНТ ОШИБКИ · " + code + " · " + (LabelOfSgbd(sg) ?? sg) + " (" + sg + ")\r\n\r\n", th.FieldText, FontStyle.Bold);
        List<string[]> uw = new List<string[]>();
        string src = null, text = "", cnt = "";
        // 1) подробности ошибки по её коду; 2) иначе — набор этой ошибки из fs_lesen
        bool det = false;
        try { det = JobOkP(sg, "FS_LESEN_DETAIL", code, 4000) && JobStatusOk(); } catch { }
        ushort sets = 0;
        if (det && API.apiResultSets(out sets))
        {
            for (ushort s = 1; s <= sets; s++)
            {
                uw.AddRange(UwOfSet(s));
                if (text.Length == 0) text = ResTxt("F_ORT_TEXT", s);
                if (cnt.Length == 0) cnt = ResTxt("F_ANZ_TEXT", s);
                if (cnt.Length == 0) cnt = ResTxt("F_HFK", s);
            }
            src = "FS_LESEN_DETAIL";
        }
        if (uw.Count == 0)
        {
            bool ok = false; try { ok = JobRead(sg, "fs_lesen"); } catch { }
            if (ok && API.apiResultSets(out sets))
                for (ushort s = 1; s <= sets; s++)
                {
                    if (ResTxt("F_ORT_NR", s) != code) continue;
                    uw = UwOfSet(s);
                    text = ResTxt("F_ORT_TEXT", s);
                    cnt = ResTxt("F_ANZ_TEXT", s); if (cnt.Length == 0) cnt = ResTxt("F_HFK", s);
                    src = "FS_LESEN";
                    break;
                }
            else if (!ok && !det) AppendStyled("Блок не ответил: " + SafeErr() + "\r\n", CErrRed(), FontStyle.Bold);
        }
        if (text.Length > 0) AppendStyled("  " + text + "\r\n", CErrRed(), FontStyle.Regular);
        if (cnt.Length > 0) AppendStyled("  счётчик: " + cnt + "\r\n", CErrGray(), FontStyle.Regular);
        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        if (uw.Count == 0) AppendStyled(src == null ? "Ошибки " + code + " в памяти блока нет (стёрта?).\r\n" : "Блок не сохранил условий для этой ошибки.\r\n", CErrGray(), FontStyle.Italic);
        else
        {
            AppendStyled("─── УСЛОВИЯ (" + src + ") ───\r\n", CErrGreen(), FontStyle.Bold);
            foreach (string[] u in uw) AppendStyled("  " + (u[0] + ":").PadRight(30) + u[1] + (u[2].Length > 0 ? " " + u[2] : "") + "\r\n", th.FieldText, FontStyle.Regular);
        }
        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        AppendLink("« назад", "http://diagnost/back");
        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        HistoryAdd("freeze", sg + " " + code + " · условий " + uw.Count);
        EndBusy();
    }

    #endregion
}
