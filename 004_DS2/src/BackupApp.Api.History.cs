/*
 * Builds the history and error-snapshot views of the web interface from two file sources: the
 * tab-separated history file read by HistReadAll, and err_<VIN>_yyyyMMdd_HHmmss.txt snapshot files
 * in ErrSnapDir. ApiHistoryJson returns either one car's events or a car list merged from history
 * and snapshot file names, plus a recent feed. ApiErrSnapsJson lists one car's snapshots, and
 * ApiErrSnapJson shows one snapshot, marking faults new or gone against the next older snapshot of
 * the same car. Every VIN taken from the query passes HistVinOk before it is used in a file name
 * prefix.
 */
using System;

internal partial class BackupApp {
    // ===================================================================
    //  ВЕБ-ИНТЕРФЕЙС — история / ДИАГНОСТ / ERRSNAP
    // ===================================================================
    // общие помощники — БЕЗ побочек и БЕЗ доступа к контролам
    private static bool HistVinOk(string v) {
        // Accepts 1 to 32 characters, each a letter or digit (char.IsLetterOrDigit, so not only
        // Latin), '_' or '-'; path separators, dots and wildcard characters are rejected, so the
        // VIN can sit inside a file name prefix.
        if (string.IsNullOrEmpty(v) || v.Length > 32) return false;
        foreach (char c in v) if (!(char.IsLetterOrDigit(c) || c == '_' || c == '-')) return false;
        return true;
    }
    private static System.Collections.Generic.List<HistEvent> HistReadAll() {
        System.Collections.Generic.List<HistEvent> all = new System.Collections.Generic.List<HistEvent>();
        try {
            string hf = HistoryFile();
            if (System.IO.File.Exists(hf))
                foreach (string ln in System.IO.File.ReadAllLines(hf, System.Text.Encoding.UTF8)) {
                    // Fields are t, vin, profile, kind and note in that order; anything past the
                    // fifth field is ignored.
                    string[] f = ln.Split('\t');
                    if (f.Length < 5) continue;   // строки старого формата (≤4 поля) пропускаем
                    all.Add(new HistEvent { t = f[0], vin = f[1], profile = f[2], kind = f[3], note = f[4] });
                }
        } catch (System.Exception ex) { FLog("[ВЕБ] история не прочитана: " + ex.Message); }
        return all;
    }
    private static void HistAppendEvent(System.Text.StringBuilder sb, HistEvent e) {
        sb.Append("{\"t\":").Append(JStr(e.t)).Append(",\"kind\":").Append(JStr(e.kind))
          .Append(",\"note\":").Append(JStr(e.note)).Append(",\"profile\":").Append(JStr(e.profile)).Append('}');
    }
    private string ApiHistoryJson(System.Collections.Generic.Dictionary<string, string> q) {
        System.Collections.Generic.List<HistEvent> all = HistReadAll();
        string vin = q.ContainsKey("vin") ? q["vin"] : null;
        if (vin != null) {   // одна машина: её события (до 500 последних, свежие сверху)
            if (!HistVinOk(vin)) return "{\"ok\":false,\"error\":\"некорректный VIN\"}";
            System.Text.StringBuilder one = new System.Text.StringBuilder("{\"ok\":true,\"vin\":").Append(JStr(vin)).Append(",\"events\":[");
            bool firstEvent = true; int eventCount = 0;
            for (int k = all.Count - 1; k >= 0 && eventCount < 500; k--)
                if (all[k].vin != null && string.Equals(all[k].vin, vin, System.StringComparison.OrdinalIgnoreCase)) {
                    if (!firstEvent) one.Append(','); firstEvent = false; eventCount++;
                    HistAppendEvent(one, all[k]);
                }
            return one.Append("]}").ToString();
        }
        // список машин (ключ — VIN без учёта регистра; записи без VIN пропускаются) + лента
        System.Collections.Generic.List<string> order = new System.Collections.Generic.List<string>();
        System.Collections.Generic.Dictionary<string, object[]> cars = new System.Collections.Generic.Dictionary<string, object[]>(System.StringComparer.OrdinalIgnoreCase);
        foreach (HistEvent e in all) {
            if (string.IsNullOrEmpty(e.vin) || e.vin == "—") continue;   // без VIN в список машин не идёт
            object[] c;
            // Each car keeps object[]{profile, first t, last t, event count}; first t comes from
            // its first event in file order and last t from its last. Example: events (t1, "A")
            // then (t2, "—") give profile "A", first t1, last t2, events 2.
            if (!cars.TryGetValue(e.vin, out c)) { c = new object[] { e.profile, e.t, e.t, 0 }; cars[e.vin] = c; order.Add(e.vin); }
            if (!string.IsNullOrEmpty(e.profile) && e.profile != "—") c[0] = e.profile;   // последний непустой профиль
            c[2] = e.t; c[3] = (int)c[3] + 1;
        }
        // Cars known only from snapshot file names are appended after the history cars, with empty
        // profile and times and 0 events.
        foreach (string svin in ErrSnapVins()) if (!cars.ContainsKey(svin)) { cars[svin] = new object[] { "", "", "", 0 }; order.Add(svin); }   // машина только из снимков ошибок
        System.Text.StringBuilder sb = new System.Text.StringBuilder("{\"ok\":true,\"cars\":[");
        bool first = true;
        foreach (string vv in order) {
            object[] c = cars[vv];
            int snaps; string lastSnap; int lastFaults;
            // A history VIN that fails HistVinOk gets 0 snaps, "" and -1 here.
            ErrSnapStats(vv, out snaps, out lastSnap, out lastFaults);   // снимки машины: число, дата последнего, ошибок в нём
            if (!first) sb.Append(',');
            first = false;
            sb.Append("{\"vin\":").Append(JStr(vv)).Append(",\"profile\":").Append(JStr((string)c[0]))
              .Append(",\"first\":").Append(JStr((string)c[1])).Append(",\"last\":").Append(JStr((string)c[2]))
              .Append(",\"events\":").Append((int)c[3])
              .Append(",\"snaps\":").Append(snaps).Append(",\"lastSnap\":").Append(JStr(lastSnap)).Append(",\"lastFaults\":").Append(lastFaults)
              .Append('}');
        }
        sb.Append("],\"feed\":[");
        bool firstFeed = true; int feedCount = 0;
        // Unlike the car list, the feed also includes events without a VIN.
        for (int k = all.Count - 1; k >= 0 && feedCount < 120; k--) {   // лента — последние 120, свежие сверху
            if (!firstFeed) sb.Append(',');
            firstFeed = false; feedCount++;
            sb.Append("{\"t\":").Append(JStr(all[k].t)).Append(",\"vin\":").Append(JStr(all[k].vin))
              .Append(",\"kind\":").Append(JStr(all[k].kind)).Append(",\"note\":").Append(JStr(all[k].note)).Append('}');
        }
        return sb.Append("]}").ToString();
    }
    // ---- ERRSNAP-ПРОСМОТРЩИК: снимки одной машины — только чтение ----
    private static System.Collections.Generic.List<SnapMod> ParseSnapFile(string path) {
        System.Collections.Generic.List<SnapMod> list = new System.Collections.Generic.List<SnapMod>();   // модули в порядке файла
        foreach (string ln in System.IO.File.ReadAllLines(path, System.Text.Encoding.UTF8)) {
            string[] p = ln.Split('|');   // поля через '|'; прочие строки пропускаются
            // Lines are "M|sgbd|label|resp" for a module, with resp true only for "1", and
            // "F|sgbd|code|text|extra" for a fault. An F line goes to the first module already
            // read with exactly the same sgbd, so a fault before its module line or with
            // differently cased sgbd is dropped. Split returns at least one element, so p[0]
            // exists even for a blank line.
            if (p[0] == "M" && p.Length >= 4) list.Add(new SnapMod { sgbd = p[1], label = p[2], resp = p[3] == "1" });
            else if (p[0] == "F" && p.Length >= 5) {
                SnapMod m = list.Find(delegate(SnapMod mm) { return mm.sgbd == p[1]; });
                if (m != null) m.faults.Add(new string[] { p[2], p[3], p[4] });
            }
        }
        return list;
    }
    /// <summary>
    /// Example: {"", "Low voltage", ...} yields "Low voltage"; a null code falls back to the text
    /// too, and with both missing the key is "".
    /// </summary>
    private static string SnapKey(string[] f) { return (f[0] != null && f[0].Length > 0) ? f[0] : (f[1] ?? ""); }   // ключ сравнения ошибок: код, иначе текст
    private static System.Collections.Generic.List<string> ErrSnapFiles(string vin) {   // файлы машины, СТАРЫЕ → НОВЫЕ
        System.Collections.Generic.List<string> fs = new System.Collections.Generic.List<string>();
        try {
            string pre = "err_" + vin + "_";
            foreach (string fp in System.IO.Directory.GetFiles(ErrSnapDir(), "err_*.txt"))
                if (System.IO.Path.GetFileName(fp).StartsWith(pre, System.StringComparison.OrdinalIgnoreCase)) fs.Add(fp);
            fs.Sort(System.StringComparer.OrdinalIgnoreCase);   // timestamp в имени — лексикографически = по дате
        } catch { }
        return fs;
    }
    private static System.Collections.Generic.IEnumerable<string> ErrSnapVins() {   // VIN'ы из имён err_*.txt
        // The set ignores case, so names differing only in VIN case give one car.
        System.Collections.Generic.HashSet<string> vins = new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        try {
            foreach (string fp in System.IO.Directory.GetFiles(ErrSnapDir(), "err_*.txt")) {
                string fn = System.IO.Path.GetFileName(fp);   // err_<VIN>_yyyyMMdd_HHmmss.txt
                // The shortest accepted name is 25 characters: "err_" 4, at least one VIN
                // character, "_yyyyMMdd_HHmmss" 16 and ".txt" 4. mid drops "err_" and ".txt", and
                // the VIN is mid minus its last 16 characters: "err_ABC_yyyyMMdd_HHmmss.txt" gives
                // mid "ABC_yyyyMMdd_HHmmss" (19) and VIN "ABC".
                if (fn.Length < 4 + 1 + 16 + 4) continue;
                string mid = fn.Substring(4, fn.Length - 4 - 4);
                if (mid.Length < 17) continue;
                string vin = mid.Substring(0, mid.Length - 16);
                if (vin.Length > 0) vins.Add(vin);
            }
        } catch { }
        return vins;
    }
    private static string SnapIdOf(string path) {   // id = timestamp из имени файла
        string stem = System.IO.Path.GetFileNameWithoutExtension(path);
        // The id is the last 15 characters of the stem, the yyyyMMdd_HHmmss part; shorter stems
        // are returned whole.
        return stem.Length >= 15 ? stem.Substring(stem.Length - 15) : stem;
    }
    private static string SnapDateOf(string id) {   // yyyyMMdd_HHmmss → «гггг-мм-дд чч:мм»
        if (id == null || id.Length < 15) return id ?? "";
        // Characters 0-3, 4-5, 6-7, 9-10 and 11-12 give year, month, day, hour and minute, so
        // seconds are dropped; shorter ids come back unchanged and null as "".
        return id.Substring(0, 4) + "-" + id.Substring(4, 2) + "-" + id.Substring(6, 2)
             + " " + id.Substring(9, 2) + ":" + id.Substring(11, 2);
    }
    private static void ErrSnapStats(string vin, out int snaps, out string lastSnap, out int lastFaults) {
        snaps = 0; lastSnap = ""; lastFaults = -1;   // lastFaults = -1 → снимка нет или он нечитаем
        if (!HistVinOk(vin)) return;
        System.Collections.Generic.List<string> fs = ErrSnapFiles(vin);
        snaps = fs.Count;
        if (fs.Count == 0) return;
        // The newest snapshot is the last file, since ErrSnapFiles sorts old to new; lastFaults
        // sums the faults over all its modules.
        lastSnap = SnapDateOf(SnapIdOf(fs[fs.Count - 1]));
        try {
            lastFaults = 0;
            foreach (SnapMod m in ParseSnapFile(fs[fs.Count - 1])) lastFaults += m.faults.Count;
        } catch { lastFaults = -1; }
    }
    private string ApiErrSnapsJson(System.Collections.Generic.Dictionary<string, string> q) {
        string vin = q.ContainsKey("vin") ? q["vin"] : null;
        if (!HistVinOk(vin)) return "{\"ok\":false,\"error\":\"нужен ?vin=\"}";   // глобального списка НЕТ — только по одной машине
        System.Collections.Generic.List<string> fs = ErrSnapFiles(vin);
        System.Text.StringBuilder sb = new System.Text.StringBuilder("{\"ok\":true,\"vin\":").Append(JStr(vin)).Append(",\"snaps\":[");
        bool first = true; int cNew = 0;
        for (int k = fs.Count - 1; k >= 0 && cNew < 200; k--) {   // свежие сверху, до 200
            int respN = 0, faultN = 0, modN = 0;
            try {
                foreach (SnapMod m in ParseSnapFile(fs[k])) {
                    // mods counts module lines, resp those that answered, faults all fault lines.
                    modN++; if (m.resp) respN++; faultN += m.faults.Count;
                }
            } catch { continue; }   // битый файл — не показываем (без аварий)
            if (!first) sb.Append(',');
            first = false; cNew++;
            string id = SnapIdOf(fs[k]);
            sb.Append("{\"id\":").Append(JStr(id)).Append(",\"date\":").Append(JStr(SnapDateOf(id)))
              .Append(",\"mods\":").Append(modN).Append(",\"resp\":").Append(respN).Append(",\"faults\":").Append(faultN).Append('}');
        }
        return sb.Append("]}").ToString();
    }
    private string ApiErrSnapJson(System.Collections.Generic.Dictionary<string, string> q) {
        string vin = q.ContainsKey("vin") ? q["vin"] : null;
        string id = q.ContainsKey("id") ? q["id"] : null;
        if (!HistVinOk(vin) || string.IsNullOrEmpty(id)) return "{\"ok\":false,\"error\":\"нужны ?vin= и ?id=\"}";
        System.Collections.Generic.List<string> fs = ErrSnapFiles(vin);
        int idx = -1;
        for (int i = 0; i < fs.Count; i++)
            if (string.Equals(SnapIdOf(fs[i]), id, System.StringComparison.OrdinalIgnoreCase)) { idx = i; break; }
        if (idx < 0) return "{\"ok\":false,\"error\":\"снимка нет (см. /api/errsnaps)\"}";
        System.Collections.Generic.List<SnapMod> cur;
        try { cur = ParseSnapFile(fs[idx]); }
        catch (System.Exception ex) { return "{\"ok\":false,\"error\":" + JStr("снимок не прочитан: " + ex.Message) + "}"; }
        System.Collections.Generic.List<SnapMod> prev = null;
        string prevDate = null;
        // When the next older file can't be read there is no comparison: prev stays null, older
        // snapshots are not tried, "prev" is null, no fault is marked new and gone stays empty.
        if (idx > 0) { try { prev = ParseSnapFile(fs[idx - 1]); prevDate = SnapIdOf(fs[idx - 1]); } catch { prev = null; } }
        System.Text.StringBuilder sb = new System.Text.StringBuilder("{\"ok\":true,\"vin\":").Append(JStr(vin))
            .Append(",\"id\":").Append(JStr(id)).Append(",\"date\":").Append(JStr(SnapDateOf(id)))
            .Append(",\"prev\":").Append(prevDate == null ? "null" : JStr(SnapDateOf(prevDate))).Append(",\"mods\":[");
        bool firstMod = true;
        foreach (SnapMod m in cur) {   // ситуация на момент снимка (порядок файла)
            // Modules are paired across the two snapshots by sgbd, ignoring case.
            SnapMod pm = prev == null ? null : prev.Find(delegate(SnapMod mm) { return string.Equals(mm.sgbd, m.sgbd, System.StringComparison.OrdinalIgnoreCase); });
            bool cmp = m.resp && pm != null && pm.resp;   // модуль отвечал в обоих снимках — сравнение честное
            System.Collections.Generic.HashSet<string> oldKeys = new System.Collections.Generic.HashSet<string>();
            if (cmp) foreach (string[] pf in pm.faults) oldKeys.Add(SnapKey(pf));
            if (!firstMod) sb.Append(','); firstMod = false;
            sb.Append("{\"sgbd\":").Append(JStr(m.sgbd)).Append(",\"label\":").Append(JStr(m.label))
              .Append(",\"resp\":").Append(m.resp ? "true" : "false").Append(",\"cmp\":").Append(cmp ? "true" : "false").Append(",\"faults\":[");
            bool firstFault = true;
            foreach (string[] f in m.faults) {
                if (!firstFault) sb.Append(','); firstFault = false;
                sb.Append("{\"code\":").Append(JStr(f[0])).Append(",\"text\":").Append(JStr(f[1])).Append(",\"extra\":").Append(JStr(f[2]))
                  .Append(",\"isNew\":").Append((cmp && !oldKeys.Contains(SnapKey(f))) ? "true" : "false").Append('}');
            }
            sb.Append("]}");
        }
        sb.Append("],\"gone\":[");   // ушло: было в прошлом снимке этого модуля, нет в этом
        bool firstGone = true;
        if (prev != null) foreach (SnapMod pm in prev) {
            SnapMod m = cur.Find(delegate(SnapMod mm) { return string.Equals(mm.sgbd, pm.sgbd, System.StringComparison.OrdinalIgnoreCase); });
            if (m == null || !m.resp || !pm.resp) continue;   // модуль пропал/не отвечал — там по ушедшим не судим
            System.Collections.Generic.HashSet<string> curKeys = new System.Collections.Generic.HashSet<string>();
            foreach (string[] f in m.faults) curKeys.Add(SnapKey(f));
            foreach (string[] pf in pm.faults) {
                // A previous fault whose key is still present in the current module is not gone.
                if (curKeys.Contains(SnapKey(pf))) continue;
                if (!firstGone) sb.Append(','); firstGone = false;
                sb.Append("{\"sgbd\":").Append(JStr(pm.sgbd)).Append(",\"label\":").Append(JStr(pm.label))
                  .Append(",\"code\":").Append(JStr(pf[0])).Append(",\"text\":").Append(JStr(pf[1])).Append('}');
            }
        }
        return sb.Append("]}").ToString();
    }
}
