/*
 * Reads odometer values from diagnostic job results so they can be compared across modules, runs a
 * live-data loop that polls sensor jobs and redraws them with trend and min/max, and builds
 * per-module identity records from ident job results while dropping duplicates. Every reader here
 * pulls names and values from the results of the job that ran last through the API calls, so a
 * reader must run right after its job and before the next one. The Start methods set busy and op,
 * the Do methods do the work and finish with EndBusy, and liveMonRun, stop and scanStop end the
 * loops.
 */
using System;
using System.Drawing;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Windows.Forms;
using Ediabas;

internal partial class BackupApp : Form {

    // СВЕРКА ПРОБЕГА между блоками — детектор скрутки: разные блоки должны давать тот же пробег;
    // расхождение = одометр открутили.
    private bool ScanMileageInResults(MileRow r, string srcJob) {
        ushort sets;
        // If the result set count can't be read, nothing is scanned and r is left unchanged.
        if (!API.apiResultSets(out sets)) return false;
        ushort s, cnt, j;
        string nm = null;
        // The loop runs from set 0 through sets inclusive, so the first set is scanned along with
        // the numbered result sets.
        for (s = 0; s <= sets; s++) {
            // Sets and results that can't be read are skipped rather than aborting the scan.
            if (!API.apiResultNumber(out cnt, s)) continue;
            for (j = 1; j <= cnt; j++) {
                if (!API.apiResultName(out nm, j, s)) continue;
                string cand = nm.ToUpper();
                bool isMil = false;
                // cand is already upper-cased, and the comparison ignores case anyway, so
                // MileageFields entries match in any case.
                foreach (string mf in MileageFields) {   // точное имя
                    if (string.Equals(cand, mf, StringComparison.OrdinalIgnoreCase)) { isMil = true; break; }
                }
                // The substring checks only work because cand is upper-cased, as Contains here is
                // case-sensitive. STAT_KM names are taken unless they contain STAND_BY.
                if (!isMil) {
                    // альтернативные имена результата с пробегом:
                    if (cand.Contains("KILOMETERSTAND") || cand.Contains("LAUFLEISTUNG") ||
                        (cand.StartsWith("STAT_KM") && !cand.Contains("STAND_BY")) || cand == "MILEAGE") isMil = true;
                }
                // A GWSZ name counts only when it has none of the listed words, so for example a
                // name with OFFSET or COUNT in it is passed over.
                if (!isMil && cand.Contains("GWSZ") &&
                    !cand.Contains("OFFSET") && !cand.Contains("KORREKTUR") && !cand.Contains("DIFF") &&
                    !cand.Contains("EINH") && !cand.Contains("SCHWELLE") && !cand.Contains("ZAEHLER") && !cand.Contains("COUNT")) isMil = true;
                if (!isMil) continue;
                long km;
                // The first matching result whose value lies between 101 and 4,999,999 wins. A
                // mileage-like name with an unreadable or out-of-range value does not stop the
                // scan.
                if (TryReadKm(nm, s, out km) && km > 100 && km < 5000000) {
                    // source records where the value came from as job:result, for example
                    // "X:KILOMETERSTAND", and it is shown later in the report.
                    r.km = km; r.source = srcJob + ":" + nm; r.found = true; return true;
                }
            }
        }
        return false;
    }
    
    /// <summary>
    /// Tries the value as a DWord, then as a Long, then as text, and the first form that gives a
    /// number between 101 and 4,999,999 is returned. km is 0 whenever it returns false.
    /// </summary>
    private bool TryReadKm(string name, ushort s, out long km) {
        km = 0;
        uint d; 
        // Exceptions from a numeric read are swallowed so the next form is still tried.
        try { if (API.apiResultDWord(out d, name, s) && d > 100 && d < 5000000) { km = d; return true; } } catch { }
        int iv; 
        try { if (API.apiResultLong(out iv, name, s) && iv > 100 && iv < 5000000) { km = iv; return true; } } catch { }
        string txt;
        if (API.apiResultText(out txt, name, s, "")) {
            // Spaces are removed. A separator followed by exactly three digits separates
            // thousands and is dropped: "123,456" becomes 123456. Otherwise the fractional part is
            // cut off: "45 678,9" becomes "45678.9", then 45678.
            string t = (txt ?? "").Replace(" ", "").Replace(",", ".").Trim();
            int dot = t.IndexOf('.');
            // Only the first separator is looked at. "1.234.567" has 8 characters after it, so it
            // is cut to "1", which then fails the range check. "12.5" becomes "12" and also fails.
            if (dot >= 0) t = t.Length - dot == 4 ? t.Remove(dot, 1) : t.Substring(0, dot);
            long lv; if (long.TryParse(t, out lv) && lv > 100 && lv < 5000000) { km = lv; return true; }
        }
        return false;
    }
    
    private void RenderMileage(List<MileRow> rows) {
        // The whole report, including the clearing of the old text, is built inside this one
        // delegate.
        Ui(delegate {
            _out = txtInfo;                    // явно в Debug
            txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear();
            AppendStyled("СВЕРКА ПРОБЕГА · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + (vin != null ? " · VIN " + vin : "") + "\r\n\r\n", th.FieldText, FontStyle.Bold);
            int n = 0; long mn = long.MaxValue, mx = 0;
            // Only rows with found set count. mx can start at 0 because any found value is above
            // 100.
            foreach (MileRow r in rows) if (r.found) { n++; if (r.km < mn) mn = r.km; if (r.km > mx) mx = r.km; }
            if (n == 0) {
                AppendStyled("Ни один модуль не вернул читаемый пробег.\r\n", CErrRed(), FontStyle.Bold);
                AppendStyled("(Это нормально на спящей шине — KOMBI/CAS должны быть пробуждены: включить зажигание.)\r\n", CErrGray(), FontStyle.Italic);
                return;
            } else {
                // span is the gap between the highest and lowest reading. Readings of 150,210 and
                // 151,900 give 1,690.
                long span = mx - mn;
                // With one source mn equals mx, so no spread is computed or judged.
                if (n < 2) {
                    AppendStyled("Одометр: " + mx.ToString("#,##0") + " км\r\n", CErrGreen(), FontStyle.Bold);
                    AppendStyled("(прочитан 1 источник — приборка, основной счётчик. Сверка на скрутку сравнивает пробег\r\nиз нескольких блоков; она срабатывает, когда пробег отдают >=2 блока — на этом кузове это приборка.)\r\n\r\n", CErrGray(), FontStyle.Regular);
                } else {
                    // Below 200 km counts as a match and 2,000 km or more as a discrepancy, with
                    // anything between shown as close. The 1,690 km example falls in the middle
                    // band and is colored orange on the next line.
                    string verdict = span < 200 ? "СОВПАДАЕТ (разброс " + span + " км) — следов скрутки нет" : (span < 2000 ? "близко (разброс " + span + " км)" : "РАСХОЖДЕНИЕ! разброс " + span + " км — возможна скрутка");
                    AppendStyled("Сверка " + n + " источников:  ", th.FieldText, FontStyle.Regular);
                    AppendStyled(verdict + "\r\n\r\n", span >= 2000 ? CErrRed() : (span >= 200 ? Color.DarkOrange : CErrGreen()), FontStyle.Bold);
                }
                AppendStyled("─── ПОКАЗАНИЯ ───\r\n", CErrGreen(), FontStyle.Bold);
                foreach (MileRow r in rows) if (r.found) AppendStyled("   " + r.km.ToString("#,##0").PadLeft(10) + " км   ·  " + r.label + "  (" + r.source + ")\r\n", th.FieldText, FontStyle.Regular);
                // Rows without a reading are split into those never queried (skipped) and those
                // that were queried but gave nothing.
                int miss = 0, skipd = 0;
                foreach (MileRow r in rows) { if (!r.found) { if (r.skipped) skipd++; else miss++; } }
                if (miss > 0) {
                    AppendStyled("\r\n─── БЕЗ ПРОБЕГА (" + miss + ") ───\r\n", CErrGray(), FontStyle.Bold);
                    foreach (MileRow r in rows) if (!r.found && !r.skipped) AppendStyled("   •  " + r.label + " (" + r.sgbd + ")\r\n", CErrGray(), FontStyle.Regular);
                }
                if (skipd > 0) {
                    // When engineSgbd is null, a fixed word stands in place of the module name in
                    // the heading.
                    AppendStyled("\r\n─── НЕ ОПРАШИВАЛИСЬ (" + skipd + ") — двигатель этой машины " + (engineSgbd ?? "определён") + " ───\r\n", CErrGray(), FontStyle.Bold);
                    foreach (MileRow r in rows) if (!r.found && r.skipped) AppendStyled("   •  " + r.label + " (" + r.sgbd + ")\r\n", CErrGray(), FontStyle.Regular);
                }
            }
            // Scrolls back to the top. A failure here is ignored so it can't lose the report.
            try { txtInfo.SelectionStart = 0; txtInfo.ScrollToCaret(); } catch { }
        });
    }
    
    private void StartMonitor() {
        // A second start while the monitor runs, or while another operation holds busy, is
        // ignored.
        if (liveMonRun || busy) return;
        liveMonRun = true;
        Ui(delegate { _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); 
        AppendStyled("ЖИВОЙ РЕЖИМ запускается…\r\n", CErrGray(), FontStyle.Italic); });
        busy = true; op = 24;  // код живого режима
        
    }

    /// <summary>
    /// Only clears the flag, so the loop ends at its next check, at the latest after the current
    /// job or one 100 ms sleep step.
    /// </summary>
    private void StopMonitor() { liveMonRun = false; }
    
    private void DoMonitor() {
        // In adapter mode the separate loop below is used instead of the job-based one.
        if (elmMode) { DoMonitorElm(); return; }
        // mm keeps {min, max, last} per parameter name across all cycles. active holds the {sgbd,
        // job} pairs that returned data in the last full scan.
        Dictionary<string, double[]> mm = new Dictionary<string, double[]>();
        int cycles = 0;
        List<string[]> active = null; DateTime lastFull = DateTime.MinValue;
        while (liveMonRun && !stop) {                        
            if (scanStop) { liveMonRun = false; TLog("⏹ ОСТАНОВЛЕНО пользователем"); break; }
            Dictionary<string, string[]> found = new Dictionary<string, string[]>();
            // A full discovery scan runs on the first cycle and then every 30 seconds. Cycles in
            // between only poll the pairs in active.
            bool full = (active == null) || ((DateTime.Now - lastFull).TotalSeconds >= 30);
            if (full) {
                lastFull = DateTime.Now;
                List<string[]> list = new List<string[]>();
                // Engine jobs go to the detected engine module, or to "D_MOTOR" if none was
                // detected.
                string eng = engineSgbd != null ? engineSgbd : "D_MOTOR";
                int pr = 0; int total = LiveEngineJobs.Length;
                foreach (string j in LiveEngineJobs) {
                    if (!liveMonRun || stop || scanStop) break;
                    BusyTick(pr++, total, "Живой режим · поиск данных: " + eng);
                    // Each job that returns data is rendered at once, so values appear one by one
                    // during the slow discovery pass. A throwing job is simply left out of active.
                    try { if (CollectLiveJob(eng, j, found)) { list.Add(new string[] { eng, j }); RenderMonitor(found, mm, cycles); } } catch { }
                }
                if (MODS != null) {
                    foreach (object[] o in MODS) {
                        if (!liveMonRun || stop || scanStop) break;
                        // Each MODS entry holds the module name at index 1. Names containing DSC,
                        // DXC or ABS get the chassis jobs, names containing EGS or GETRIEBE get
                        // the transmission jobs, and all others are not polled.
                        string sg = (string)o[1], up = sg.ToUpper();
                        string[] jobs = (up.Contains("DSC") || up.Contains("DXC") || up.Contains("ABS")) ? LiveChassisJobs
                             : (up.Contains("EGS") || up.Contains("GETRIEBE")) ? LiveTransJobs : null;
                        if (jobs == null) continue;
                        foreach (string j in jobs) {
                            if (!liveMonRun || stop || scanStop) break;
                            BusyTick(pr++, pr + jobs.Length, "Живой режим · поиск данных: " + sg);
                            try { if (CollectLiveJob(sg, j, found)) { list.Add(new string[] { sg, j }); RenderMonitor(found, mm, cycles); } } catch { }
                        }
                    }
                }
                // If discovery found nothing, active is an empty list, so the fast cycles collect
                // nothing until the next full scan.
                active = list;                                // set sample list
            } else {
                foreach (string[] a in active) {
                    if (!liveMonRun) break;
                    try { CollectLiveJob(a[0], a[1], found); } catch { }
                }
            }
            cycles++;
            // found is rebuilt every cycle, so a parameter that stops answering disappears from
            // the display. Its entry in mm remains.
            RenderMonitor(found, mm, cycles);
            // The pause is split into 100 ms steps so a stop request is noticed within about 100
            // ms.
            for (int w = 0; w < 3 && (liveMonRun && !stop); w++) Thread.Sleep(100);   // ~0.3с паузы между циклами (cap ~3/с)
        }
        // Reached however the loop ends, so the flag is cleared and busy is released on every exit
        // path.
        liveMonRun = false;
        EndBusy();
    }
    
    private void DoMonitorElm() {
        Dictionary<string, double[]> mm = new Dictionary<string, double[]>();
        int cycles = 0;
        while (liveMonRun && !stop) {
            if (scanStop) { liveMonRun = false; TLog("⏹ ОСТАНОВЛЕНО пользователем"); break; }
            // A missing or not-ready adapter ends the loop with a log line. The cleanup after the
            // loop still runs.
            if (elm == null || !elm.Ready) { TLog("Адаптер не подключён."); break; }
            Dictionary<string, string[]> found = new Dictionary<string, string[]>();
            // The second argument passed to ElmCollectLive here is always true.
            ElmCollectLive(found, true);
            cycles++;
            RenderMonitor(found, mm, cycles);
            for (int w = 0; w < 3 && (liveMonRun && !stop); w++) Thread.Sleep(100);
        }
        liveMonRun = false;
        EndBusy();
    }
    
    private void RenderMonitor(Dictionary<string, string[]> found, Dictionary<string, double[]> mm, int cycles) {
        List<string[]> disp = new List<string[]>();   // sgbd,param,val,raw,unit,trend,min,max
        // Each found value holds the displayed value at 0, the unit at 1, an integer group key as
        // text at 2 and an optional numeric value at 3. disp reorders these so that 0 is the key,
        // 1 the name, 2 the value, 3 the unit and 4 the numeric value, with 5 to 7 filled below.
        foreach (KeyValuePair<string, string[]> kv in found) disp.Add(new string[] { kv.Value[2], kv.Key, kv.Value[0], kv.Value[1], (kv.Value.Length > 3 ? kv.Value[3] : null), null, null, null });
        // int.Parse throws if a group key isn't integer text. List.Sort is not stable, so rows
        // with equal keys may swap order between cycles.
        disp.Sort(delegate(string[] a, string[] b) { return int.Parse(a[0]).CompareTo(int.Parse(b[0])); });   
        foreach (string[] o in disp) {
            // The separate numeric value is preferred for trends. Rows whose number can't be
            // parsed keep null trend fields and are printed without min/max.
            double dv = (o[4] != null ? ParseNum(o[4]) : ParseNum(o[2]));
            if (double.IsNaN(dv)) continue;
            double[] mmv;
            // On first sight min, max and last are all seeded with the value, so the first trend
            // shown is "=".
            if (!mm.TryGetValue(o[1], out mmv)) { mmv = new double[] { dv, dv, dv }; mm[o[1]] = mmv; }
            // A change must exceed the larger of 0.5 or 1% of the last value. After 2000, a
            // reading of 2015 shows "=" and 2025 shows "+". After 30, the tolerance is 0.5.
            double tol = Math.Max(0.5, Math.Abs(mmv[2]) * 0.01);
            o[5] = (dv > mmv[2] + tol) ? "+" : (dv < mmv[2] - tol) ? "-" : "="; 
            if (dv < mmv[0]) mmv[0] = dv;
            if (dv > mmv[1]) mmv[1] = dv;
            // The last value is updated after the comparison, so the trend always compares against
            // the previous cycle.
            mmv[2] = dv; o[6] = FmtNum(mmv[0].ToString(CultureInfo.InvariantCulture), 0); o[7] = FmtNum(mmv[1].ToString(CultureInfo.InvariantCulture), 0);
        }
        // The same found and mm data is passed to LiveStore under "mon" before the display is
        // redrawn.
        LiveStore(found, mm, "mon", cycles);
        Ui(delegate {
            bool frozen = false; 
            // Repainting is switched off while the box is cleared and refilled. frozen records
            // whether it must be switched back on.
            try { if (txtInfo.IsHandleCreated) { SendMessage(txtInfo.Handle, WM_SETREDRAW, 0, 0); frozen = true; } } catch { }
            try {
                _out = txtInfo;                    
                txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear();
                AppendStyled("ЖИВОЙ РЕЖИМ · " + DateTime.Now.ToString("HH:mm:ss") + " · цикл " + cycles + "   ", th.FieldText, FontStyle.Bold);
                AppendLink("× Остановить", "http://diagnost/livemonstop");
                AppendStyled("\r\n\r\n", th.FieldText, FontStyle.Regular);
                if (disp.Count == 0) {
                    AppendStyled("Нет живых данных — заведите двигатель (на спящей шине датчики недоступны).\r\n", CErrGray(), FontStyle.Italic);
                } else {
                    string lastGroup = null;
                    foreach (string[] o in disp) {
                        // A header is written whenever the group differs from the previous row's,
                        // so a group appears only once only if all its keys sort next to each
                        // other.
                        string grp = LiveGroup(int.Parse(o[0]));
                        if (grp != lastGroup) { lastGroup = grp; AppendStyled("─── " + grp + " ───\r\n", CErrGreen(), FontStyle.Bold); }
                        string nm = o[1], val = o[2], unit = o[3];
                        if (o[5] != null) AppendStyled("  " + (nm + ":").PadRight(26) + (val + (string.IsNullOrEmpty(unit) ? "" : " " + unit)).PadRight(13) + " " + o[5] + "   мин " + o[6] + " / макс " + o[7] + "\r\n", th.FieldText, FontStyle.Regular);
                        else AppendStyled("  " + (nm + ":").PadRight(26) + val + (string.IsNullOrEmpty(unit) ? "" : " " + unit) + "\r\n", th.FieldText, FontStyle.Regular);
                    }
                    try { txtInfo.SelectionStart = 0; } catch { }
                }
            } finally {
                // This runs in finally, so repainting is restored even if writing the text throws.
                if (frozen) { 
                    try { SendMessage(txtInfo.Handle, WM_SETREDRAW, 1, 0); txtInfo.Invalidate(); } catch { }   // закончили с выводом — включили перерисовку
                }
            }
        });
    }
    
    /// <summary>
    /// Set 0 is tried first, then sets 1 through the reported count. The first non-blank value is
    /// returned trimmed, and "" means no set had it.
    /// </summary>
    private string IdentText(string name) {
        string s;
        if (API.apiResultText(out s, name, 0, "")) if (!string.IsNullOrEmpty((s ?? "").Trim())) return s.Trim();
        ushort sets;
        if (API.apiResultSets(out sets)) for (ushort si = 1; si <= sets; si++)
            if (API.apiResultText(out s, name, si, "")) if (!string.IsNullOrEmpty((s ?? "").Trim())) return s.Trim();
        return "";
    }

    /// <summary>
    /// Names are tried in priority order and the first non-empty value wins. With no names, or no
    /// match, the result is "".
    /// </summary>
    private string IdentTextAny(params string[] names) {
        foreach (string n in names) {
            string v = IdentText(n);
            if (!string.IsNullOrEmpty(v)) return v;
        }
        return "";
    }
    
    /// <summary>
    /// Finds results by name fragment when the exact name is unknown. Include and exclude fragments
    /// must be upper-case because names are upper-cased and Contains is case-sensitive. With
    /// include {"VARIANTE"} and exclude {"DIAG"}, "ID_VARIANTE" matches but "VARIANTE_DIAG" does
    /// not.
    /// </summary>
    private string IdentScanContains(string[] include, string[] exclude) {
        ushort sets;
        if (!API.apiResultSets(out sets)) return "";
        ushort s, cnt, j;
        string nm = null;
        for (s = 0; s <= sets; s++) {
            if (!API.apiResultNumber(out cnt, s)) continue;
            for (j = 1; j <= cnt; j++) {
                if (!API.apiResultName(out nm, j, s)) continue;
                string cand = (nm ?? "").ToUpperInvariant();
                // Status and job-name results are never returned, even if a fragment would match
                // them.
                if (cand == "JOB_STATUS" || cand == "JOBNAME" || cand == "JOBSTATUS") continue;
                bool match = false;
                foreach (string inc in include) { if (cand.Contains(inc)) { match = true; break; } }
                if (!match) continue;
                if (exclude != null) {
                    bool excl = false;
                    foreach (string ex in exclude) { if (cand.Contains(ex)) { excl = true; break; } }
                    if (excl) continue;
                }
                string txt;
                // Only a non-blank text value ends the search. A match with empty text lets the
                // scan continue.
                if (API.apiResultText(out txt, nm, s, "")) { txt = (txt ?? "").Trim(); if (txt.Length > 0) return txt; }
            }
        }
        return "";
    }
    
    /// <summary>
    /// Joins whichever of the three parts exist in that fixed order. If only the first and third
    /// are found, "A1" and "C3" give "A1 / C3", and none gives "".
    /// </summary>
    private string IdentSwAssembled() {
        string fsv = IdentTextAny("ID_SW_NR_FSV", "SW_NR_FSV", "FSV");
        string mcv = IdentTextAny("ID_SW_NR_MCV", "SW_NR_MCV", "MCV");
        string osv = IdentTextAny("ID_SW_NR_OSV", "SW_NR_OSV", "OSV");
        List<string> p = new List<string>();
        if (!string.IsNullOrEmpty(fsv)) p.Add(fsv);  // порядок: FSV-MCV-OSV
        if (!string.IsNullOrEmpty(mcv)) p.Add(mcv);
        if (!string.IsNullOrEmpty(osv)) p.Add(osv);
        return p.Count > 0 ? string.Join(" / ", p.ToArray()) : "";
    }
    
    /// <summary>
    /// Only digits count and leading zeros are dropped. Hardware "0 123 456-01" with software
    /// "7.8.9" gives "12345601|789". Fewer than 5 remaining digits gives null, and missing software
    /// digits leave the text after "|" empty.
    /// </summary>
    private static string HwSigOf(string hw, string sw) {
        string h = DigitsOf(hw).TrimStart('0');
        if (h.Length < 5) return null;
        return h + "|" + DigitsOf(sw);
    }
    
    private static string DigitsOf(string s) {
        if (s == null) return "";
        StringBuilder b = new StringBuilder();
        foreach (char c in s) if (char.IsDigit(c)) b.Append(c);
        return b.ToString();
    }
    
    /// <summary>
    /// Uses the same 5-significant-digit rule as HwSigOf, so a part passing here also yields a
    /// signature there.
    /// </summary>
    private static bool PartOk(string s) { return DigitsOf(s).TrimStart('0').Length >= 5; }

    private static string Readable(string s) {
        StringBuilder b = new StringBuilder();
        // Any character outside printable ASCII 32 to 126, including line breaks, becomes '·', so
        // raw bytes in log text stay on one line.
        foreach (char c in s ?? "") b.Append(c < 32 || c > 126 ? '·' : c);
        return b.ToString();
    }
    
    /// <summary>
    /// The part-number signature is preferred. If it is null, a fallback built from six index
    /// fields is used, and that fallback requires all six to be non-empty or the result is null.
    /// </summary>
    private string HwSig() {
        string hw = IdentTextAny("SACHNR_HW", "BMW_HW_NR", "HW_NR", "BMW_SACHNR", "SACHNR", "ID_BMW_NR", "ID_HW_NR");
        string sw = IdentTextAny("SACHNR_SW", "BMW_SW_NR", "SW_NR", "SOFTWARE_NR", "ID_SW_NR");
        string s = HwSigOf(hw, sw);
        if (s != null) return s;
        string idx  = IdentTextAny("ID_DIAG_INDEX");
        string hdx  = IdentTextAny("ID_HW_NR");
        string swx  = IdentTextAny("ID_SW_NR");
        string date = IdentTextAny("ID_DATUM_KW");
        string yr   = IdentTextAny("ID_DATUM_JAHR");
        string lief = IdentTextAny("ID_LIEF_NR");
        if (idx.Length == 0 || hdx.Length == 0 || swx.Length == 0 || date.Length == 0 || yr.Length == 0 || lief.Length == 0) return null;
        return "IDX:" + idx + "/" + hdx + "/" + swx + "/" + date + "/" + yr + "/" + lief;
    }
    
    /// <summary>
    /// Identity counts as confirmed by a part number with at least 5 significant digits, or else by
    /// non-empty HW, SW and week fields together. why explains the result either way.
    /// </summary>
    private bool IdentConfirmed(out string why) {
        string mat = IdentTextAny("SACHNR_HW", "BMW_HW_NR", "HW_NR", "BMW_SACHNR", "SACHNR", "ID_BMW_NR", "ID_HW_NR");
        if (PartOk(mat)) { why = "деталь " + mat; return true; }
        string hw = IdentTextAny("ID_HW_NR", "HW_NR"), sw = IdentTextAny("ID_SW_NR", "SW_NR", "SACHNR_SW");
        string kw = IdentTextAny("ID_DATUM_KW", "DATUM_KW");
        if (hw.Length > 0 && sw.Length > 0 && kw.Length > 0) { why = "индексы HW " + hw + " / SW " + sw + " / KW " + kw; return true; }
        why = "ident без паспорта (деталь «" + Readable(mat) + "», HW «" + Readable(hw) + "», SW «" + Readable(sw) + "», KW «" + Readable(kw) + "»)";
        return false;
    }
    
    /// <summary>
    /// Modules whose status is not "ok" are never counted as duplicates and are never recorded, so
    /// every module that failed to answer is kept.
    /// </summary>
    private bool IsDupModule(ModId r, HashSet<string> seenVar, Dictionary<string, string> seenHw, string tag) {
        if (r == null || r.status != "ok") return false;
        // seenVar's comparer decides whether case matters here. In DoPassport case is ignored.
        if (!string.IsNullOrEmpty(r.variante) && !seenVar.Add(r.variante)) {       // уже видели этот вариант → дубль
            FLog("[" + tag + "] дубль " + r.variante + " (" + r.sgbd + ") — пропущен");
            return true;
        }
        // The variant was already recorded above, so a module rejected here as a hardware
        // duplicate still marks its variant as seen.
        string hs = r.hwSig;
        if (hs != null) {
            string prev;
            if (seenHw.TryGetValue(hs, out prev)) {           // то же железо с тем же ПО под другим SGBD или вариантом → дубль
                FLog("[" + tag + "] " + r.sgbd + ": то же железо, что " + prev + " (деталь " + r.hwNr + ") — пропущен");
                return true;
            }
            // The first module with a given signature is remembered by label and module name for
            // the log line of later duplicates.
            seenHw[hs] = r.label + " (" + r.sgbd + ")";
        }
        return false;
    }
    
    /// <summary>
    /// m holds the label at index 0 and the module name at index 1. Early returns set a status text
    /// and leave all identity fields unfilled.
    /// </summary>
    private ModId IdentifyOne(object[] m) {
        ModId r = new ModId(); r.label = (string)m[0]; r.sgbd = (string)m[1];
        if (scanStop) { r.status = "остановлено"; return r; }
        if (SkipAltEngine(r.sgbd, r.label)) { r.status = "другой двигатель"; FLog("[ПАСПОРТ] " + r.sgbd + ": другой двигатель — не опрашиваю (отвечает " + engineSgbd + ")"); return r; }
        // An exception from JobRead is treated the same as no answer.
        bool ok = false; try { ok = JobRead(r.sgbd, "ident"); } catch { }
        if (!ok) { r.status = "нет ответа"; return r; }
        r.status = "ok";
        // Everything below reads the results of the ident job just run, so no other job may run
        // before these reads.
        r.hwSig = HwSig();      // подпись железа (деталь+ПО) — поиск дублей независимо от варианта/SGBD
        string why; r.confirmed = IdentConfirmed(out why);
        if (!r.confirmed) FLog("[ПАСПОРТ] " + r.sgbd + ": ответил, но не опознан — " + why);

        // Exact names are tried first. The fragment scans below only fill fields that are still
        // empty.
        r.variante = IdentTextAny("VARIANTE", "ECU_NAME", "VARIANT", "ID_VARIANTE", "ID_VAR_INDEX", "ID_SG_ADR");
        r.hwNr     = IdentTextAny("SACHNR_HW", "BMW_HW_NR", "HW_NR", "BMW_SACHNR", "SACHNR", "ID_BMW_NR", "ID_HW_NR");
        r.swNr     = IdentTextAny("SACHNR_SW", "BMW_SW_NR", "SW_NR", "SOFTWARE_NR");
        if (string.IsNullOrEmpty(r.swNr)) r.swNr = IdentSwAssembled();                 // fallback, ID_SW_NR_*
        r.made     = IdentTextAny("HERSTELLDATUM", "HERSTELL", "PRODUKTIONSDATUM", "DATE_OF_MANUFACTURE", "FERTIGUNGSDATUM", "ID_DATUM");

        // что не найдено — поиск по части имени результата: вариант, номер детали, версия ПО, дата производства.
        if (string.IsNullOrEmpty(r.variante)) r.variante = IdentScanContains(new string[] { "VARIANTE", "VAR_INDEX", "SG_ADR", "VARIANT", "ECU_NAME" }, new string[] { "COD", "DIAG", "PROG" });
        if (string.IsNullOrEmpty(r.hwNr))     r.hwNr     = IdentScanContains(new string[] { "BMW_NR", "SACHNR_HW", "HW_NR", "SACHNR", "TEILENUMMER", "PART_NUMBER" }, new string[] { "SW", "SOFTWARE", "ZB", "COD" });
        if (string.IsNullOrEmpty(r.swNr))     r.swNr     = IdentScanContains(new string[] { "SACHNR_SW", "SW_NR", "SOFTWARE_NR", "SW_VERSION" }, null);
        if (string.IsNullOrEmpty(r.made))     r.made     = IdentScanContains(new string[] { "DATUM", "HERSTELL", "PRODUKTION", "MANUFACTURE", "FERTIGUNG" }, new string[] { "JAHR", "WOCHE", "INDEX" });

        return r;
    }
    
    private void StartPassport() {
        if (busy) return;
        busy = true;
        Ui(delegate { _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); if (btnPassport != null) { btnPassport.Enabled = false; btnPassport.Text = "СНИМАЮ ПАСПОРТ..."; } });
        op = 27;           // ПАСПОРТ
    }
    
    private void DoPassport() {
        FLog("[ПАСПОРТ] === " + DateTime.Now + " ===");
        // The bar's maximum is the module count. BusyTick is called both before and after each
        // module.
        Ui(delegate { bar.Maximum = MODS.Length; bar.Value = 0; });
        var rows = new List<ModId>();
        int n = 0;
        var seenVar = new HashSet<string>(StringComparer.OrdinalIgnoreCase);   // дубли по варианту
        var seenHw  = new Dictionary<string, string>(StringComparer.Ordinal);   // дубли по реальному железу: номер детали + ПО
        foreach (object[] m in MODS) {
            // A stop request ends the loop early, but the modules collected so far are still
            // rendered and logged in history.
            if (scanStop) break;
            BusyTick(n, MODS.Length, "Паспорт: " + (string)m[0]);
            ModId r = IdentifyOne(m);
            // Duplicates are dropped before rendering, so rows.Count in the history entry counts
            // only kept modules, including those that didn't answer.
            if (!IsDupModule(r, seenVar, seenHw, "ПАСПОРТ")) rows.Add(r);
            n++;
            BusyTick(n, MODS.Length, "Паспорт: " + (string)m[0]);
        }
        RenderPassport(rows);
        HistoryAdd("passport", "модулей опрошено " + rows.Count);
        // Called last, after rendering and logging.
        EndBusy();
    }
}
