/*
 * Scans a car's diagnostic modules and clears their fault codes, both over an ELM-type CAN adapter
 * and over K-line. DoUdsScan works out the CAN protocol, builds the address list (database,
 * optional sweep, Mercedes discovery) and walks it bus by bus. For each address, UdsProbe tries
 * UDS, then raw KWP, then GMLAN; Mercedes modules go through MbProbe. It then runs the VAG TP2.0
 * stage, stores the hits in lastUds and prints the report. Changing the ELM headers sets
 * udsHdrDirty, and using raw mode sets udsRawUsed; UdsResetHeaders relies on both flags to put the
 * adapter back on the engine address. DoKlineClear works through lastKline with one shared serial
 * port.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal partial class BackupApp {
    // ============================================ ОБЩИЙ СКАН БЛОКОВ (UDS)
    private void DoKlineClear() {
        // Output goes to the errors box for the whole run, including the early returns below.
        _out = txtErrors;
        var yn = Ask("Стереть ошибки во ВСЕХ ответивших блоках K-line (" + lastKline.Count
            + ")?\n\nКоды с живой причиной вернутся после следующей проверки блока.\nМониторы готовности двигателя тоже сбросятся.\n\nПродолжить?", "Стереть по блокам");
        if (yn != DialogResult.Yes) { AppendStyled("\r\nОтменено.\r\n", CErrGray(), FontStyle.Regular); EndBusy(); return; }
        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        string why;
        // KlPort returns null when no usable port exists, and fills why with the reason shown to
        // the user.
        string port = KlPort(out why);
        if (port == null) { AppendStyled(why + "\r\n", CErrRed(), FontStyle.Bold); EndBusy(); return; }
        // When the wrap file exists, Ediabas is stopped so it releases the port; KlEdiabasBack in
        // the finally brings it back.
        if (File.Exists(WRAP)) KlEdiabasStop();
        // Both connections share one port, so only one of kl or kw is open at a time, and each is
        // reused across consecutive hits of the same kind.
        int done = 0;
        KLine kl = null;
        Kw1281 kw = null;
        int kwBaud = 0;
        try {
            foreach (var hit in lastKline) {
                if (stop) break;
                // SSM2 hits are only reported and skipped; they do not count toward done.
                if (hit.kind == KlProto.Ssm2) { AppendStyled("   блок " + hit.addr.ToString("X2") + ": стирание SSM2 не реализовано\r\n", Color.DarkOrange, FontStyle.Regular); continue; }
                bool up = false, dtcOk = false, noPort = false;
                if (hit.kind == KlProto.Kw1281) {
                    if (kl != null) { kl.Close(); kl = null; }
                    // A KW1281 link is tied to one baud rate, so a hit at a different baud closes
                    // it and reopens it. For example, 10400 followed by 9600 means a reopen.
                    if (kw != null && kwBaud != hit.baud) { kw.Close(); kw = null; }
                    if (kw == null) { kw = Kw1281.Open(port, KlLog(), hit.baud, KlDtr(), KlRts()); kwBaud = hit.baud; }
                    if (kw == null) noPort = true;
                    else {
                        // ClearDtc is attempted only after Init succeeds, and End is sent only
                        // when the session actually came up; exceptions are swallowed so one dead
                        // block does not stop the loop.
                        try { up = kw.Init(hit.addr); if (up) dtcOk = kw.ClearDtc(); }
                        catch { } finally { if (up) { try { kw.End(); } catch { } } }
                    }
                } else {
                    if (kw != null) { kw.Close(); kw = null; }
                    if (kl == null) kl = KLine.Open(port, KlLog(), KlDtr(), KlRts());
                    if (kl == null) noPort = true;
                    else {
                        // The hit remembers whether the block answered a fast or a slow init
                        // during the scan, and the same init is used here.
                        try { up = hit.fast ? kl.FastInit(hit.addr) : kl.SlowInit(hit.addr); } catch { }
                        if (up) {
                            // For non-ISO blocks, the clear-diagnostic-information request with
                            // group FF 00 is tried first; the 3000 ms timeout covers slow modules.
                            if (hit.kind != KlProto.Iso) { int nrc; dtcOk = kl.Ask(new byte[] { 0x14, 0xFF, 0x00 }, 3000, out nrc) != null; }
                            // The fallback is the OBD clear request, 04, which is also used
                            // straight away for ISO blocks. Any non-null reply counts as
                            // confirmation, whatever its content.
                            if (!dtcOk) { int nrc; dtcOk = kl.Ask(new byte[] { 0x04 }, 3000, out nrc) != null; }
                            kl.StopComm();
                        }
                    }
                }
                if (dtcOk) done++;
                // The status text is chosen in priority order: port failure, then no answer, then
                // cleared, then answered without confirming the clear.
                AppendStyled("   блок " + hit.addr.ToString("X2") + ": " + (noPort ? "порт не открылся" : !up ? "не отвечает" : dtcOk ? "стёрто" : "не подтвердил"), dtcOk ? CErrGreen() : Color.DarkOrange, FontStyle.Regular);
                AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
            }
        } finally {
            // The finally closes whichever link is still open and restores Ediabas, even when stop
            // breaks the loop or a call throws.
            if (kl != null) kl.Close();
            if (kw != null) kw.Close();
            KlEdiabasBack();
        }
        AppendStyled("\r\nГотово: " + done + " из " + lastKline.Count + ". Перечитайте скан — коды с живой причиной вернутся.\r\n", th.FieldText, FontStyle.Bold);
        HistoryAdd("kline-clear", done + "/" + lastKline.Count);
        EndBusy();
    }

    // ============================================ ОШИБКИ
    private void StartElmScan(bool sweep) {
        // busy guards against a second start; op tells the worker which operation to run.
        if (busy) return;
        busy = true;
        // The sweep flag is read later by DoUdsScan, both to add the full address range and to
        // decide whether to offer the deep-sweep link.
        udsSweepReq = sweep;
        Ui(() => { ShowPage(1); _out = txtErrors; txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear(); });
        op = 33;
    }

    private void StartUdsClear() {
        // Clearing needs a previous scan with at least one responding block.
        if (busy || lastUds == null || lastUds.Count == 0) return;
        busy = true;
        Ui(() => { ShowPage(1); _out = txtErrors; });
        op = 35;
    }

    // ELM: переключить заголовки и фильтр ответа на блок.
    private void UdsSetHeaders(string req, string resp) {
        // Sets the transmit header and the receive filter to the block's pair, and sends ISO-TP
        // flow control from the request address. The flow-control data 30 00 00 means clear to
        // send, with no block limit and no separation time.
        elm.RawCmd("ATSH" + req, 400);
        elm.RawCmd("ATCRA" + resp, 400);
        elm.RawCmd("ATFCSH" + req, 400);
        elm.RawCmd("ATFCSD300000", 400);
        elm.RawCmd("ATFCSM1", 400);
        // This marks that the engine-address defaults must be restored by UdsResetHeaders.
        udsHdrDirty = true;
    }

    // Вернуть ELM к адресу двигателя: без этого статусы/монитор двигателя считаются с блока.
    private void UdsResetHeaders() {
        if (elm == null) return;
        // The bus is reset on every call; the remaining steps run only when a flag says that state
        // was changed.
        elm.ResetBus();
        if (udsRawUsed) {
            udsRawUsed = false;
            // GMLAN raw mode turns CAN auto-formatting off, so it is switched back on here,
            // together with ATD0.
            try { elm.RawCmd("ATCAF1", 400); elm.RawCmd("ATD0", 400); } catch { }   // снова автоформат CAN
        }
        if (!udsHdrDirty) return;
        try {
            // 7DF is the OBD functional request address; the empty CRA and the zero filter and
            // mask accept all replies again.
            elm.RawCmd("ATSH7DF", 400); elm.RawCmd("ATCRA", 400); elm.RawCmd("ATFCSM0", 400);
            elm.RawCmd("ATH0", 400); elm.RawCmd("ATCF00000000", 400); elm.RawCmd("ATCM00000000", 400);
        } catch { }
        udsHdrDirty = false;
    }

    private static List<string> UdsMsgs(string raw) { return MbGm.Msgs(raw); }

    // хвост первого сообщения, в котором есть маркер
    private static string UdsFind(string raw, string marker) {
        // The result is the text after the marker in the first message that contains it. For
        // example, marker 5902 in 5902FF011308 gives FF011308.
        foreach (var m in UdsMsgs(raw)) { int ix = m.IndexOf(marker); if (ix >= 0) return m.Substring(ix + marker.Length); }
        return null;
    }

    private static bool UdsSilent(string raw) {
        if (raw == null) return true;
        var up = raw.ToUpper();
        // A reply counts as silent if it is null, reports one of the adapter's error texts, or
        // parses to zero messages.
        return up.Contains("NO DATA") || up.Contains("NODATA") || up.Contains("CAN ERROR") || up.Contains("BUS INIT") || UdsMsgs(raw).Count == 0;
    }

    // DTC → код: 01 13 → P0113; третий байт (FTB) выводится отдельно
    private static string DtcName(int hi, int mid) {
        // The top two bits pick the letter, the next two give the first digit, and the low nibble
        // plus the second byte give the rest. For example, 01 13 gives P0113, and C1 23 gives 3
        // (U), 0, 1, then 23, which is U0123.
        return "PCBU"[(hi >> 6) & 3].ToString() + ((hi >> 4) & 3) + (hi & 15).ToString("X") + mid.ToString("X2");
    }

    // Проба одного блока: открыть сессию и спросить коды. UDS → сырой kwp → GMLAN.
    private BackupApp.UdsHit UdsProbe(CarDb.Mod m) {
        UdsSetHeaders(m.req, m.resp);
        if (m.mb) return MbProbe(m);
        // Tester-present with sub-function 00 is tried first; some blocks answer only the bare 3E,
        // so that is the fallback.
        string r = elm.RawCmd("3E00", 700);
        bool up = !UdsSilent(r);
        if (!up) { r = elm.RawCmd("3E", 500); up = !UdsSilent(r); }
        if (!up) return null;
        var hit = new UdsHit { mod = m, proto = "uds" };
        if (UdsReadDtc(hit)) return hit;
        if (GmlanStage(hit)) return hit;         // ступень GMLAN
        // The block answered but no code service worked; the hit is still returned so the report
        // can show it as present.
        hit.noDtcSvc = true;
        return hit;
    }

    // Служба UDS $19 02, служба KWP $18 — вторым шагом. true — коды прочитаны.
    private bool UdsReadDtc(UdsHit hit) {
        // The status mask 01 selects codes whose test failed.
        string r = elm.RawCmd("190201", 1500);
        string body = UdsFind(r, "5902");
        // After a negative response, 7F19, the request is sent once more with a shorter timeout.
        if (body == null && UdsFind(r, "7F19") != null) { r = elm.RawCmd("190201", 1200); body = UdsFind(r, "5902"); }
        if (body != null) {                      // 59 02 маска — DTC из 3 байт + байт состояния
            // The first byte after 5902 is the availability mask, not a code.
            if (body.Length >= 2) body = body.Substring(2);
            // Each record is 8 hex characters: three code bytes and a status byte. Leftover
            // characters shorter than a full record are ignored.
            for (int i = 0; i + 8 <= body.Length; i += 8) {
                int a = Convert.ToInt32(body.Substring(i, 2), 16), b = Convert.ToInt32(body.Substring(i + 2, 2), 16),
                    c = Convert.ToInt32(body.Substring(i + 4, 2), 16), st = Convert.ToInt32(body.Substring(i + 6, 2), 16);
                // Records with neither bit 2 nor bit 3 set in the status are dropped. For example,
                // status 08 is kept and status 01 is dropped.
                if ((st & 0x0C) == 0) continue;  // бит 2/3: был/подтверждена
                if (a == 0 && b == 0 && c == 0) continue;
                // raw keeps the two code bytes as hex, and the third byte is kept as ftb for
                // display.
                hit.codes.Add(new UdsCode { code = DtcName(a, b), raw = body.Substring(i, 4), status = st, ftb = c });
            }
            return true;
        }
        r = elm.RawCmd("1892FF00", 1500);
        body = UdsFind(r, "58");
        if (body != null && body.Length >= 2) {   // 58 nn {hi mid st}
            hit.proto = "kwp";
            // The KWP reply is a count byte followed by 6-hex-character triples. The loop stops
            // early if the reply holds fewer triples than the count.
            int cnt = Convert.ToInt32(body.Substring(0, 2), 16);
            string tri = body.Substring(2);
            for (int i = 0; i < cnt; i++) {
                int o = i * 6;
                if (o + 6 > tri.Length) break;
                int a = Convert.ToInt32(tri.Substring(o, 2), 16), b = Convert.ToInt32(tri.Substring(o + 2, 2), 16),
                    st = Convert.ToInt32(tri.Substring(o + 4, 2), 16);
                if (a == 0 && b == 0) continue;
                // KWP codes carry no failure-type byte, so ftb is -1, and the kwp flag makes the
                // report treat them as confirmed.
                hit.codes.Add(new UdsCode { code = DtcName(a, b), raw = tri.Substring(o, 4), status = st, ftb = -1, kwp = true });
            }
            return true;
        }
        return false;
    }

    // Mercedes по CAN: сначала сессия KWP $10 92, иначе сессия UDS $10 03.
    private BackupApp.UdsHit MbProbe(CarDb.Mod m) {
        string r = elm.RawCmd("1092", 900);
        // A positive answer to the KWP session request means the block speaks KWP.
        if (UdsFind(r, "5092") != null) {
            var hit0 = new UdsHit { mod = m, proto = "kwp" };
            r = elm.RawCmd("", 1500);
            var tri = MbGm.KwpDtc(r);
            // The code read is repeated once when the block answers 7F18 with reason 12 or 11.
            if (tri == null) { if (UdsFind(r, "7F1812") != null || UdsFind(r, "7F1811") != null) { r = elm.RawCmd("", 1500); tri = MbGm.KwpDtc(r); } }
            if (tri == null) hit0.noDtcSvc = true;
            else foreach (var t in tri) hit0.codes.Add(new UdsCode { code = DtcName(t[0], t[1]), raw = t[0].ToString("X2") + t[1].ToString("X2"), status = t[2], ftb = -1, kwp = true });
            // The block is returned to its default session before the next module is probed.
            elm.RawCmd("1081", 500);
            return hit0;
        }
        r = elm.RawCmd("1003", 900);
        // 7F1078 means response pending, which is also accepted as proof that the block is
        // present.
        if (UdsFind(r, "5003") == null && UdsFind(r, "7F1078") == null) return null;
        var hit = new UdsHit { mod = m, proto = "uds" };
        if (!UdsReadDtc(hit)) hit.noDtcSvc = true;
        return hit;
    }

    private bool GmlanStage(UdsHit hit) {
        // GMLAN is tried only for brands MbGm.GmBrand accepts, and only after UDS and KWP have
        // failed.
        if (!MbGm.GmBrand(udsBrand)) return false;
        if (udsIs29) return false;                 // GMLAN только на 11-бит шинах
        // udsRawUsed is set before the call so that UdsResetHeaders restores auto-formatting even
        // if GmlanRead throws.
        udsRawUsed = true;
        string uu = null; int nrc = 0; List<int[]> tri = null;
        try { tri = MbGm.GmlanRead(elm, udsBrand, hit.mod.req, hit.mod.resp, hit.mod.uudt, out uu, out nrc, m => FLog(m)); }
        catch (Exception ex) { FLog("[UDS][GM] " + hit.mod.req + ": " + ex.Message); UdsSetHeaders(hit.mod.req, hit.mod.resp); return false; }
        // GmlanRead changes the adapter headers, so the block pair is restored on both the success
        // path and the failure path.
        UdsSetHeaders(hit.mod.req, hit.mod.resp);
        // gmlan is set even when no codes come back, so the report shows the GMLAN-specific
        // explanation.
        hit.gmlan = true; hit.gmNrc = nrc;
        if (uu != null) TmEv("gm_uudt", hit.mod.req + "→" + uu);
        // A negative response code, or an empty or null list, leaves the hit marked as a non-code
        // block.
        if (nrc != 0 || tri == null || tri.Count == 0) return false;
        hit.proto = "gmlan";
        // GMLAN triples give the failure type at index 2 and the status at index 3.
        foreach (var t in tri) hit.codes.Add(new UdsCode { code = DtcName(t[0], t[1]), raw = t[0].ToString("X2") + t[1].ToString("X2"), ftb = t[2], status = t[3] });
        return true;
    }

    // SW-CAN: спящий модуль иначе молчит.
    private void UdsSwWake() {
        // Only STN-based adapters get the wake-up commands; any other adapter just logs the
        // limitation.
        if (elm == null || !elm.IsStn) { FLog("[UDS][GM] SW-CAN: wake-up недоступен (не STN) — спящие узлы могут не ответить"); return; }
        FLog("[UDS][GM] SW-CAN wake-up: STCSWM 2 → " + (elm.RawCmd("STCSWM 2", 700) ?? "").Trim());
        // The pause between the two mode switches gives sleeping nodes time to wake.
        Thread.Sleep(300);
        FLog("[UDS][GM] SW-CAN wake-up: STCSWM 3 → " + (elm.RawCmd("STCSWM 3", 700) ?? "").Trim());
    }

    private static string UdsBusName(CanBus b) { return b == CanBus.Ms ? "MS-CAN (пины 3/11)" : b == CanBus.Sw ? "SW-CAN / GMLAN (пин 1)" : "HS-CAN (пины 6/14" + (b == CanBus.Hs250 ? ", 250 кбит)" : ")"); }

    // --- фильтрация модулей по шине ---
    private static bool UdsInBus(CarDb.Mod m, CanBus bus) {
        // The MS and SW buses match only modules tagged with that bus; the HS buses, including the
        // 250 kbit one, take every other module.
        return bus == CanBus.Ms || bus == CanBus.Sw ? m.bus == bus : (m.bus != CanBus.Ms && m.bus != CanBus.Sw);
    }
    private static List<CarDb.Mod> UdsGroup(List<CarDb.Mod> mods, CanBus bus) {
        var l = new List<CarDb.Mod>(); foreach (var m in mods) if (UdsInBus(m, bus)) l.Add(m); return l;
    }

    private void DoUdsScan() {
        FLog("[UDS] === скан блоков " + DateTime.Now + " ===");
        _out = txtErrors;
        // The previous report and its link and style ranges are cleared, and lastUds is nulled, so
        // clearing can't act on stale results during the scan.
        Ui(() => { txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear(); });
        lastUds = null;
        udsTp20Quiet.Clear();
        string brand = ElmBrand(); udsBrand = brand;
        AppendStyled("СКАН ВСЕХ БЛОКОВ · " + (brand ?? "марка не определена") + (vin != null ? " · VIN " + vin : "") + "\r\n\r\n", th.FieldText, FontStyle.Bold);
        if (elm == null || !elm.Ready) { AppendStyled("Адаптер не подключён.\r\n", CErrRed(), FontStyle.Bold); EndBusy(); return; }
        int proto = 0;
        // At most two reads of the protocol number; the loop ends as soon as a CAN protocol, 6 or
        // higher, is found.
        for (int tryP = 0; tryP < 2 && proto < 6; tryP++) {
            // Before the second read, a mode 01 PID 00 request is sent so the adapter detects the
            // protocol.
            if (tryP > 0) { try { byte[] reply; elm.ReadMode01(0x00, out reply); } catch { } }
            string dp = elm.RawCmd("ATDPN", 600);
            // The last character, 0 to C, is taken as a hex protocol number. For example, A7 ends
            // in 7, which gives 29-bit CAN.
            if (dp != null) { var mm = Regex.Match(dp.ToUpper(), @"([0-9A-C])\s*$"); if (mm.Success) proto = Convert.ToInt32(mm.Groups[1].Value, 16); }
            FLog("[UDS] ATDPN → " + (dp == null ? "(нет ответа)" : dp.Trim()) + " · proto " + proto);
        }
        if (proto < 6) {
            AppendStyled("Машина отвечает не по CAN (протокол " + (proto == 0 ? "не определён" : proto.ToString()) + ").\r\n", Color.DarkOrange, FontStyle.Bold);
            AppendStyled("Скан всех блоков доступен на CAN-машинах (примерно 2005+, у большинства марок 2008+).\r\nНа этой машине по OBD читается двигатель — вкладка ОШИБКИ.\r\n", CErrGray(), FontStyle.Regular);
            TmEv("uds_not_can", (brand ?? "?") + " · proto " + proto);
            EndBusy(); return;
        }
        // Protocols 7 and 9 use 29-bit identifiers; ATCP18 sets their priority bits.
        bool i29 = proto == 7 || proto == 9;
        udsIs29 = i29;
        if (i29) elm.RawCmd("ATCP18", 400);
        var mods = CarDb.Modules(brand, i29);
        // перебор: весь диапазон 700-7FF, кроме ответов двигателя 7E8-7EF
        if (udsSweepReq && !i29) {
            var seen = new Dictionary<string, bool>();
            foreach (var m in mods) seen[m.req] = true;
            // Every request address from 700 to 7FF that is not already listed and not in 7E8 to
            // 7EF is added, with the reply expected at request plus 8, capped at 7FF. For example,
            // 710 pairs with 718, and 7FA pairs with 7FF.
            for (int t = 0x700; t <= 0x7FF; t++) { string rq = t.ToString("X3"); if (seen.ContainsKey(rq)) continue; if (t >= 0x7E8 && t <= 0x7EF) continue; string rp = (t + 8 <= 0x7FF ? t + 8 : 0x7FF).ToString("X3"); mods.Add(new CarDb.Mod(rq, rp, null)); }
        }

        // ступень Mercedes: поиск пар адресов от 0x600
        if (!i29 && MbGm.MbBrand(brand)) {
            var ext = new List<CarDb.Mod>();
            try {
                // The progress callback returns false once stop is set, which lets MbDiscover
                // abort.
                ext = MbGm.MbDiscover(elm, brand, mods, s => FLog(s),
                    (n, cnt) => { BusyTick(n, cnt, "Mercedes: поиск блоков " + (0x600 + n).ToString("X3")); return !stop; });
            } finally { udsHdrDirty = true; UdsResetHeaders(); }
            if (ext.Count > 0) {
                var sb = new System.Text.StringBuilder();
                foreach (var m in ext) { if (sb.Length > 0) sb.Append(','); sb.Append(m.req).Append("→").Append(m.resp); mods.Add(m); }
                TmEv("mb_pairs", sb.ToString());
                FLog("[UDS][MB] найдено пар: " + ext.Count);
            }
        }

        // шины, на которые адаптер умеет выйти: HS всегда, MS и SW — если поддерживает.
        var buses = new List<CanBus> { proto == 8 || proto == 9 ? CanBus.Hs250 : CanBus.Hs };
        udsHsBus = buses[0];
        if (elm.SupportsBus(CanBus.Ms)) buses.Add(CanBus.Ms);
        if (elm.SupportsBus(CanBus.Sw)) buses.Add(CanBus.Sw);
        var results = new List<UdsHit>();
        // total counts every module across all buses, so the progress bar spans the whole scan.
        int total = 0; for (int i = 0; i < buses.Count; i++) total += UdsGroup(mods, buses[i]).Count;
        int done = 0;
        try {
            for (int bi = 0; bi < buses.Count && !stop; bi++) {
                var grp = UdsGroup(mods, buses[bi]);
                if (grp.Count == 0) continue;
                // The first bus is already active from protocol detection; later buses need
                // SelectBus. If that fails, the group still counts as done so progress stays
                // consistent.
                if (bi > 0 && !elm.SelectBus(buses[bi], i29)) { FLog("[UDS] " + UdsBusName(buses[bi]) + ": адаптер не открыл канал"); done += grp.Count; continue; }
                if (bi > 0) FLog("[UDS] шина " + UdsBusName(buses[bi]) + " · адресов " + grp.Count);
                if (buses[bi] == CanBus.Sw) UdsSwWake();
                foreach (var m in grp) {
                    BusyTick(done++, total, m.name ?? m.req);
                    UdsHit hit = null;
                    // A failure on one address is logged and the scan moves on.
                    try { hit = UdsProbe(m); } catch (Exception ex) { FLog("[UDS] " + m.req + ": " + ex.Message); }
                    if (hit != null) { results.Add(hit); FLog("[UDS] " + m.req + "/" + m.resp + " -> " + (m.name ?? "?") + " · " + hit.proto + " · кодов " + hit.codes.Count); }
                    if (stop) break;
                }
            }
        } finally { UdsResetHeaders(); }
        // A TP2.0 failure is only logged, so hits found so far are still kept and reported.
        try { VagTp20Stage(brand, results, done, total); } catch (Exception ex) { FLog("[UDS][TP20] ступень прервана: " + ex.Message); }
        lastUds = results;
        int nc = 0;
        foreach (var h in results) nc += h.codes.Count;
        if (results.Count == 0) {
            AppendStyled("Ни один блок не ответил на физадресацию.\r\n", Color.DarkOrange, FontStyle.Bold);
            AppendStyled("Так бывает, когда диагностику блоков закрывает шлюз (новые VAG/Mercedes) или марка использует\r\nдругие адреса. Двигатель по OBD доступен всегда — вкладка ОШИБКИ.\r\n", CErrGray(), FontStyle.Regular);
            TmEv("uds_scan_empty", (brand ?? "?") + " · proto " + proto + " · адресов " + mods.Count);
        } else {
            TmEv("uds_scan_ok", (brand ?? "?") + " · блоков " + results.Count);
            AppendStyled("Ответило блоков: " + results.Count + " · ошибок всего: " + nc + "\r\n\r\n", th.FieldText, FontStyle.Bold);
            int nBus = 0;
            // nBus counts buses that have at least one hit; bus headings appear only when results
            // span more than one bus.
            for (int bi = 0; bi < buses.Count; bi++) { foreach (var h in results) if (UdsInBus(h.mod, buses[bi])) { nBus++; break; } }
            for (int bi = 0; bi < buses.Count; bi++) {
                var grp = new List<UdsHit>();
                foreach (var h in results) if (UdsInBus(h.mod, buses[bi])) grp.Add(h);
                if (grp.Count == 0) continue;
                if (nBus > 1) AppendStyled("═══ " + UdsBusName(buses[bi]) + " ═══\r\n\r\n", CErrGreen(), FontStyle.Bold);
                foreach (var hit in grp) {
                    string name = hit.mod.name != null ? hit.mod.name : "Блок " + hit.mod.req + "/" + hit.mod.resp;
                    bool gm = hit.gmlan || hit.proto == "gmlan";
                    // The identifier shown depends on the protocol: a substring of the request for
                    // TP2.0, the request-to-response pair for Mercedes, a 0x prefix for GMLAN, and
                    // the plain request otherwise.
                    string idStr = hit.proto == "tp20" ? "0x" + hit.mod.req.Substring(5) : hit.mod.mb ? "0x" + hit.mod.req + "→0x" + hit.mod.resp
                        : gm ? "0x" + hit.mod.req : hit.mod.req;
                    string protoMark = hit.proto == "kwp" ? " · KWP" : gm ? " · GMLAN" : hit.proto == "tp20" ? " · TP2.0" : " · UDS";
                    AppendStyled("─── " + name + "  [" + idStr + protoMark + "] ───\r\n", CErrBlue(), FontStyle.Bold);
                    if (hit.codes.Count == 0) {
                        // Blocks with no codes are explained in order: a Mercedes block without a
                        // code service, a GMLAN block (with the negative response code if there
                        // was one), an SW-bus block with no recognised protocol, and otherwise a
                        // plain no-errors line.
                        if (hit.noDtcSvc && hit.mod.mb) AppendStyled("   MB: сессия открыта, коды не отдаёт (нужен трейс Xentry)\r\n\r\n", Color.DarkOrange, FontStyle.Regular);
                        else if (hit.noDtcSvc && gm) AppendStyled(hit.gmNrc != 0 ? "   GMLAN: служба $A9 отклонена (7F A9 " + hit.gmNrc.ToString("X2") + ")\r\n\r\n"
                            : "   GMLAN: на $A9 81 12 кодов не пришло\r\n\r\n", Color.DarkOrange, FontStyle.Regular);
                        else if (hit.noDtcSvc && hit.mod.bus == CanBus.Sw) AppendStyled("   протокол блока не опознан (GMLAN)\r\n\r\n", Color.DarkOrange, FontStyle.Regular);
                        else AppendStyled("   ошибок нет\r\n\r\n", CErrGreen(), FontStyle.Regular);
                        continue;
                    }
                    foreach (var c in hit.codes) {
                        // KWP codes count as confirmed; GMLAN checks status mask 12; UDS checks
                        // bit 3. For example, UDS status 04 shows as unconfirmed.
                        bool isConf = c.kwp || (hit.proto == "gmlan" ? (c.status & 0x12) != 0 : (c.status & 0x08) != 0);
                        AppendStyled("   " + c.code, isConf ? CErrRed() : Color.DarkOrange, FontStyle.Bold);
                        // The failure-type byte is appended only when it is non-zero, as in
                        // P0113-1C.
                        if (!c.kwp && c.ftb > 0) AppendStyled("-" + c.ftb.ToString("X2"), CErrGray(), FontStyle.Regular);
                        if (hit.mod.mb && c.raw != null) AppendStyled("  (" + c.raw + ")", CErrGray(), FontStyle.Regular);
                        string desc = ObdDtcText(c.code);
                        if (!string.IsNullOrEmpty(desc)) AppendStyled("  — " + desc, th.FieldText, FontStyle.Regular);
                        if (!isConf) AppendStyled("  (неподтверждённая)", CErrGray(), FontStyle.Italic);
                        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
                    }
                    AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
                }
            }
            // The clear link appears only when at least one code was found; StartUdsClear still
            // needs lastUds to be non-empty.
            if (nc > 0) {
                AppendStyled("Стереть ошибки во всех ответивших блоках: ", th.FieldText, FontStyle.Regular);
                AppendLink("СТЕРЕТЬ ПО БЛОКАМ", "http://diagnost/udsclear");
                AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
            }
            AppendStyled("\r\nРасшифровка брендовых кодов (B/C/U и марочные P1xxx) — вкладка ИИ ДИАГНОСТ: он видит этот отчёт.\r\n", CErrGray(), FontStyle.Italic);
            if (MbGm.MbBrand(brand)) AppendStyled("У Mercedes номер кода живёт в CBF конкретного блока: в скобках — сырые байты, как их отдал блок.\r\nЧто он означает на этой модели, подскажет ИИ ДИАГНОСТ по номеру блока и кузову.\r\n", CErrGray(), FontStyle.Italic);
        }
        // Blocks that opened a TP2.0 channel but returned no codes are listed in udsTp20Quiet by
        // the TP2.0 stage.
        if (udsTp20Quiet.Count > 0) {
            AppendStyled("VAG TP2.0: каналы открылись, но коды отдали не все:\r\n", Color.DarkOrange, FontStyle.Bold);
            for (int i = 0; i < udsTp20Quiet.Count; i++) AppendStyled("   " + udsTp20Quiet[i] + "\r\n", CErrGray(), FontStyle.Regular);
            AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        }
        // The deep-sweep link appears only after a normal 11-bit scan, because the sweep covers
        // only 11-bit addresses.
        if (!udsSweepReq && !i29) {
            AppendStyled("\r\nНе нашли нужный блок? ", th.FieldText, FontStyle.Regular);
            AppendLink("ГЛУБОКИЙ ПЕРЕБОР ВСЕХ АДРЕСОВ (~1-2 мин)", "http://diagnost/udssweep");
            AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        }
        HistoryAdd("uds-scan", "блоков " + results.Count + ", кодов " + nc);
        // EndBusy is reached on every path of this method, including the early returns.
        EndBusy();
    }
}
