using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Ediabas;

internal partial class BackupApp : Form
{
    // Текст значения результата последнего job'а: текст, иначе число (DWord/Long) в инвариантной записи, иначе null.
    // Без единиц и украшений — вызывающие разбирают его через IntOf/RealOf/ParseNum.
    string ResultValueText(string name, ushort set)
    {
        string s;
        try { if (API.apiResultText(out s, name, set, "")) return (s ?? "").Trim(); } catch { }
        uint d;
        try { if (API.apiResultDWord(out d, name, set)) return d.ToString(CultureInfo.InvariantCulture); } catch { }
        int l;
        try { if (API.apiResultLong(out l, name, set)) return l.ToString(CultureInfo.InvariantCulture); } catch { }
        return null;
    }

    #region ЖИВЫЕ ДАННЫЕ — снимок датчиков (op 13) и общий сбор для живого режима и графиков

    void StartLive()
    {
        lock (_busyLock) { if (busy || op != 0) return; busy = true; }
        Ui(delegate { ShowPage(0); _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); });
        op = 13;
    }

    // пары {SGBD, job}: двигатель + блоки DSC/DXC/ABS и EGS/GETRIEBE профиля — тот же выбор, что в живом режиме
    List<string[]> LiveCandidates()
    {
        List<string[]> list = new List<string[]>();
        string eng = engineSgbd ?? "D_MOTOR";
        foreach (string j in LiveEngineJobs) list.Add(new string[] { eng, j });
        object[][] mods = MODS;
        if (mods != null)
            foreach (object[] o in mods)
            {
                string sg = (string)o[1], up = sg.ToUpper();
                string[] jobs = (up.Contains("DSC") || up.Contains("DXC") || up.Contains("ABS")) ? LiveChassisJobs
                     : (up.Contains("EGS") || up.Contains("GETRIEBE")) ? LiveTransJobs : null;
                if (jobs != null) foreach (string j in jobs) list.Add(new string[] { sg, j });
            }
        return list;
    }

    void DoLive()
    {
        FLog("[ЖИВЫЕ] === снимок " + DateTime.Now + " ===");
        _out = txtInfo;
        List<string[]> cands = LiveCandidates();
        Ui(delegate { bar.Maximum = Math.Max(1, cands.Count); bar.Value = 0; });
        Dictionary<string, string[]> found = new Dictionary<string, string[]>();
        int i = 0, src = 0;
        foreach (string[] c in cands)
        {
            if (scanStop || stop) break;
            BusyTick(i, cands.Count, "Живые данные: " + c[0] + " · " + c[1]);
            try { if (CollectLiveJob(c[0], c[1], found)) src++; } catch { }
            i++;
        }
        BusyTick(i, cands.Count, "Живые данные");
        double v = -1; try { v = CurrentVolt(); } catch { }
        LiveStore(found, null, "snap", 0);
        List<KeyValuePair<string, string[]>> keys = new List<KeyValuePair<string, string[]>>(found);
        keys.Sort(delegate (KeyValuePair<string, string[]> a, KeyValuePair<string, string[]> b)
        {
            int c = PrioNum(a.Value[2]).CompareTo(PrioNum(b.Value[2]));
            return c != 0 ? c : string.CompareOrdinal(a.Key, b.Key);
        });
        AppendStyled("ЖИВЫЕ ДАННЫЕ · " + DateTime.Now.ToString("HH:mm:ss") + (vin != null ? " · VIN " + vin : "") + "\r\n\r\n", th.FieldText, FontStyle.Bold);
        AppendStyled("  " + "Напряжение бортсети:".PadRight(34) + (v < 0 ? "—" : v.ToString("0.0", CultureInfo.InvariantCulture) + " В") + "\r\n\r\n", th.FieldText, FontStyle.Regular);
        if (keys.Count == 0)
            AppendStyled("Живых данных нет — блоки не отдали ни одного параметра. Включите зажигание или заведите двигатель.\r\n", CErrGray(), FontStyle.Italic);
        else
        {
            string lastGroup = null;
            foreach (KeyValuePair<string, string[]> k in keys)
            {
                string grp = LiveGroup(PrioNum(k.Value[2]));
                if (grp != lastGroup) { lastGroup = grp; AppendStyled("─── " + grp + " ───\r\n", CErrGreen(), FontStyle.Bold); }
                AppendStyled("  " + (k.Key + ":").PadRight(34) + k.Value[0] + (string.IsNullOrEmpty(k.Value[1]) ? "" : " " + k.Value[1]) + "\r\n", th.FieldText, FontStyle.Regular);
            }
            AppendStyled("\r\nПараметров: " + keys.Count + " (ответили job'ов: " + src + " из " + i + "). Для динамики заведите двигатель.\r\n", CErrGray(), FontStyle.Italic);
        }
        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        AppendLink("»  Обновлять непрерывно (живой режим)", "http://diagnost/livemon");
        AppendStyled("   — значения будут обновляться, с мин/макс.\r\n", CErrGray(), FontStyle.Italic);
        HistoryAdd("live", "параметров " + keys.Count + (scanStop ? " · ОСТАНОВЛЕН" : ""));
        EndBusy();
    }

    static int PrioNum(string s) { int p; return int.TryParse(s, out p) ? p : 99; }

    // Один job живых данных: каждый результат — по первому подходящему фрагменту LiveMap.
    // found[подпись] = {значение, ед., приоритет, сырое число (инвариантно) или null}.
    // Несколько результатов одной подписи в job'е (цилиндры, колёса) различаются суффиксом « · 1», « · ПЛ».
    bool CollectLiveJob(string sgbd, string job, Dictionary<string, string[]> found)
    {
        if (!JobOk(sgbd, job, 1500)) return false;
        ushort sets;
        if (!API.apiResultSets(out sets)) return false;
        bool added = false;
        HashSet<string> mine = new HashSet<string>();
        for (ushort s = 1; s <= sets; s++)
        {
            ushort cnt;
            if (!API.apiResultNumber(out cnt, s)) continue;
            for (ushort k = 1; k <= cnt; k++)
            {
                string nm;
                if (!API.apiResultName(out nm, k, s)) continue;
                string u = nm.ToUpperInvariant();
                // служебные, единицы и уставки (SOLL) — не измерения
                if (u == "JOB_STATUS" || u.EndsWith("_EINH") || u.Contains("SOLL")) continue;
                string[] row = null;
                foreach (string[] r in LiveMap) if (u.Contains(r[0])) { row = r; break; }
                if (row == null || (u.EndsWith("_TEXT") && !row[0].Contains("TEXT"))) continue;
                string v = ResultValueText(nm, s);
                if (string.IsNullOrEmpty(v)) continue;
                string label = row[1];
                string suf = LiveSuffix(u, row[0]);
                if (suf != null) label += " · " + suf;
                if (!mine.Add(label)) continue;
                string unit = row[2];
                if (unit.Length == 0 && u.EndsWith("_WERT")) unit = ResTxt(nm.Substring(0, nm.Length - 5) + "_EINH", s);
                double d = ParseNum(v);
                string shown = v, raw = null;
                if (!double.IsNaN(d))
                {
                    double a = Math.Abs(d);
                    shown = FmtNum(v, d == Math.Floor(d) || a >= 100 ? 0 : a >= 10 ? 1 : a >= 1 ? 2 : 3);
                    raw = d.ToString(CultureInfo.InvariantCulture);
                }
                found[label] = new string[] { shown, unit, row[3], raw };
                added = true;
            }
        }
        return added;
    }

    // номер цилиндра или колесо из остатка имени результата (без фрагмента LiveMap); null — нет
    static string LiveSuffix(string nameUpper, string frag)
    {
        foreach (string t in nameUpper.Replace(frag, "_").Split('_'))
        {
            switch (t)
            {
                case "VL": return "ПЛ";
                case "VR": return "ПП";
                case "HL": return "ЗЛ";
                case "HR": return "ЗП";
            }
            Match m = Regex.Match(t, "^(?:ZYL|CYL|Z)?(\\d+)$");
            if (m.Success) return m.Groups[1].Value;
        }
        return null;
    }

    // группа по полосе приоритета LiveMap (ELM: 10+i — двигатель)
    static string LiveGroup(int pr)
    {
        if (pr < 30) return "ДВИГАТЕЛЬ";
        if (pr < 40) return "ДВИЖЕНИЕ";
        if (pr < 50) return "АККУМУЛЯТОР";
        if (pr < 60) return "ТЕМПЕРАТУРЫ";
        if (pr < 70) return "ШАССИ / DSC";
        if (pr < 80) return "АКПП";
        return "ПРОЧЕЕ";
    }

    // приоритет подписи по LiveMap (подпись с суффиксом « · …» — по своей основе); нет — 99
    int PrioOfLabel(string label)
    {
        if (label == null) return 99;
        foreach (string[] r in LiveMap)
            if (label == r[1] || label.StartsWith(r[1] + " · ", StringComparison.Ordinal)) return int.Parse(r[3]);
        return 99;
    }

    // приоритет параметра графика: записанный при поиске, иначе по LiveMap
    int PrioOf(string name)
    {
        int p;
        lock (tripLock) { if (name != null && tripKeyPrio.TryGetValue(name, out p)) return p; }
        return PrioOfLabel(name);
    }

    string TripGroupOf(string name) { return LiveGroup(PrioOf(name)); }

    string TripFmtT(double seconds) { return ScopeView.FmtT(seconds); }

    #endregion

    #region ПРОБЕГ (op 12)

    void StartMileage()
    {
        lock (_busyLock) { if (busy || op != 0) return; busy = true; }
        Ui(delegate { ShowPage(0); _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); });
        op = 12;
    }

    void DoMileage()
    {
        FLog("[ПРОБЕГ] === " + DateTime.Now + " ===");
        _out = txtInfo;
        List<object[]> mods = OrderedMileageMods();
        Ui(delegate { bar.Maximum = Math.Max(1, mods.Count); bar.Value = 0; });
        List<MileRow> rows = new List<MileRow>();
        HashSet<string> seenVar = new HashSet<string>(), seenSig = new HashSet<string>();
        int mi = 0;
        foreach (object[] m in mods)
        {
            if (scanStop) break;
            MileRow r = new MileRow { label = (string)m[0], sgbd = (string)m[1] };
            BusyTick(mi, mods.Count, "Пробег: " + r.label);
            try { ReadMileageOf(r); } catch { }
            // тот же блок под другим SGBD (вариант или железо) — второй раз не показываем
            bool dupVar = r.found && r.variante != null && !seenVar.Add(r.variante);
            bool dupSig = !dupVar && r.hwSig != null && !seenSig.Add(r.hwSig);
            if (!dupVar && !dupSig) rows.Add(r);
            mi++;
            BusyTick(mi, mods.Count, "Пробег: " + r.label);
        }
        RenderMileage(rows);
        long mn = long.MaxValue, mx = 0;
        foreach (MileRow r in rows) if (r.found) { if (r.km < mn) mn = r.km; if (r.km > mx) mx = r.km; }
        int n = CountFound(rows);
        HistoryAdd("mileage", n == 0 ? "не прочитан" : "источников " + n + " · " + mx + " км" + (n > 1 ? " · разброс " + (mx - mn) + " км" : ""));
        EndBusy();
    }

    // блоки, которые спрашиваем о пробеге, — в порядке MileageHints
    List<object[]> OrderedMileageMods() { return OrderedByHints(MileageHints); }

    // ident (вариант и подпись железа — для отсева дублей), затем job'ы пробега до первого найденного
    void ReadMileageOf(MileRow r)
    {
        if (SkipAltEngine(r.sgbd, r.label)) { r.skipped = true; return; }
        bool ok = false;
        try { ok = JobRead(r.sgbd, "ident"); } catch { }
        if (!ok) return;
        r.variante = CurVariante();
        r.hwSig = HwSig();
        // список job'ов блока известен — пробуем только имеющиеся
        HashSet<string> names = JobNameSet(r.sgbd);
        foreach (string j in MileageJobs)
        {
            if (scanStop) return;
            if (names.Count > 0 && !names.Contains(j)) continue;
            bool go = false;
            try { go = JobOk(r.sgbd, j, 1500); } catch { }
            if (go && ScanMileageInResults(r, j)) return;
        }
    }

    int CountFound(List<MileRow> rows)
    {
        int n = 0;
        if (rows != null) foreach (MileRow r in rows) if (r.found) n++;
        return n;
    }

    #endregion

    #region ПЕРЕЗАПУСК МОДУЛЯ (op 18, вкладка ТЕСТЫ)

    void DoStgReset()
    {
        _out = txtTestLog;
        string sg = testSgbd;
        TLog("=== перезапуск модуля " + sg + " ===");
        // job'ы перезапуска из ResetJobs; если список job'ов блока известен — только имеющиеся
        HashSet<string> names = JobNameSet(sg);
        List<string> cands = new List<string>();
        foreach (string j in ResetJobs) if (names.Count == 0 || names.Contains(j)) cands.Add(j);
        if (cands.Count == 0)
        {
            TLog("  в " + sg + " нет job'а перезапуска (" + string.Join(", ", ResetJobs) + ").");
            HistoryAdd("stgreset", sg + " · нет job'а");
            EndBusy(); return;
        }
        string used = null;
        foreach (string j in cands)
        {
            if (scanStop) break;
            bool ok = false;
            try { ok = JobOk(sg, j, 4000) && JobStatusOk(); } catch { }
            TLog("  " + j + ": " + (ok ? "выполнен" : "не выполнен" + (JobStatusText() != null ? " (" + JobStatusText() + ")" : " (" + SafeErr() + ")")));
            if (ok) { used = j; break; }
        }
        if (used == null) { TLog("  перезапуск не выполнен."); HistoryAdd("stgreset", sg + " · не выполнен"); EndBusy(); return; }
        // модуль отваливается на 3-10 с: ждём и проверяем, что он снова отвечает на ident
        TLog("  жду возврата модуля…");
        int back = -1;
        for (int t = 0; t < 15 && !stop && !scanStop; t++)
        {
            BusyTick(t, 15, "Перезапуск " + sg + ": жду ответа");
            Thread.Sleep(1000);
            bool ok = false;
            if (t >= 2) { try { ok = JobRead(sg, "ident"); } catch { } }
            if (ok) { back = t + 1; break; }
        }
        TLog(back > 0 ? "  ✓ модуль снова на связи через ~" + back + " с." : "  модуль не ответил за 15 с — проверьте позже (или выключите/включите зажигание).");
        HistoryAdd("stgreset", sg + " · " + used + (back > 0 ? " · вернулся" : " · не вернулся"));
        TLog("=== готово ===");
        EndBusy();
    }

    #endregion

    #region СОН / ПРОБУЖДЕНИЕ — разбор наборов и отчёт (op 10)

    // значение «пусто»: нет, ноль, прочерк, заполнитель из 00/FF или слово «пусто»
    static bool WakeEmpty(string v)
    {
        string t = (v ?? "").Trim();
        if (t.Length == 0 || t == "-" || t == "--") return true;
        double d = ParseNum(t);
        if (!double.IsNaN(d)) return d == 0;
        if (t.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
        {
            long h; if (long.TryParse(t.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out h)) return h == 0;
        }
        string u = t.ToUpperInvariant();
        bool filler = true;
        foreach (char c in u) if (c != '0' && c != 'F' && c != ' ') { filler = false; break; }
        if (filler) return true;
        return u.Contains("NICHT BELEGT") || u.Contains("LEER") || u == "KEIN" || u == "NONE" || u == "EMPTY" || u.Contains("UNBELEGT");
    }

    // Один набор результатов wake-job'а → отчёт модуля по виду job'а. true — в наборе были значения.
    bool ProcessWakeSet(ModReport rep, string job, WakeKind kind, ushort set)
    {
        ushort cnt;
        if (!API.apiResultNumber(out cnt, set)) return false;
        List<string> parts = new List<string>();
        bool any = false, used = false;
        long t = long.MinValue; string reason = null;
        for (ushort k = 1; k <= cnt; k++)
        {
            string nm;
            if (!API.apiResultName(out nm, k, set)) continue;
            string u = nm.ToUpperInvariant();
            if (u == "JOB_STATUS" || u.EndsWith("_EINH")) continue;
            string v = ResultValueText(nm, set);
            if (string.IsNullOrEmpty(v)) continue;
            any = true;
            bool empty = WakeEmpty(v);
            if (!empty) used = true;
            if (u.Contains("GRUND") || u.Contains("REASON") || u.Contains("URSACHE") || u.Contains("QUELLE"))
            { if (!empty && (reason == null || u.EndsWith("_TEXT"))) reason = v; }
            if ((u.Contains("ZEIT") || u.Contains("TIME") || u.Contains("TIMER")) && !empty)
            { double d = ParseNum(v); if (!double.IsNaN(d) && (long)d > t) t = (long)d; }
            switch (kind)
            {
                case WakeKind.ActiveSignals:
                    if ((u.EndsWith("_WERT") || u.StartsWith("COMICRO_") || u.StartsWith("SWITCH_")) && !empty)
                    {
                        string lab = WakeFriendly(nm);
                        if (!rep.activeSignals.Contains(lab)) rep.activeSignals.Add(lab);
                    }
                    break;
                case WakeKind.Counters:
                    if (!empty || ParseNum(v) == 0) rep.counters[WakeFriendly(nm)] = v;
                    break;
                case WakeKind.History:
                    if (v.IndexOf('|') >= 0) { ElvEvent e = ParseElvLine(v); if (e != null) rep.elvEvents.Add(e); }
                    break;
                case WakeKind.Generic:
                    rep.rawLines++;
                    break;
            }
            if (!empty) parts.Add(nm + "=" + v);
        }
        // память сна и история — набор = одна запись: занятая или пустая
        if (kind == WakeKind.SleepMemory || kind == WakeKind.History)
        {
            bool sleep = kind == WakeKind.SleepMemory;
            if (used)
            {
                if (sleep) rep.sleepHistoryUsed++; else rep.eventHistoryUsed++;
                List<string> shown = sleep ? rep.sleepHistoryShown : rep.eventHistoryShown;
                if (shown.Count < 30) shown.Add(string.Join("; ", parts.ToArray()));
            }
            else if (any) { if (sleep) rep.sleepHistoryEmpty++; else rep.eventHistoryEmpty++; }
        }
        // причина пробуждения: из самой свежей записи (по времени), иначе из последней прочитанной
        if (reason != null && (t >= rep.wakeTopT || rep.lastWakeReason == null))
        {
            if (t > rep.wakeTopT) rep.wakeTopT = t;
            rep.lastWakeReason = reason;
            string ru = reason.ToUpperInvariant();
            rep.wakeBusOnly = WAKE_BUS_ONLY.Contains(WakeFriendly(reason)) || ru.Contains("DIAG") || ru.Contains("CAN") || ru.Contains("BUS");
        }
        return any;
    }

    void RenderWakeReports(List<ModReport> reps)
    {
        Ui(delegate
        {
            _out = txtInfo;
            int ans = 0, awake = 0, sess = 0;
            foreach (ModReport r in reps) { if (r.responded) ans++; if (r.isAwake) { awake++; if (r.sessionAwake) sess++; } }
            AppendStyled("СОН / ПРОБУЖДЕНИЕ · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + (vin != null ? " · VIN " + vin : "") + "\r\n", th.FieldText, FontStyle.Bold);
            AppendStyled("Только чтение: job'ы сна, пробуждения, истории и счётчиков. Ответили " + ans + " из " + reps.Count + " · активных " + awake + "\r\n\r\n", CErrGray(), FontStyle.Regular);
            AppendStyled("─── МОДУЛИ ───\r\n", CErrGreen(), FontStyle.Bold);
            foreach (ModReport r in reps)
            {
                AppendStyled("\r\n  " + (r.label + " (" + r.sgbd + "):").PadRight(46), th.FieldText, FontStyle.Bold);
                if (!r.responded) { AppendStyled("нет ответа\r\n", CErrGray(), FontStyle.Regular); continue; }
                if (!r.isAwake) AppendStyled("СПИТ\r\n", CErrGreen(), FontStyle.Bold);
                else if (r.sessionAwake) AppendStyled("АКТИВЕН(сессия)\r\n", CErrBlue(), FontStyle.Bold);
                else AppendStyled("АКТИВЕН\r\n", CErrRed(), FontStyle.Bold);
                if (r.activeSignals.Count > 0) AppendStyled("     сигналы: " + string.Join(", ", r.activeSignals.ToArray()) + "\r\n", r.sessionAwake ? CErrGray() : th.FieldText, FontStyle.Regular);
                if (!string.IsNullOrEmpty(r.lastWakeReason)) AppendStyled("     последняя причина пробуждения: " + WakeFriendly(r.lastWakeReason) + (r.wakeBusOnly ? "  (шина / диагностика)" : "") + "\r\n", th.FieldText, FontStyle.Regular);
                if (r.sleepHistoryUsed + r.sleepHistoryEmpty > 0)
                {
                    AppendStyled("     память сна: занято " + r.sleepHistoryUsed + " из " + (r.sleepHistoryUsed + r.sleepHistoryEmpty) + "\r\n", th.FieldText, FontStyle.Regular);
                    foreach (string s in r.sleepHistoryShown) AppendStyled("        " + s + "\r\n", CErrGray(), FontStyle.Regular);
                }
                if (r.eventHistoryUsed + r.eventHistoryEmpty > 0)
                {
                    AppendStyled("     история событий: занято " + r.eventHistoryUsed + " из " + (r.eventHistoryUsed + r.eventHistoryEmpty) + "\r\n", th.FieldText, FontStyle.Regular);
                    if (r.elvEvents.Count == 0) foreach (string s in r.eventHistoryShown) AppendStyled("        " + s + "\r\n", CErrGray(), FontStyle.Regular);
                }
                if (r.elvEvents.Count > 0)
                {
                    // события замка руля (ELV) — по группам ClassifyElv
                    Dictionary<string, int> byCls = new Dictionary<string, int>();
                    foreach (ElvEvent e in r.elvEvents) { string c = ClassifyElv(e); if (c == "skip") continue; int n; byCls.TryGetValue(c, out n); byCls[c] = n + 1; }
                    List<string> sum = new List<string>();
                    foreach (KeyValuePair<string, int> kv in byCls) sum.Add(kv.Key + " ×" + kv.Value);
                    AppendStyled("     события ELV: " + string.Join(", ", sum.ToArray()) + "\r\n", th.FieldText, FontStyle.Regular);
                    foreach (ElvEvent e in r.elvEvents)
                    {
                        string c = ClassifyElv(e);
                        if (c == "skip") continue;
                        AppendStyled("        [" + c + "] " + (e.timer.Length > 0 ? e.timer + " · " : "") + (e.code.Length > 0 ? e.code + " · " : "") + e.desc + "\r\n", c == "ERROR" || c == "SAFE" ? CErrRed() : c == "WUP" ? Color.DarkOrange : CErrGray(), FontStyle.Regular);
                    }
                }
                if (r.counters.Count > 0)
                    foreach (KeyValuePair<string, string> kv in r.counters) AppendStyled("     " + kv.Key + " = " + kv.Value + "\r\n", th.FieldText, FontStyle.Regular);
                if (r.jobsTried == 0) AppendStyled("     (в SGBD нет job'ов сна/пробуждения)\r\n", CErrGray(), FontStyle.Italic);
                else if (r.jobsWithData == 0) AppendStyled("     (job'ы сна/пробуждения: " + r.jobsTried + ", данных не вернули)\r\n", CErrGray(), FontStyle.Italic);
                else if (r.rawLines > 0) AppendStyled("     прочих значений: " + r.rawLines + "\r\n", CErrGray(), FontStyle.Italic);
            }
            AppendStyled("\r\n─── ИТОГ ───\r\n", CErrGreen(), FontStyle.Bold);
            List<string> keep = new List<string>();
            foreach (ModReport r in reps) if (r.isAwake && !r.sessionAwake) keep.Add(r.label + (r.activeSignals.Count > 0 ? " (" + string.Join(", ", r.activeSignals.ToArray()) + ")" : ""));
            if (ans == 0) AppendStyled("Ни один модуль не ответил — шина спит или нет связи.\r\n", CErrGray(), FontStyle.Bold);
            else if (keep.Count == 0) AppendStyled("Машину не держит активной ни один модуль" + (sess > 0 ? " (" + sess + " активны только из-за нашей диагностической сессии)" : "") + " — утечки по «бодрствованию» не видно.\r\n", CErrGreen(), FontStyle.Bold);
            else
            {
                AppendStyled("Машину держат активной:\r\n", CErrRed(), FontStyle.Bold);
                foreach (string s in keep) AppendStyled("   •  " + s + "\r\n", CErrRed(), FontStyle.Regular);
                AppendStyled("Проверьте эти блоки и их сигналы при выключенном зажигании и закрытой машине (через 30+ мин блоки должны уснуть).\r\n", CErrGray(), FontStyle.Italic);
            }
            try { txtInfo.SelectionStart = 0; txtInfo.ScrollToCaret(); } catch { }
        });
    }

    #endregion

    #region САЖЕВЫЙ ФИЛЬТР — отчёт (op 17)

    // {подпись, ед., фрагменты имени по приоритету}
    static readonly string[][] DpfRows = {
        new string[] { "Сажа (расчёт)", "г", "RUSSMASSE_BERECHNET", "RUSSMASSE_MODELL", "RUSSMASSE" },
        new string[] { "Сажа (по перепаду)", "г", "RUSSMASSE_GEMESSEN", "RUSSMASSE_DRUCK" },
        new string[] { "Загрузка фильтра", "%", "BELADUNG" },
        new string[] { "Зола", "г", "ASCHE" },
        new string[] { "Перепад давления", "hPa", "DIFFERENZDRUCK" },
        new string[] { "Т. выхлопа перед DPF", "°C", "ABGASTEMPERATUR", "TEMPERATUR" },
        new string[] { "Пробег после регенерации", "км", "SEIT_REGENERATION", "STRECKE_SEIT", "LETZTE_REGENERATION" },
        new string[] { "Остаточный ресурс", "км", "RESTLAUFSTRECKE" },
        new string[] { "Регенерация", "", "REGENERATION_AKTIV", "REGENERATION_STATUS", "REGENERATION" },
        new string[] { "Фильтр установлен", "", "VERBAUT" }
    };

    void RenderDpf(string sgbd, string job, Dictionary<string, string> fields, double volt, double rpm)
    {
        Ui(delegate
        {
            _out = txtInfo;
            AppendStyled("САЖЕВЫЙ ФИЛЬТР (DPF) · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + (vin != null ? " · VIN " + vin : "") + "\r\n\r\n", th.FieldText, FontStyle.Bold);
            if (sgbd == null || fields == null || fields.Count == 0)
            {
                AppendStyled("Данные сажевого фильтра не прочитаны: блок двигателя не ответил на DPF-job'ы.\r\n", CErrRed(), FontStyle.Bold);
                AppendStyled("(Бензиновый мотор без фильтра — или спит шина: включите зажигание.)\r\n", CErrGray(), FontStyle.Italic);
                return;
            }
            AppendStyled("Блок: " + sgbd + (job != null ? " · job " + job : "") + "\r\n", CErrGray(), FontStyle.Regular);
            AppendStyled("Напряжение: " + (volt < 0 ? "не измерено" : volt.ToString("0.0", CultureInfo.InvariantCulture) + " В") + (volt >= 0 && volt < 12 ? "  (низкое — подключите зарядное)" : "") + "\r\n", volt >= 0 && volt < 12 ? Color.DarkOrange : CErrGray(), FontStyle.Regular);
            if (double.IsNaN(rpm)) AppendStyled("Обороты: не прочитаны\r\n", CErrGray(), FontStyle.Regular);
            else if (rpm > 300) AppendStyled("Двигатель работает: " + rpm.ToString("0", CultureInfo.InvariantCulture) + " об/мин\r\n", CErrGray(), FontStyle.Regular);
            else AppendStyled("Двигатель заглушен — перепад давления и температура выхлопа показательны только на заведённом.\r\n", Color.DarkOrange, FontStyle.Regular);
            AppendStyled("\r\n─── СОСТОЯНИЕ ───\r\n", CErrGreen(), FontStyle.Bold);
            HashSet<string> shownKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            int rowsShown = 0;
            foreach (string[] r in DpfRows)
            {
                string key = null;
                for (int i = 2; i < r.Length && key == null; i++)
                    foreach (KeyValuePair<string, string> kv in fields)
                    {
                        string u = kv.Key.ToUpper();
                        if (u.Contains(r[i]) && !u.Contains("EINH") && !u.Contains("SG_ADR") && !shownKeys.Contains(kv.Key)) { key = kv.Key; break; }
                    }
                if (key == null) continue;
                shownKeys.Add(key);
                string val = fields[key], unit = r[1], eu;
                if (key.ToUpper().EndsWith("_WERT") && fields.TryGetValue(key.Substring(0, key.Length - 5) + "_EINH", out eu) && eu.Length > 0) unit = eu;
                double d = ParseNum(val);
                string txt = double.IsNaN(d) ? val : r[1].Length == 0 ? (d != 0 ? "да" : "нет") : FmtNum(val, Math.Abs(d) >= 100 || d == Math.Floor(d) ? 0 : 1);
                Color col = th.FieldText;
                // оценка только по загрузке в процентах: у пределов в граммах своё значение у каждого мотора
                if (r[0] == "Загрузка фильтра" && !double.IsNaN(d)) col = d >= 80 ? CErrRed() : d >= 50 ? Color.DarkOrange : CErrGreen();
                AppendStyled("  " + (r[0] + ":").PadRight(30) + txt + (double.IsNaN(d) || unit.Length == 0 ? "" : " " + unit) + "\r\n", col, FontStyle.Regular);
                rowsShown++;
            }
            if (rowsShown == 0) AppendStyled("  (известных полей нет — см. все поля ниже)\r\n", CErrGray(), FontStyle.Italic);
            string load = DpfField(fields, "BELADUNG");
            double ld = ParseNum(load);
            if (!double.IsNaN(ld) && ld >= 80) AppendStyled("\r\nФильтр почти полон — нужна регенерация (поездка по трассе 20+ мин или принудительный прожиг).\r\n", CErrRed(), FontStyle.Bold);
            AppendStyled("\r\n─── ВСЕ ПОЛЯ (" + fields.Count + ") ───\r\n", CErrGray(), FontStyle.Bold);
            List<string> names = new List<string>(fields.Keys);
            names.Sort(StringComparer.Ordinal);
            foreach (string n in names) AppendStyled("  " + n + " = " + fields[n] + "\r\n", CErrGray(), FontStyle.Regular);
            AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
            AppendLink("»  Принудительная регенерация (прожиг)…", "http://diagnost/dpfregen");
            AppendStyled("   — только на прогретом работающем двигателе.\r\n", CErrGray(), FontStyle.Italic);
            try { txtInfo.SelectionStart = 0; txtInfo.ScrollToCaret(); } catch { }
        });
    }

    #endregion

    #region ГРАФИКИ — запись поездки (op 30)

    // Вторая команда во время записи — остановка.
    void StartTrip()
    {
        if (tripRun) { tripRun = false; return; }
        lock (_busyLock) { if (busy || op != 0) return; busy = true; }
        op = 30;
    }

    // совпадает ли подпись с пресетом p (начало подписи); пресет 0 пуст — «свой выбор»
    static bool TripPresetHit(int p, string label)
    {
        if (p <= 0 || p >= TripPresetKeys.Length || label == null) return false;
        foreach (string k in TripPresetKeys[p]) if (label.StartsWith(k, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    // Отметить в списке параметры пресета p, остальные снять. Пресет 0 (пустой) отметки не трогает.
    void ApplyTripPreset(int p)
    {
        if (clbTrip == null || p <= 0 || p >= TripPresetKeys.Length || TripPresetKeys[p].Length == 0) return;
        for (int k = 0; k < clbTrip.Items.Count; k++)
        {
            string nm = clbTrip.Items[k].ToString();
            bool on = TripPresetHit(p, nm);
            clbTrip.SetItemChecked(k, on);
            lock (tripLock) { if (on) tripChecked.Add(nm); else tripChecked.Remove(nm); }
            if (scope != null) scope.SetVisible(nm, on);
        }
    }

    // Пауза между циклами опроса по режиму: 0 — без паузы, 1 — раз в секунду, 2 — раз в 5 с.
    static int TripPeriodMs(int mode) { return mode == 2 ? 5000 : mode == 1 ? 1000 : 0; }

    void DoTripLog()
    {
        tripRun = true;
        FLog("[ГРАФИКИ] === запись поездки " + DateTime.Now + " ===");
        Ui(delegate { scope.ClearAll(); clbTrip.Items.Clear(); lblTripStat.Text = "поиск параметров…"; });
        lock (tripLock) { tripKeyJob.Clear(); tripKeyPrio.Clear(); tripKeyUnit.Clear(); tripChecked.Clear(); }
        // 1) поиск: какие job'ы что отдают
        List<string[]> cands = LiveCandidates();
        Dictionary<string, string[]> keyJob = new Dictionary<string, string[]>();
        Dictionary<string, string[]> first = new Dictionary<string, string[]>();
        int ci = 0;
        foreach (string[] c in cands)
        {
            if (!tripRun || stop || scanStop) break;
            BusyTick(ci++, cands.Count, "Графики · поиск: " + c[0] + " · " + c[1]);
            Dictionary<string, string[]> found = new Dictionary<string, string[]>();
            try { if (!CollectLiveJob(c[0], c[1], found)) continue; } catch { continue; }
            foreach (KeyValuePair<string, string[]> kv in found)
                if (kv.Value[3] != null && !keyJob.ContainsKey(kv.Key)) { keyJob[kv.Key] = c; first[kv.Key] = kv.Value; }
        }
        List<string> cols = new List<string>(keyJob.Keys);
        cols.Sort(delegate (string a, string b) { int c = PrioNum(first[a][2]).CompareTo(PrioNum(first[b][2])); return c != 0 ? c : string.CompareOrdinal(a, b); });
        if (cols.Count == 0 || !tripRun || stop || scanStop)
        {
            string why = cols.Count == 0 ? "числовых живых данных нет — заведите двигатель" : "остановлено";
            Ui(delegate { lblTripStat.Text = why; });
            FLog("[ГРАФИКИ] " + why);
            tripRun = false;
            HistoryAdd("graph", "запись не начата: " + why);
            EndBusy(); return;
        }
        int preset = tripPreset;
        bool anyHit = false;
        foreach (string k in cols) if (TripPresetHit(preset, k)) { anyHit = true; break; }
        List<bool> on = new List<bool>();
        lock (tripLock)
        {
            foreach (string k in cols)
            {
                bool chk = !anyHit || TripPresetHit(preset, k);
                on.Add(chk);
                tripKeyJob[k] = keyJob[k]; tripKeyPrio[k] = PrioNum(first[k][2]); tripKeyUnit[k] = first[k][1] ?? "";
                if (chk) tripChecked.Add(k);
            }
        }
        Ui(delegate { for (int i = 0; i < cols.Count; i++) clbTrip.Items.Add(cols[i], on[i]); });
        // 2) CSV в «Рабочий стол\BMW_Backup\graphs»: t_сек;время;Подпись [ед.];…
        string dir = Path.Combine(DesktopRoot(), "graphs");
        try { Directory.CreateDirectory(dir); } catch { }
        string file = Path.Combine(dir, "trip_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
        StringBuilder hdr = new StringBuilder();
        hdr.Append("# Diagnost · запись поездки · ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm")).Append(vin != null ? " · VIN " + vin : "").Append(currentProfile != null ? " · " + currentProfile : "").Append("\r\n");
        hdr.Append("t_сек;время");
        foreach (string k in cols) { string un = first[k][1] ?? ""; hdr.Append(';').Append(k.Replace(';', ',')).Append(un.Length > 0 ? " [" + un + "]" : ""); }
        hdr.Append("\r\n");
        bool csvOk = true;
        try { File.WriteAllText(file, hdr.ToString(), Encoding.UTF8); } catch (Exception ex) { csvOk = false; FLog("[ГРАФИКИ] CSV не создан: " + ex.Message); }
        FLog("[ГРАФИКИ] параметров " + cols.Count + ", лог " + file);
        // 3) опрос по кругу: только job'ы отмеченных параметров
        Stopwatch sw = Stopwatch.StartNew();
        int cycles = 0;
        while (tripRun && !stop && !scanStop)
        {
            int period = TripPeriodMs(tripMode);
            long t0 = sw.ElapsedMilliseconds;
            List<string[]> jobs = new List<string[]>();
            HashSet<string> seen = new HashSet<string>(), chk;
            lock (tripLock)
                foreach (string k in (chk = new HashSet<string>(tripChecked)))
                {
                    string[] sj;
                    if (tripKeyJob.TryGetValue(k, out sj) && seen.Add(sj[0] + "|" + sj[1])) jobs.Add(sj);
                }
            Dictionary<string, string[]> vals = new Dictionary<string, string[]>();
            foreach (string[] sj in jobs)
            {
                if (!tripRun || stop) break;
                try { CollectLiveJob(sj[0], sj[1], vals); } catch { }
            }
            double t = sw.Elapsed.TotalSeconds;
            StringBuilder line = new StringBuilder();
            line.Append(t.ToString("0.00", CultureInfo.InvariantCulture)).Append(';').Append(DateTime.Now.ToString("HH:mm:ss.f"));
            int got = 0;
            foreach (string k in cols)
            {
                line.Append(';');
                string[] v; double d;
                if (!chk.Contains(k) || !vals.TryGetValue(k, out v) || v[3] == null || double.IsNaN(d = ParseNum(v[3]))) continue;
                line.Append(v[3]);
                scope.Feed(k, first[k][1] ?? "", t, d);
                got++;
            }
            cycles++;
            if (got > 0 && csvOk)
            {
                try { File.AppendAllText(file, line.Append("\r\n").ToString(), Encoding.UTF8); }
                catch (Exception ex) { csvOk = false; FLog("[ГРАФИКИ] CSV: " + ex.Message); }
            }
            string stat = "запись: " + Path.GetFileName(file) + " · " + TripFmtT(scope.Duration()) + " · точек " + scope.PointCount();
            Ui(delegate { lblTripStat.Text = stat; scope.Invalidate(); });
            BusyTick(cycles % 100, 100, "Графики: " + stat);
            // пауза по режиму — шагами по 100 мс, чтобы остановка срабатывала сразу
            while (tripRun && !stop && !scanStop && sw.ElapsedMilliseconds - t0 < Math.Max(100, period)) Thread.Sleep(100);
        }
        tripRun = false;
        string fin = "лог: " + Path.GetFileName(file) + " · " + TripFmtT(scope.Duration()) + " · точек " + scope.PointCount();
        Ui(delegate { lblTripStat.Text = fin; scope.Invalidate(); });
        HistoryAdd("graph", "запись " + Path.GetFileName(file) + " · " + TripFmtT(scope.Duration()) + " · параметров " + cols.Count + " · точек " + scope.PointCount());
        EndBusy();
    }

    #endregion
}
