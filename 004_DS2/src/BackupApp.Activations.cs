/*
 * Clears trouble codes in modules found by the last scan, runs a TP 2.0 scan for a fixed set of
 * brands when UDS/KWP found few modules, and lists and runs actuator jobs through the Ediabas API.
 * DoUdsClear walks lastUds and routes each hit by protocol: TP 2.0 hits go to VagTp20Clear, and
 * the others get raw ELM commands under per-module headers that are always reset afterwards.
 * VagTp20Stage takes addresses from the gateway or from a table, opens one channel per address,
 * and appends hits with codes to the caller's list. DoActFind filters each module's job names into
 * links that carry "sgbd~job" and stores them in lastActs. StartActRun parses such a link, asks
 * for confirmation and fills the act* fields; DoActRun then runs the job, holds it, and tries to
 * switch it off.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Text;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Text.RegularExpressions;
using Ediabas;
using System.Net.Sockets;

partial class BackupApp : Form
{
    // стирание ошибок во всех ответивших блоках
    void DoUdsClear()
    {
        // Output target for every styled message below; the hits come from the most recent scan.
        _out = txtErrors;
        var hits = lastUds;
        // With no scan result there is nothing to clear; like every exit path here, this one calls
        // EndBusy.
        if (hits == null || hits.Count == 0)
        {
            AppendStyled("\r\nСначала выполните скан блоков.\r\n", CErrRed(), FontStyle.Bold);
            EndBusy(); return;
        }
        var ok = Ask("Стереть ошибки во ВСЕХ ответивших блоках (" + hits.Count + ")?\n\n" +
            "Стираются и подтверждённые, и неподтверждённые коды.\n" +
            "Мониторы готовности двигателя тоже сбросятся.\n\nПродолжить?", "Стереть по блокам");
        // Any answer other than Yes cancels before any command is sent.
        if (ok != DialogResult.Yes) { AppendStyled("\r\nОтменено.\r\n", CErrGray(), FontStyle.Regular); EndBusy(); return; }
        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        int n = 0;
        try
        {
            foreach (var h in hits)
            {
                // Modules without a name are labelled with their request id.
                string name = h.mod.name != null ? h.mod.name : "Блок " + h.mod.req;
                bool success = false;
                try
                {
                    // TP 2.0 hits carry a "TP20:xx" request id and a channel of their own, so they
                    // skip the bus and header handling below.
                    if (h.proto == "tp20")
                        success = VagTp20Clear(h);
                    else
                    {
                        // MS/SW modules need the adapter on their own bus. HS modules need the
                        // adapter switched back to udsHsBus if it was left on MS or SW. The bus is
                        // reselected only when it differs.
                        bool msOrSw = h.mod.bus == CanBus.Ms || h.mod.bus == CanBus.Sw;
                        if (msOrSw) { if (h.mod.bus != elm.Bus) elm.SelectBus(h.mod.bus, udsIs29); }
                        else if (elm.Bus == CanBus.Ms || elm.Bus == CanBus.Sw) elm.SelectBus(udsHsBus, udsIs29);
                        // Headers are set per module; the finally block below restores them once
                        // the loop ends or throws.
                        UdsSetHeaders(h.mod.req, h.mod.resp);
                        if (h.proto == "kwp")
                        {
                            // For mb modules the KWP clear is wrapped between the 1092 and 1081
                            // session requests.
                            if (h.mod.mb) elm.RawCmd("1092", 900);
                            var k = elm.RawCmd("14FF00", 1500);
                            // A clear counts as confirmed only if the reply holds a 54 line, the
                            // positive answer to service 14.
                            success = UdsFind(k, "54") != null;
                            if (h.mod.mb) elm.RawCmd("1081", 500);
                        }
                        else
                        {
                            // The three-byte group FFFFFF (all codes) is tried first; if no 54
                            // comes back, the two-byte group FF00 follows with a shorter timeout.
                            var rep = elm.RawCmd("14FFFFFF", 1500);
                            success = UdsFind(rep, "54") != null;
                            if (!success) { rep = elm.RawCmd("14FF00", 1200); success = UdsFind(rep, "54") != null; }
                            // Last resort for GMLAN modules: service 04, confirmed by any reply
                            // line starting with 44.
                            if (!success && (h.proto == "gmlan" || h.gmlan))
                            {
                                rep = elm.RawCmd("04", 1500);
                                foreach (string ln in MbGm.Lines(rep)) if (ln.StartsWith("44", StringComparison.Ordinal)) { success = true; break; }
                            }
                        }
                    }
                }
                catch { }
                // Exceptions are swallowed above, so one failing module counts as "not confirmed"
                // and the loop moves on to the next.
                if (success) n++;
                AppendStyled("   " + name + ": " + (success ? "стёрто" : "не подтвердил"), success ? CErrGreen() : Color.DarkOrange, FontStyle.Regular);
                AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
            }
        }
        finally { UdsResetHeaders(); }
        // Summary such as "3 из 5": confirmed clears against all hits tried.
        AppendStyled("\r\nГотово: " + n + " из " + hits.Count + ". Перечитайте скан через минуту — коды с живой причиной вернутся.\r\n", th.FieldText, FontStyle.Bold);
        // The history entry keeps the same ratio, e.g. "3/5".
        HistoryAdd("uds-clear", n + "/" + hits.Count);
        EndBusy();
    }
    // Названия блоков ТП 2.0 (коды в хексе)
    static string Tp20Name(int a)
    {
        // Unknown addresses fall through to a hex label, e.g. 0x4A gives "Блок 0x4A".
        switch (a)
        {
            case 0x01: return "Двигатель";
            case 0x02: return "АКПП";
            case 0x03: return "ABS / ESP";
            case 0x08: return "Климат-контроль";
            case 0x09: return "Центральная электрика";
            case 0x11: return "Двигатель #2";
            case 0x15: return "Подушки безопасности";
            case 0x16: return "Рулевая колонка";
            case 0x17: return "Приборная панель";
            case 0x18: return "Догреватель";
            case 0x19: return "Шлюз (CAN Gateway)";
            case 0x22: return "Полный привод";
            case 0x25: return "Иммобилайзер";
            case 0x35: return "Центральный замок";
            case 0x37: return "Навигация";
            case 0x46: return "Комфорт";
            case 0x47: return "Аудиосистема";
            case 0x53: return "Стояночный тормоз";
            case 0x55: return "Фары";
            case 0x56: return "Радио";
            case 0x65: return "Датчики давления в шинах";
            case 0x76: return "Парктроник";
        }
        return "Блок 0x" + a.ToString("X2");
    }
    static bool Tp20Brand(string brand)
    {
        // Exact, case-sensitive match against the brand string.
        return brand == "Volkswagen" || brand == "Audi" || brand == "Skoda" || brand == "SEAT";
    }
    /// <summary>
    /// Appends TP 2.0 hits to the caller's hits list; done and planned only drive the progress bar.
    /// </summary>
    void VagTp20Stage(string brand, List<UdsHit> hits, int done, int planned)
    {
        if (stop) return;
        if (hits == null || !Tp20Brand(brand)) return;
        if (elm == null || !elm.Ready) return;
        // The stage runs only when UDS/KWP produced 0, 1 or 2 hits.
        if (hits.Count > 2) return; // если по UDS/KWP откликнулось 3+ блока, ТП 2.0 не запускаем
        FLog("[UDS][TP20] " + brand + ": по UDS/KWP ответило блоков " + hits.Count + " — пробуем TP2.0");
        // Raw-traffic flag is set before the first TP 2.0 request.
        udsRawUsed = true;
        if (stop) return;
        // A null list means the gateway gave no usable answer; why then holds the reason, if any.
        var list = Tp20Gateway(out var why); // шлюз 0x1F отдаёт перечень установленных блоков
        bool fromTable = list == null;
        // Fallback copies the static address table into a new list.
        if (fromTable) { FLog("[UDS][TP20] " + (why ?? "шлюз 0x1F не ответил") + " — идём по таблице адресов"); list = new List<int>(TP20_ADDR); }
        else FLog("[UDS][TP20] шлюз 0x1F отдал адресов: " + list.Count);
        // Progress total is extended by the address count: planned 20 with 12 addresses gives 32,
        // and each address ticks done + li.
        int plan = planned + list.Count;
        // hidden is the shared udsTp20Quiet collection, so its entries outlive this call.
        var hidden = udsTp20Quiet; // сюда складываем адреса, до которых дошли, но коды взять не вышло — пойдут в блок недоступных
        int good = 0, opened = 0;
        for (int li = 0; li < list.Count && !stop; li++)
        {
            int a = list[li];
            string bname = Tp20Name(a);
            BusyTick(done + li, plan, bname);
            var tp = new Tp20();
            string err;
            // A failed channel open is only logged: it is neither counted in opened nor added to
            // hidden.
            if (!tp.Open(elm, (byte)a, out err)) { FLog("[UDS][TP20] " + err); continue; }
            opened++;
            // Start time of this channel, used to skip the name query on slow modules.
            int ct0 = Environment.TickCount;
            try
            {
                var resp = tp.Request(new byte[] { 0x10, 0x89 }, 800); // канал открыт; открываем сессию
                // The first byte must be 0x50, the positive answer to session request 10.
                if (resp == null || resp.Length < 1 || resp[0] != 0x50) { hidden.Add("0x" + a.ToString("X2") + " " + bname + ": канал открыт, на 10 89 ответа 50 89 нет"); FLog("[UDS][TP20] 0x" + a.ToString("X2") + ": сессия 10 89 без ответа"); continue; }
                // The name query runs only if the session opened within 1.5 s of the channel
                // start.
                string ident = Environment.TickCount - ct0 < 1500 ? Tp20Ident(tp) : null; // название из 1A 9B
                resp = tp.Request(new byte[] { 0x18, 0x02, 0xFF, 0x00 }, 1200); // 18 02 FF 00 — «статус-маска и ошибки»
                if (resp == null || resp.Length < 2 || resp[0] != 0x58) { hidden.Add("0x" + a.ToString("X2") + " " + bname + ": сессия открыта, на 18 02 FF 00 ответа 58 нет" + (ident == null ? "" : " · " + ident)); FLog("[UDS][TP20] 0x" + a.ToString("X2") + ": 18 02 FF 00 без ответа 58"); continue; }
                // resp[1] is the code count; records of 3 bytes (high, low, status) start at
                // offset 2. Example: 58 02 01 23 08 00 00 00 gives n = 2. The record at o = 2
                // yields one code with status 08. The record at o = 5 is all zero and is dropped.
                // A record that would run past the end stops the loop.
                int n = resp[1];
                // The "TP20:xx" request id is what VagTp20Clear parses back. The response field
                // holds the channel's TxId as three hex digits, and the name gets the module text
                // when one was read.
                var h = new UdsHit { mod = new CarDb.Mod("TP20:" + a.ToString("X2"), tp.TxId.ToString("X3"), ident == null ? bname : bname + " · " + ident), proto = "tp20" };
                for (int i = 0; i < n; i++)
                {
                    int o = 2 + i * 3; if (o + 2 >= resp.Length) break;
                    if (resp[o] != 0 || resp[o + 1] != 0) h.codes.Add(new UdsCode { code = KlVagCode(resp[o], resp[o + 1]), status = resp[o + 2], ftb = -1, kwp = true });
                }
                // Mutates the caller's list; only modules whose code read answered 58 are added,
                // even with zero codes.
                hits.Add(h); good++;
                FLog("[UDS][TP20] 0x" + a.ToString("X2") + " → tx 0x" + tp.TxId.ToString("X3") + " · " + bname + " · кодов " + h.codes.Count + (ident == null ? "" : " · " + ident));
            }
            catch (Exception ex) { FLog("[UDS][TP20] 0x" + a.ToString("X2") + ": " + ex.Message); }
            finally { tp.Close(); }
        }
        // Telemetry counts: addresses tried, channels opened, and modules added with codes.
        if (opened == 0) FLog("[UDS][TP20] ни один адрес не поднял канал (setup на 0x200 без ответа)");
        TmEv("tp20_scan", brand + " · адресов " + list.Count + (fromTable ? " (таблица)" : " (шлюз)") + " · каналов " + opened + " · с кодами " + good);
    }
    /// <summary>
    /// Returns null on any failure, with why set, and also when the gateway lists no address, so
    /// the caller falls back to the table.
    /// </summary>
    List<int> Tp20Gateway(out string why)
    {
        why = null;
        Tp20 tp = new Tp20();
        // If the open fails, why holds the open error.
        if (!tp.Open(elm, 0x1F, out why)) return null;
        var list = new List<int>();
        try
        {
            var r = tp.Request(new byte[] { 0x10, 0x89 }, 1500);
            if (r == null || r.Length < 1 || r[0] != 0x50) { why = "шлюз 0x1F: на 10 89 нет ответа 50 89"; return null; }
            r = tp.Request(new byte[] { 0x1A, 0x9F }, 2000);
            // The reply needs at least 6 bytes. The loop reads 4-byte records from index 2 while a
            // full record fits: a 10-byte reply yields records at 2 and 6. Addresses 0x00 and 0xFF
            // and duplicates are dropped.
            if (r == null || r.Length < 6 || r[0] != 0x5A) { why = "шлюз 0x1F: на 1A 9F нет ответа 5A 9F"; return null; }
            // записи по 4 байта начиная со второго байта ответа, первый байт записи — адрес блока
            for (int i = 2; i + 3 < r.Length; i += 4) { int a = r[i]; if (a > 0 && a < 0xFF && !list.Contains(a)) list.Add(a); }
        }
        catch (Exception e) { why = "шлюз 0x1F: " + e.Message; return null; }
        finally { tp.Close(); }
        if (list.Count <= 0) return null;
        return list;
    }
    // 1A 9B канала ТП2.0 — текстовое название блока (печатные символы ответа с третьего байта)
    static string Tp20Ident(Tp20 tp)
    {
        // Exceptions from Request are not caught here; VagTp20Stage's try block handles them.
        var r = tp.Request(new byte[] { 0x1A, 0x9B }, 700);
        if (r == null || r.Length < 3 || r[0] != 0x5A) return null;
        var sb = new StringBuilder();
        // Only printable ASCII (0x20–0x7E) from index 2 is kept; other bytes are dropped, not
        // replaced.
        for (int i = 2; i < r.Length; i++) { byte c = r[i]; if (c >= 0x20 && c < 0x7F) sb.Append((char)c); }
        string s = sb.ToString().Trim();
        // Fewer than 3 characters after trimming counts as no name.
        if (s.Length < 3) return null;
        return s;
    }
    bool VagTp20Clear(UdsHit h)
    {
        // Only hits built by VagTp20Stage pass: "TP20:17" parses its hex tail to address 0x17.
        if (h == null || h.mod == null || h.mod.req == null || !h.mod.req.StartsWith("TP20:")) return false;
        if (elm == null || !elm.Ready) return false;
        int a;
        try { a = Convert.ToInt32(h.mod.req.Substring(5), 16); } catch { return false; }
        // Set before opening the channel, so even a failed clear counts as raw use.
        udsRawUsed = true;
        var tp = new Tp20();
        string err;
        if (!tp.Open(elm, (byte)a, out err)) { FLog("[UDS][TP20] стирание: " + err); return false; }
        try
        {
            var r = tp.Request(new byte[] { 0x10, 0x89 }, 1500);
            if (r == null || r.Length < 1 || r[0] != 0x50) return false;
            // Success needs a session answer of 0x50, then 0x54 to clear request 14 FF 00; any
            // other reply returns false.
            r = tp.Request(new byte[] { 0x14, 0xFF, 0x00 }, 2500);
            return r != null && r.Length > 0 && r[0] == 0x54;
        }
        catch (Exception e) { FLog("[UDS][TP20] стирание 0x" + a.ToString("X2") + ": " + e.Message); return false; }
        finally { tp.Close(); }
    }
    // ── Активации: управление реальными узлами ──────────────────────────────────
    // ЭБУ отказал: слово с обратной связи блока → человеческое описание
    static string StatusRu(string js)
    {
        // Matching ignores case; the first keyword found wins, so BUSY takes priority. Text with
        // no keyword comes back unchanged, and null input returns null.
        string u = (js ?? "").ToUpper();
        if (u.Contains("BUSY")) return "блок ЗАНЯТ (BUSY) — команду не выполнил. Выключите и включите зажигание, дайте блоку 5-10 с и повторите";
        if (u.Contains("WERTEBEREICH")) return "значение вне допустимого диапазона (" + js + ")";
        if (u.Contains("PARAMETER")) return "неверный параметр (" + js + ")";
        if (u.Contains("FUNCTION")) return "функция блоком не поддерживается (" + js + ")";
        if (u.Contains("REJECTED")) return "блок отклонил команду (" + js + ") — обычно не выполнены условия (зажигание, скорость 0, режим)";
        return js;
    }
    static string ArgRu(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        // Replacements run in ARG_RU order, each one on the result of the previous.
        foreach (var kv in ARG_RU) s = s.Replace(kv[0], kv[1]);
        return s;
    }
    /// <summary>
    /// Only prepares the test page and sets busy and op = 25. The job search itself is in
    /// DoActFind, which ends with EndBusy.
    /// </summary>
    void OpenActivations()
    {
        if (busy) return;
        busy = true;
        Ui(delegate { ShowPage(2); _out = txtTestLog; txtTestLog.Clear(); linkRangesTest.Clear(); styleRangesTest.Clear(); });
        op = 25;
    }
    void DoActFind()
    {
        _out = txtTestLog;
        AppendStyled("АКТИВАЦИИ (управление узлами) · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + (vin != null ? " · VIN " + vin : "") + "\r\n", th.FieldText, FontStyle.Bold);
        AppendStyled("(!) Активации ФИЗИЧЕСКИ двигают механизмы (насос, вентиляторы, стёкла, замки, форсунки).\r\n", CErrRed(), FontStyle.Bold);
        AppendStyled("Стойте в стороне от вентиляторов/стёкол/ремней. Двигатель/зажигание — по требованию строки.\r\n" +
            "После теста выполняется авто-выключение. Нажмите на нужную активацию.\r\n\r\n", CErrGray(), FontStyle.Italic);
        var found = new List<ActInfo>();
        var foundAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        int cnt = 0, done = 0;
        // Each MODS row holds the label at [0] and the SGBD name at [1].
        foreach (var m in MODS)
        {
            if (scanStop) break;
            string sgbd = (string)m[1], label = (string)m[0];
            // Skipped modules still advance done, so the progress count stays aligned with
            // MODS.Length.
            if (SkipAltEngine(sgbd, label)) { done++; BusyTick(done, MODS.Length, "Активации: " + label); continue; }
            BusyTick(done, MODS.Length, "Активации: " + label);
            // Body and key modules show only jobs that are known to the dictionary.
            bool casDatabank = sgbd.ToUpper().Contains("CAS") || sgbd.ToUpper().StartsWith("EWS") || sgbd.ToUpper().Contains("FEM") || sgbd.ToUpper().Contains("BDC");
            var names = new List<string>();
            bool jobsOk = false;
            // A failed or throwing "_JOBS" call leaves jobsOk false, so the module adds no names;
            // result sets are numbered from 1.
            try { jobsOk = JobOk(sgbd, "_JOBS", 4000); } catch { }
            if (jobsOk && Ediabas.API.apiResultSets(out ushort sets))
                for (ushort rs = 1; rs <= sets; rs++) if (Ediabas.API.apiResultText(out string j, "JOBNAME", rs, ""))
                {
                    string ju = j.Trim().ToUpper();
                    // A job is kept only with an actuation prefix and with neither an off-suffix
                    // nor a write-type keyword.
                    if (!IsActJob(ju) || IsActOff(ju) || IsActWriteType(ju)) continue;
                    // базы кузова/ключа перечисляют десятки _STEUERN-служебных заданий (рекалибровка, сброс эталонов, режим сканирования) —
                    // на них не-эксперту незачем показывать экран предупреждений, пропускаем всё, что нет в словаре
                    if (casDatabank && ActLookup(ju) == null) continue;
                    names.Add(j.Trim());
                }
            done++;
            BusyTick(done, MODS.Length, label);
            if (names.Count == 0) continue;
            names.Sort();
            AppendStyled("\r\n── " + label + " (" + sgbd + ") ──\r\n", th.FieldText, FontStyle.Bold);
            var typeCount = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Counts how many jobs of this module map to the same display name, so duplicates can
            // be told apart below.
            foreach (var j in names) { var e = ActLookup(j.ToUpper()); if (e != null) { int k; typeCount.TryGetValue(e[1], out k); typeCount[e[1]] = k + 1; } }
            foreach (var j in names)
            {
                string ju = j.ToUpper();
                var e = ActLookup(ju); cnt++;
                string shown = e != null ? e[1] : j;
                if (e != null)
                {
                    // The qualifier wins; the raw job code is appended only when two or more jobs
                    // share the display name and no qualifier applies.
                    string q = ActQualifier(ju);
                    if (q != null) shown += " — " + q;
                    else if (typeCount.TryGetValue(e[1], out int n) && n > 1) shown += " (" + j + ")"; // однотипные разные цилиндры — различаем кодом, не списком параметров
                }
                AppendStyled("   ", th.FieldText, FontStyle.Regular);
                // The link target carries "sgbd~job", escaped; StartActRun splits it at the first
                // '~'.
                AppendLink("» " + shown, "http://diagnost/act/" + Uri.EscapeDataString(sgbd + "~" + j));
                // Jobs unknown to the dictionary are treated as high risk ("В"); "С" is medium,
                // and any other letter shows as low.
                string risk = e != null ? e[3] : "В";
                Color rc = risk == "В" ? CErrRed() : risk == "С" ? Color.DarkOrange : CErrGreen();
                AppendStyled("  [" + (risk == "В" ? "высокий" : risk == "С" ? "средний" : "низкий") + "]", rc, FontStyle.Italic);
                if (e == null) AppendStyled("  (эксперт: " + j + ")", CErrGray(), FontStyle.Italic);
                AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
                // Dictionary entries map [1] to the name, [2] to the description, [3] to the risk
                // and [4] to the condition. Unknown jobs become expert entries that require
                // ignition.
                found.Add(new ActInfo { sgbd = sgbd, label = label, job = j, shown = shown, desc = e != null ? e[2] : "", risk = risk, cond = e != null ? e[4] : "зажигание", expert = e == null });
            }
        }
        if (cnt == 0) AppendStyled("\r\nАктивации не найдены (нет связи / блоки не отдали список). Подключите кабель и включите зажигание.\r\n", CErrGray(), FontStyle.Italic);
        else AppendStyled("\r\nВсего активаций: " + cnt + ". Неизвестные показаны как «эксперт» (риск считается высоким).\r\n", CErrGray(), FontStyle.Italic);
        Ui(delegate { try { txtTestLog.SelectionStart = 0; txtTestLog.ScrollToCaret(); } catch { } });
        // Replaces the previous list even when nothing was found; the stamp is the search start
        // time.
        lastActs = found; lastActsStamp = foundAt;
        EndBusy();
    }
    /// <summary>
    /// The first entry whose key occurs in the upper-case name wins, so ACT_DICT order decides
    /// overlaps.
    /// </summary>
    static string[] ActLookup(string ju) { foreach (var kv in ACT_DICT) if (ju.Contains(kv[0])) return kv; return null; }
    // уточнение для неоднозначных кодов: сегмент с типом ключа/цилиндра/стороной
    static string ActQualifier(string ju)
    {
        // The qualifier table is checked before the regex; "STEUERN_ZYLINDER_3" and "ZYL3" both
        // give "цилиндр 3".
        foreach (var kv in ACT_QUAL) if (ju.Contains(kv[0])) return kv[1];
        var zy = Regex.Match(ju, @"ZYL(?:INDER)?_?(\d+)");
        if (zy.Success) return "цилиндр " + zy.Groups[1].Value;
        return null;
    }
    // кандидаты парного выключателя: _EIN/_ON/_START → _AUS/_OFF/_STOP/_ENDE
    static List<string> ActOffCandidates(string job)
    {
        // Strips the first matching on-suffix, ignoring case, then appends four upper-case
        // off-suffixes. "STEUERN_LUEFTER_EIN" gives STEUERN_LUEFTER_AUS, _OFF, _STOP and _ENDE; a
        // name without an on-suffix gets the suffixes appended as is.
        var c = new List<string>();
        string bare = job;
        foreach (var suf in new[] { "_EIN", "_ON", "_START" })
            if (job.ToUpper().EndsWith(suf)) { bare = job.Substring(0, job.Length - suf.Length); break; }
        foreach (var suf in new[] { "_AUS", "_OFF", "_STOP", "_ENDE" }) c.Add(bare + suf);
        return c;
    }

    static bool IsActJob(string ju)
    {
        // The prefix test is case-sensitive, so callers pass upper-case names.
        return ju.StartsWith("STEUERN") || ju.StartsWith("STELL") || ju.StartsWith("ANSTEU") || ju.StartsWith("AKTIV");
    }
    // записи в память (замена/регистрация/адаптация/запись ключей/кодировка): ставят устойчивый флаг в блоке, сброс штатно НЕ снимает —
    // на SFD/кузовных CCC/CAS это не «реле проверки вывода», а перезапись адаптаций и варианткода; ручной режим у них и так ограничен
    static bool IsActWriteType(string ju)
    {
        // Any substring hit excludes the job, wherever it appears in the name.
        return ju.Contains("TAUSCH") || ju.Contains("REGISTRIER") || ju.Contains("ADAPT") || ju.Contains("LERN") || ju.Contains("KALIB") ||
               ju.Contains("LOESCH") || ju.Contains("INIT") || ju.Contains("CODIER") || ju.Contains("SCHREIB") || ju.Contains("EWS") ||
               ju.Contains("IMA") || ju.Contains("SCHLUESSEL") || ju.Contains("ISN") || ju.Contains("FAHRGESTELL") || ju.Contains("PERSONALISIER") ||
               ju.Contains("HO_CODE") || ju.Contains("FBD") || ju.Contains("PROG") || ju.Contains("TRSP") || ju.Contains("FREIGEB") || ju.Contains("ANMELD") ||
               ju.Contains("ABMELD") || ju.Contains("KOMMUNIKATION") || ju.Contains("DIAGNOSE") || ju.Contains("VERSION") || ju.Contains("WUP") ||
               ju.Contains("ABSCHALT") || ju.Contains("ADR_") || ju.Contains("CMD_") || ju.Contains("PAGE") || ju.Contains("SECRET") || ju.Contains("GEHEIM");
    }
    static bool IsActOff(string ju)
    {
        // Off-jobs are recognised by suffix, or by "_AUS_" anywhere in the name.
        return ju.EndsWith("_AUS") || ju.EndsWith("_OFF") || ju.EndsWith("_STOP") || ju.EndsWith("_ENDE") || ju.EndsWith("_RESET") || ju.Contains("_AUS_");
    }
    void StartActRun(string arg)
    {
        if (busy) return;
        // With no '~', or with '~' at index 0, the whole argument becomes the SGBD name and the
        // job is empty.
        int i = arg.IndexOf('~');
        string sgbd = i > 0 ? arg.Substring(0, i) : arg;
        string job = i > 0 ? arg.Substring(i + 1) : "";
        var e0 = ActLookup(job.ToUpper());
        string desc = e0 != null ? e0[1] : job;
        string text = e0 != null ? e0[2] : "неизвестная активация (экспертный режим)";
        string risk = e0 != null ? e0[3] : "В";
        string cond = e0 != null ? e0[4] : "зажигание";
        string riskRu = risk == "В" ? "ВЫСОКИЙ" : risk == "С" ? "средний" : "низкий";
        if (Ask("АКТИВАЦИЯ: " + desc + "\n(" + text + ")\nБлок: " + sgbd + " · job: " + job + "\nРиск: " + riskRu + " · нужно: " + cond + " ВКЛ\n\n" +
            "Компонент будет РЕАЛЬНО приведён в действие. Стойте в стороне от вентиляторов/стёкол/ремней.\n" +
            "По окончании выполнится авто-выключение.\n\nЗапустить?", "Активация — внимание") != DialogResult.Yes) return;
        // A second confirmation is asked only for high risk.
        if (risk == "В" && Ask("ВЫСОКИЙ риск: «" + desc + "».\nКомпонент будет реально активирован, возможно влияние на работу двигателя/узла.\nВы понимаете риск и берёте ответственность на себя?", "Подтвердите ВЫСОКИЙ риск") != DialogResult.Yes) return;
        // Rechecked after the dialogs, since another operation may have started while they were
        // open.
        if (busy || op != 0) { TLog("Занято другой операцией — повторите после её окончания."); return; }
        // An empty actArg makes DoActRun ask for parameters when the job declares any; a stop
        // request left over from a previous run is cleared.
        actSgbd = sgbd; actJob = job; actArg = ""; actStopReq = false;
        // Hold time: 2 s for horn jobs, 3 s for high risk, otherwise 5 s.
        actDuration = (job.ToUpper().Contains("HUPE") || job.ToUpper().Contains("SIGNALHORN")) ? 2 : (risk == "В" ? 3 : 5);
        busy = true;
        _out = txtTestLog;
        op = 26;
    }
    void DoActRun()
    {
        string sgbd = actSgbd, job = actJob;
        AppendStyled("\r\n» Активация: " + job + "  (" + sgbd + ")\r\n", th.FieldText, FontStyle.Bold);
        double v = CurrentVolt();
        // A negative reading skips the warning; only readings from 0 up to below 12.0 V trigger
        // it.
        if (v >= 0 && v < 12.0) AppendStyled("  напряжение " + v.ToString("0.0") + " В низковато — лучше при >=12.5 В / заведённом моторе.\r\n", Color.DarkOrange, FontStyle.Regular);
        // A preset actArg bypasses the parameter prompt entirely.
        string arg = actArg ?? "";
        if (string.IsNullOrEmpty(arg))
        {
            string[] argInfo = null;
            try { GetJobArgs(sgbd, job, out argInfo); } catch { }
            if (argInfo != null && argInfo.Length > 0)
            {
                var lbl = new string[argInfo.Length];
                for (int i = 0; i < argInfo.Length; i++) lbl[i] = ArgRu(argInfo[i]);
                AppendStyled("  параметры job'а:\r\n", CErrGray(), FontStyle.Italic);
                foreach (var l in lbl) AppendStyled("    " + l + "\r\n", CErrGray(), FontStyle.Regular);
                // Several parameters go in one line, separated by ';' in list order.
                string hint = argInfo.Length > 1 ? "Значения ВСЕХ " + argInfo.Length + " параметров — в одну строку через «;» в порядке списка (напр. TACHO;45)." : "Введите одно значение из допустимых (см. комментарий).";
                string entered = AskInput("Активация «" + job + "» принимает параметр(ы):\n   " + string.Join("\n   ", lbl) +
                    "\n\nВ скобках — тип, после тире — комментарий SGBD (в нём обычно и есть допустимые значения).\n" + hint + "\nПусто/Отмена — не запускать.", "Параметр активации", "");
                // An empty entry or Cancel sends nothing, writes no history entry and releases
                // busy.
                if (string.IsNullOrEmpty(entered)) { AppendStyled("  отменено: параметр не задан.\r\n", CErrGray(), FontStyle.Regular); EndBusy(); return; }
                arg = entered.Trim(); AppendStyled("  параметр: " + arg + "\r\n", CErrGray(), FontStyle.Regular);
            }
        }
        bool started = false;
        try
        {
            bool okS = RunJobArg(sgbd, job, arg);
            string jst = okS ? JobStatusText() : null;
            // okS covers only the transport. The job also counts as started only with an empty or
            // "OKAY" status, so a status such as "ERROR_BUSY" leaves started false, and no
            // switch-off is attempted.
            bool statusOk = okS && (string.IsNullOrEmpty(jst) || jst.Equals("OKAY", StringComparison.OrdinalIgnoreCase));
            started = statusOk;
            if (!okS) AppendStyled("  блок не принял команду: " + SafeErr() + "\r\n", CErrRed(), FontStyle.Regular);
            else if (!statusOk) AppendStyled("  ЭБУ отказал: " + StatusRu(jst) + "\r\n", CErrRed(), FontStyle.Bold);
            else AppendStyled("  команда принята блоком.\r\n", CErrGreen(), FontStyle.Regular);
            if (okS) { var det = new StringBuilder(); DumpResults(det); string ds = det.ToString().Trim();
                if (ds.Length > 0) AppendStyled("  " + ds + "\r\n", CErrGray(), FontStyle.Regular); }
            if (statusOk)
            {
                AppendStyled("  удержание ~" + actDuration + " c (для остановки заглушите/ждите авто-выкл)…\r\n", CErrGray(), FontStyle.Italic);
                // Waits in 100 ms steps: actDuration 3 gives 30 steps of about 3 s. A stop
                // request, scanStop or stop ends it early.
                for (int s = 0; s < actDuration * 10 && !actStopReq && !scanStop && !stop; s++) Thread.Sleep(100);
            }
        }
        catch (Exception ex) { AppendStyled("  ошибка: " + ex.Message + "\r\n", CErrRed(), FontStyle.Regular); started = true; }
        finally
        {
            // started is also true after an exception, so a half-run job still gets switch-off
            // attempts; only a command the ECU refused skips them.
            if (started)
            {
                string reset = null;
                // Off candidates must also return an OK status. The ResetJobs fallback needs only
                // a successful call and is tried only when no candidate worked.
                foreach (var oc in ActOffCandidates(job))
                    try { if (RunJobArg(sgbd, oc, "") && JobStatusOk()) { reset = oc; break; } } catch { }
                if (reset == null && ResetJobs != null) foreach (var rj in ResetJobs)
                    try { if (RunJobArg(sgbd, rj, "")) { reset = rj + " (сброс модуля)"; break; } } catch { }
                AppendStyled(reset != null ? "  ✓ выключено (" + reset + ").\r\n" : "  (!)авто-выключатель не найден — для гарантии заглушите зажигание.\r\n",
                    reset != null ? CErrGreen() : Color.DarkOrange, FontStyle.Bold);
                // History records which job switched the actuator off, or "(no-off)".
                HistoryAdd("activation", sgbd + " " + job + (reset != null ? " off=" + reset : " (no-off)"));
            }
            else HistoryAdd("activation", sgbd + " " + job + " (не стартовала)");
        }
        // Clears the stop request so it cannot end the next run early.
        actStopReq = false; EndBusy();
    }
}
