/*
 * Reads hybrid battery block voltages and rates how far apart they are, and scans every K-line
 * address for responding control units and their trouble codes. HvReadVolts tries three request
 * layouts in turn and stops at the first one that yields at least four plausible voltages; that
 * list is what HvReport prints. The scan opens the cable port, pausing the Ediabas API first when
 * the WRAP file exists. It then runs fast init across addresses 00–FF, 5-baud init over
 * KlSlowCandidates or all addresses, then KW1281 and SSM2; every responder is probed at once and
 * collected as a KlHit. StartKlineScan sets busy and klDeepReq, which DoKlineScan reads; the hits
 * end up in lastKline, which StartKlineClear requires to be non-empty.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

partial class BackupApp
{
    // ---------- ГИБРИДНАЯ БАТАРЕЯ (HV) ----------
    // Напряжения блоков: сначала запрос 2181 (7E2), затем 21CE (7E3); у поколения 2016+ (7D2) — только SOC.
    List<double> HvReadVolts()
    {
        UdsSetHeaders("7E2", "7EA");
        // A body of at least 8 characters is needed before any block is decoded; a shorter or null
        // reply falls through to the 21CE request below.
        string body = HvBody("2181", "6181", 2500);
        if (body != null && body.Length >= 8)
        {
            int blocks = 0;
            string cfg = HvBody("2192", "6192", 1500);
            if (cfg != null && cfg.Length >= 14)
            {
                // Characters 12–13 of the 2192 reply are parsed as hex. A count outside 6..20 is
                // ignored, leaving blocks at 0 so the word-count rule below decides.
                int n = Convert.ToInt32(cfg.Substring(12, 2), 16);
                if (n >= 6 && n <= 20) blocks = n;
            }
            int words = body.Length / 4;
            // Example: a 60-character body gives 15 words, so Math.Min(15, 14) = 14 blocks. A
            // 64-character body gives 16 words, so 16 blocks. A 44-character body gives 11 words,
            // so Math.Min(11, 10) = 10 blocks.
            if (blocks == 0) blocks = Math.Min(words, words > 15 ? 17 : words > 11 ? 14 : 10);
            List<double> volts = new List<double>();
            // The guard only reads a word while the body holds (i*2+2)*2 characters. For a
            // 40-character body, i runs up to 9, so at most 10 words are read.
            for (int i = 0; i < blocks && (i * 2 + 2) * 2 <= body.Length; i++)
            {
                // Example: a word of 12288 gives 12288 * 79.99 / 65535 ≈ 15.00 V. Values outside
                // the open range 5–25 V are dropped, so the list can end up shorter than blocks.
                double v = HexWord(body, i * 2) * 79.99 / 65535.0;
                if (v > 5.0 && v < 25.0) volts.Add(v);
            }
            // Fewer than four plausible voltages means the reply is not used, and the next
            // header/request pair is tried.
            if (volts.Count >= 4)
            {
                FLog("[HV] HSD3 2181: блоков " + volts.Count);
                return volts;
            }
        }
        UdsSetHeaders("7E3", "7EB");
        body = HvBody("21CE", "61CE", 2500);
        if (body != null && body.Length >= 40)
        {
            List<double> volts = new List<double>();
            // Words are read at odd offsets 3, 5, 7… with up to 15 values kept. A 40-character
            // body yields offsets 3 through 17, i.e. eight candidates.
            for (int i = 3; i + 1 < body.Length / 2 && volts.Count < 15; i += 2)
            {
                // Example: a word of 34268 gives 342.68 − 327.68 = 15.00 V. Any word at or below
                // 33268 comes out at 5.00 V or less and is rejected by the range check.
                double v = HexWord(body, i) / 100.0 - 327.68;
                if (v > 5.0 && v < 25.0) volts.Add(v);
            }
            if (volts.Count >= 4)
            {
                FLog("[HV] Gen2 21CE: блоков " + volts.Count);
                return volts;
            }
        }
        UdsSetHeaders("7D2", "7DA");
        string soc = HvBody("221F5B", "621F5B", 2000);
        if (soc != null && soc.Length >= 2)
        {
            // Only the first byte of the 1F5B reply is used. Example: 0xCC = 204 gives 204 * 100 /
            // 255 = 80 %.
            int raw = Convert.ToInt32(soc.Substring(0, 2), 16);
            AppendStyled("Заряд батареи (SOC): " + Math.Round(raw * 100.0 / 255.0) + " %\r\n\r\n", th.FieldText, FontStyle.Bold);
            AppendStyled("Это гибрид поколения 2016+ (Li/NiMH, UDS). Поблочные напряжения у него читаются только\r\nдилерским Techstream — в открытом доступе их раскладки нет. SOC и общий статус доступны.\r\n", CErrGray(), FontStyle.Regular);
            HistoryAdd("hv-batt", "Gen4 SOC " + Math.Round(raw * 100.0 / 255.0) + "%");
            // Returning null here, as in the no-reply case below, means there are no per-block
            // voltages; the explanation is already written to the output.
            return null;
        }
        AppendStyled("HV ECU не ответил на запрос блоков.\r\n", Color.DarkOrange, FontStyle.Bold);
        AppendStyled("Проверьте: машина в режиме READY (не просто зажигание), адаптер вставлен до щелчка.\r\nЕсли это не гибрид Toyota/Lexus — данные батареи недоступны.\r\n", CErrGray(), FontStyle.Regular);
        return null;
    }

    /// <summary>
    /// Expects the list from HvReadVolts, which only returns non-null lists holding four or more
    /// values. One pass finds the minimum, maximum and sum.
    /// </summary>
    void HvReport(List<double> volts)
    {
        double min = double.MaxValue;
        double max = double.MinValue;
        double sum = 0.0;
        foreach (double v in volts)
        {
            if (v < min) min = v;
            if (v > max) max = v;
            sum += v;
        }
        double spread = max - min;
        AppendStyled("Блоков прочитано: " + volts.Count + " · суммарно " + sum.ToString("0.0") + " В\r\n\r\n", th.FieldText, FontStyle.Bold);
        for (int i = 0; i < volts.Count; i++)
        {
            // Every block within 5 mV of the minimum is flagged, and only when the spread exceeds
            // 0.15 V. Example: 14.80, 14.80, 15.10 gives a spread of 0.30, so both 14.80 blocks
            // are marked weakest.
            bool weak = Math.Abs(volts[i] - min) < 0.005 && spread > 0.15;
            AppendStyled("   Блок " + (i + 1).ToString().PadLeft(2) + ":  " + volts[i].ToString("0.00") + " В" + (weak ? "   ← слабейший" : "") + "\r\n",
                weak ? CErrRed() : th.FieldText, weak ? FontStyle.Bold : FontStyle.Regular);
        }
        AppendStyled("\r\nРазбег блоков: " + spread.ToString("0.00") + " В — ", th.FieldText, FontStyle.Bold);
        // The thresholds are below 0.15 V normal, 0.15 to below 0.30 V raised, and 0.30 V or more
        // large. Example: a spread of 0.22 V takes the orange branch.
        if (spread < 0.15) AppendStyled("норма, батарея ровная.\r\n", CErrGreen(), FontStyle.Bold);
        else if (spread < 0.3) AppendStyled("повышенный: батарея устала, но ездить можно. Следите за динамикой.\r\n", Color.DarkOrange, FontStyle.Bold);
        else AppendStyled("большой: явная деградация, слабый блок — кандидат на замену/ребаланс.\r\n", CErrRed(), FontStyle.Bold);
        AppendStyled("Замер информативнее под нагрузкой: сделайте прогон на холостых и сразу после разгона.\r\n", CErrGray(), FontStyle.Italic);
        // The history entry keeps only the block count and the spread, not the individual
        // voltages.
        HistoryAdd("hv-batt", volts.Count + " блоков, разбег " + spread.ToString("0.00") + " В");
    }

    // ---------- K-LINE: СКАН ВСЕХ БЛОКОВ ----------
    // Режим «Другая марка — K-line (не BMW)». Скан ПО-БЛОЧНЫЙ: fast init на каждый адрес 0x00–0xFF,
    // затем 5-baud init по типовым (или всем) адресам, затем KW1281 (VAG) и SSM2 (Subaru).
    // У ответивших блоков читается идентификация и ошибки (сервис 18, затем 13; ISO — 03).

    bool KlMode
    {
        get { return currentProfile == KlProfile; }
    }

    void ApplyKlUi()
    {
        // The actual visibility work happens in ApplyKlUiCore.
        Ui(ApplyKlUiCore);
    }

    // Видимость плашек меняется только при смене состояния.
    void ApplyKlUiCore()
    {
        // The current mode, cable, comm, ELM, Ediabas and adapter values are snapshotted once, so
        // the comparison and the cache below see the same values.
        bool klNow = KlMode;
        bool cableNow = lastCable;
        bool commNow = lastComm;
        bool elmNow = elmUiOn;
        bool edNow = lastEdiabas;
        AdapterKind kindNow = ActiveKind();
        // Returns early when nothing changed since the last applied state; klUiInit forces the
        // very first call through.
        if (klUiInit && klUiKl == klNow && klUiCable == cableNow && klUiComm == commNow
            && klUiElm == elmNow && klUiEd == edNow && klUiKind == kindNow) return;
        klUiInit = true; klUiKl = klNow; klUiCable = cableNow; klUiComm = commNow; klUiElm = elmNow; klUiEd = edNow; klUiKind = kindNow;
        // Side tiles show only when neither ELM mode nor K-line mode is active. The passport tile
        // stays visible in ELM mode as well.
        bool noCable = !elmNow && !klNow;
        TileBtn[] sideBtns = { btnPlan, btnPassport, btnCbs, btnDpf, btnBattReg, btnLive, btnWakeup, btnVo, btnObd };
        foreach (TileBtn t in sideBtns) if (t != null) t.Visible = noCable;
        if (btnPassport != null) btnPassport.Visible = noCable || elmNow;   // в режиме OBD-II — паспорт OBD-II (op 38)
        if (btnKline != null)
            btnKline.Visible = !elmNow && (klNow || !edNow || (cableNow && !commNow) || kindNow == AdapterKind.Kkl);
    }

    void StartKlineScan(bool deep)
    {
        // The busy flag rejects a second start while one is running; EndBusy at the end of
        // DoKlineScan releases it.
        if (busy) return;
        busy = true;
        // DoKlineScan reads klDeepReq to choose between candidate addresses and all addresses for
        // the 5-baud phase.
        klDeepReq = deep;
        Ui(delegate { ShowPage(1); _out = txtErrors; txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear(); });
        op = 36;
    }

    void StartKlineClear()
    {
        if (busy) return;
        // Clearing needs the hit list from a completed scan. With none, it returns before touching
        // busy.
        if (lastKline == null || lastKline.Count == 0) return;
        busy = true;
        Ui(delegate { ShowPage(1); _out = txtErrors; });
        op = 37;
    }

    // Освободить API Ediabas на время прямого K-line-обмена и вернуть его после.
    void KlEdiabasStop()
    {
        // Errors from apiEnd are swallowed so the direct K-line exchange can still proceed.
        lock (_apiLock) { try { Ediabas.API.apiEnd(); } catch { } }
    }
    void KlEdiabasStart()
    {
        // ediabasInit records whether re-initialisation succeeded; an exception sets it false and
        // is logged.
        lock (_apiLock) { try { ediabasInit = Ediabas.API.apiInitExt("", "", "DIAGNOST", ""); } catch (Exception xe) { ediabasInit = false; FLog("[KLINE] apiInitExt после K-line: " + xe.Message); } }
    }

    // Порт кабеля: 1) сохранённый klineport; 2) ActiveCablePort(); 3) живой FTDI-порт (FtdiComLive).
    string KlPort(out string why)
    {
        why = null;
        // The saved klineport setting wins. An empty value falls back to ActiveCablePort, then
        // FtdiComLive, and an exception in either counts as no port.
        string p = SetGet("klineport", "");
        if (p.Length == 0) { try { p = ActiveCablePort(); } catch { p = null; } }
        if (string.IsNullOrEmpty(p)) { try { p = FtdiComLive(); } catch { p = null; } }
        // why is set only on this failure path; on success it stays null.
        if (string.IsNullOrEmpty(p)) { why = "Кабель K-line (K+DCAN / KKL) не обнаружен — подключите его к OBD-разъёму и USB."; return null; }
        return p;
    }
    /// <summary>
    /// Any stored value other than "0" enables the line; the default "1" means both DTR and RTS are
    /// on unless turned off.
    /// </summary>
    static bool KlDtr() { return SetGet("kline_dtr", "1") != "0"; }
    static bool KlRts() { return SetGet("kline_rts", "1") != "0"; }
    Action<string> KlLog() { return delegate(string s) { FLog("[KLINE] " + s); }; }

    KLine KlOpen(out string why)
    {
        string port = KlPort(out why);
        if (port == null) return null;
        // при установленной обёртке apiNET порт кабеля держит Ediabas — освобождаем его до открытия
        bool hadWrapper = File.Exists(WRAP);
        // Ediabas is stopped only when the WRAP file exists. On success it stays stopped until
        // KlEdiabasBack runs.
        if (hadWrapper) KlEdiabasStop();
        KLine k = KLine.Open(port, KlLog(), KlDtr(), KlRts());
        // A failed open restarts Ediabas right away so it is not left stopped with no K-line
        // session.
        if (k == null) { why = "Порт " + port + " не открылся — кабель держит другая программа?"; if (hadWrapper) KlEdiabasStart(); }
        return k;
    }

    // После прямого K-line-обмена вернуть Ediabas.
    void KlEdiabasBack()
    {
        if (File.Exists(WRAP)) KlEdiabasStart();
    }

    static IEnumerable<byte> KlAllAddrs()
    {
        // Yields all 256 addresses including F1; callers skip F1 themselves.
        for (int a = 0; a <= 0xFF; a++) yield return (byte)a;
    }

    /// <summary>
    /// Printable ASCII bytes from index from onward are kept, and each run of other bytes collapses
    /// into one space. Example: 'A','B',0x00,0x00,'C' gives "AB C".
    /// </summary>
    static string KlAscii(byte[] r, int from)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = from; i < r.Length; i++)
        {
            byte v = r[i];
            if (v >= 0x20 && v < 0x7F) sb.Append((char)v);
            else if (sb.Length > 0 && sb[sb.Length - 1] != ' ') sb.Append(' ');
        }
        return sb.ToString().Trim();
    }

    // Опрос блока после init: идентификация ($1A у KWP, VIN через $09 $02 у ISO), затем ошибки.
    KlHit KlProbe(KLine k, bool fast)
    {
        // Whether the block speaks ISO or KWP comes from k.Iso and decides both the identification
        // and the trouble-code path below.
        KlHit h = new KlHit { addr = k.Addr, fast = fast, proto = k.Proto, kind = k.Iso ? KlProto.Iso : KlProto.Kwp, kb1 = k.Kb1, kb2 = k.Kb2, baud = k.Baud };
        List<string> idents = new List<string>();
        int nrc;
        if (h.kind != KlProto.Iso)
        {
            // Up to six identification requests are tried. Text starts at reply byte 2,
            // one-character or repeated strings are skipped, and the loop stops once two distinct
            // strings are found.
            foreach (byte id in new byte[] { 0x80, 0x86, 0x87, 0x90, 0x91, 0x94 })
            {
                byte[] r = k.Ask(new byte[] { 0x1A, id }, 1500, out nrc);
                if (r != null && r.Length > 2)
                {
                    string s = KlAscii(r, 2);
                    if (s.Length > 1 && !idents.Contains(s)) idents.Add(s);
                }
                if (idents.Count >= 2) break;
            }
        }
        else
        {
            StringBuilder vin = new StringBuilder();
            // Every reply to 09 02 that starts 49 02 contributes its text from byte 3 with spaces
            // removed. The joined result is kept only if it has at least 11 characters.
            foreach (byte[] r in k.Request(new byte[] { 0x09, 0x02 }, 3000))
            {
                if (r.Length > 3 && r[0] == 0x49 && r[1] == 0x02) vin.Append(KlAscii(r, 3).Replace(" ", ""));
            }
            if (vin.Length >= 11) idents.Add("VIN " + vin);
        }
        h.ident = idents.Count > 0 ? string.Join(" · ", idents.ToArray()) : null;
        // Trouble codes are read before k.StopComm(), so identification and code requests share
        // the one init.
        KlReadDtcs(k, h);
        k.StopComm();
        FLog("[KLINE] блок " + h.addr.ToString("X2") + " · " + h.proto + " · KB " + h.kb1.ToString("X2") + " " + h.kb2.ToString("X2") + " · " + (h.ident ?? "без идентификации") + " · DTC через " + (h.dtcSvc ?? "—") + " · кодов " + h.codes.Count);
        return h;
    }

    // KWP: сервис 18 (три варианта запроса), затем 13; ISO (и KWP без ответа) — сервис 03.
    void KlReadDtcs(KLine k, KlHit h)
    {
        if (h.kind != KlProto.Iso)
        {
            int nrc;
            // The three service 18 variants are tried in order. The first non-null reply wins,
            // even one listing zero codes.
            byte[][] reqs = {
                new byte[] { 0x18, 0x00, 0xFF, 0x00 },
                new byte[] { 0x18, 0x02, 0xFF, 0x00 },
                new byte[] { 0x18, 0x02, 0xFF, 0xFF } };
            foreach (byte[] q in reqs)
            {
                byte[] r = k.Ask(q, 2500, out nrc);
                if (r == null) continue;
                h.dtcSvc = "18 " + q[1].ToString("X2");
                // Byte 1 is the code count, with triples of code high, code low and status from
                // byte 2. Example: count 2 gives triples at offsets 2 and 5. The p + 2 < r.Length
                // guard stops at a truncated reply.
                int count = r.Length > 1 ? r[1] : 0;
                for (int i = 0, p = 2; i < count && p + 2 < r.Length; i++, p += 3)
                {
                    if (r[p] != 0 || r[p + 1] != 0)
                        h.codes.Add(new UdsCode { code = DtcName(r[p], r[p + 1]), status = r[p + 2], ftb = -1, kwp = true });
                }
                return;
            }
            // Service 13 is tried only when all three service 18 requests returned null.
            byte[] r13 = k.Ask(new byte[] { 0x13 }, 2500, out nrc);
            if (r13 != null)
            {
                h.dtcSvc = "13";
                KlPairs(r13, h, true);
                return;
            }
        }
        // ISO blocks always come here; KWP blocks only when neither 18 nor 13 answered. Every
        // reply starting 43 is parsed, and dtcSvc stays null when none arrived, which the report
        // shows as unsupported.
        bool any = false;
        foreach (byte[] r in k.Request(new byte[] { 0x03 }, 3000))
        {
            if (r.Length >= 1 && r[0] == 0x43) { any = true; KlPairs(r, h, false); }
        }
        if (any) h.dtcSvc = "03";
    }

    // Коды парами байт; при байте-счётчике возможны тройки (код + статус).
    static void KlPairs(byte[] r, KlHit h, bool countByte)
    {
        // Without a usable count byte, pairs start right after the first byte.
        int from = 1;
        if (countByte && r.Length >= 2)
        {
            int n = r[1];
            int rest = r.Length - 2;
            // Example: count 2 with 6 bytes after it matches 2 × 3, so it is read as
            // code-plus-status triples. Four bytes after it would match 2 × 2, so it is read as
            // pairs from index 2.
            if (n > 0 && rest == n * 3)
            {
                for (int i = 0; i < n; i++)
                {
                    int p = 2 + i * 3;
                    if (r[p] != 0 || r[p + 1] != 0) KlAddCode(h, DtcName(r[p], r[p + 1]), r[p + 2]);
                }
                return;
            }
            if (n > 0 && rest == n * 2) from = 2;
        }
        // All-zero pairs are skipped. Status 0xFF marks a code that arrived without one, and the
        // report omits it.
        for (int p = from; p + 1 < r.Length; p += 2)
        {
            if (r[p] != 0 || r[p + 1] != 0) KlAddCode(h, DtcName(r[p], r[p + 1]), 0xFF);
        }
    }

    static void KlAddCode(KlHit h, string code, int status)
    {
        // Codes are matched by their text, so a duplicate keeps the status of its first
        // occurrence.
        foreach (UdsCode c in h.codes)
            if (c.code == code) return;
        h.codes.Add(new UdsCode { code = code, status = status, ftb = -1, kwp = true });
    }

    static string KlVagCode(byte hi, byte lo)
    {
        // The high and low bytes form one number, printed as five decimal digits. Example: 0x01,
        // 0x2C gives 300, printed as "00300".
        int n = (hi << 8) | lo;
        return n.ToString("00000");
    }

    // ---------- KW1281 (VAG) ----------
    KlHit KlProbe1281(Kw1281 k)
    {
        KlHit h = new KlHit { addr = k.Addr, kind = KlProto.Kw1281, proto = k.Proto, kb1 = k.Kb1, kb2 = k.Kb2, baud = k.Baud, ident = k.Ident };
        List<byte[]> d = k.ReadDtc();
        // A null list leaves dtcSvc null and sets dtcNote, which the report prints instead of
        // codes. Otherwise each entry gives its bytes 0–1 as the code and byte 2 as the status.
        if (d == null) h.dtcNote = "блок отвечает, но список ошибок (заголовок 07) не отдал";
        else { h.dtcSvc = "07"; foreach (byte[] e in d) KlAddCode(h, KlVagCode(e[0], e[1]), e[2]); }
        // The session is ended before the next address is initialised on the same connection.
        k.End();
        FLog("[KLINE] KW1281 блок " + h.addr.ToString("X2") + " · " + h.baud + " бод · KB " + h.kb1.ToString("X2") + " " + h.kb2.ToString("X2") + " · " + (h.ident ?? "без идентификации") + " · кодов " + h.codes.Count);
        return h;
    }

    // Баудрейты перебираются по очереди; первый, на котором ответил хоть один блок, — последний.
    void KlScan1281(string port, List<KlHit> hits, Dictionary<int, bool> found, ref int done, ref int total)
    {
        // The caller's total already counts one pass over KlVagAddrs, so each further baud rate
        // adds another pass to keep the progress total consistent.
        for (int bi = 0; bi < KlVagBauds.Length; bi++)
        {
            if (stop || scanStop) return;
            int baud = KlVagBauds[bi]; int before = hits.Count;
            if (bi > 0) total += KlVagAddrs.Length;
            Kw1281 k = Kw1281.Open(port, KlLog(), baud, KlDtr(), KlRts());
            // If the port will not open, the whole address list is counted as done and no further
            // baud rates are tried.
            if (k == null) { done += KlVagAddrs.Length; break; }
            try
            {
                foreach (byte addr in KlVagAddrs)
                {
                    // Addresses already found by fast or 5-baud init are skipped but still advance
                    // done.
                    if (found.ContainsKey(addr)) { done++; continue; }
                    if (stop || scanStop) break;
                    BusyTick(done++, total, "KW1281 " + baud + " · блок " + addr.ToString("X2") + (hits.Count > 0 ? " · найдено " + hits.Count : ""));
                    bool ok = false;
                    try { ok = k.Init(addr); } catch (Exception xe) { FLog("[KLINE] KW1281 " + addr.ToString("X2") + ": " + xe.Message); }
                    if (!ok) continue;
                    KlHit h = KlProbe1281(k);
                    hits.Add(h); found[addr] = true;
                    AppendStyled("   ответил блок " + addr.ToString("X2") + " · " + h.proto + (h.ident != null ? " · " + h.ident : "") + "\r\n", CErrBlue(), FontStyle.Regular);
                }
            }
            finally { k.Close(); }
            // After the first baud rate that yields a new hit, the remaining baud rates are not
            // tried.
            if (hits.Count > before) return; // найден рабочий баудрейт K-line — другие не нужны
        }
    }

    /// <summary>
    /// total is passed by value because this phase never extends it: KlSsmDst.Length is already in
    /// the caller's total.
    /// </summary>
    void KlScanSsm2(string port, List<KlHit> hits, ref int done, int total)
    {
        if (stop || scanStop) return;
        Ssm2 k = Ssm2.Open(port, KlLog(), KlDtr(), KlRts());
        if (k == null) return;
        try
        {
            foreach (byte dst in KlSsmDst)
            {
                if (stop || scanStop) break;
                // The label reads engine only for Ssm2.EcuDst; any other destination is labelled
                // as the transmission.
                BusyTick(done++, total, "SSM2 · " + (dst == Ssm2.EcuDst ? "двигатель" : "АКПП"));
                bool ok = false;
                try { ok = k.Init(dst); } catch (Exception xe) { FLog("[KLINE] SSM2 " + dst.ToString("X2") + ": " + xe.Message); }
                if (!ok) continue;
                // SSM2 hits carry no codes and no dtcSvc, and dtcNote explains this in the report.
                KlHit h = new KlHit { addr = dst, kind = KlProto.Ssm2, proto = "SSM2", ident = k.Ident,
                    dtcNote = "коды SSM2 не реализованы (нужна сверенная таблица адресов LibSSM2)" };
                hits.Add(h);
                AppendStyled("   ответил блок " + dst.ToString("X2") + " · " + h.proto + (h.ident != null ? " · " + h.ident : "") + "\r\n", CErrBlue(), FontStyle.Regular);
                FLog("[KLINE] SSM2 блок " + dst.ToString("X2") + " · " + (h.ident ?? "без идентификации"));
            }
        }
        finally { k.Close(); }
    }

    void DoKlineScan()
    {
        FLog("[KLINE] === скан блоков K-line " + DateTime.Now + (klDeepReq ? " (глубокий)" : "") + " ===");
        // Output is routed to txtErrors here as well, so the report goes there even if
        // StartKlineScan's UI step has not run yet.
        _out = txtErrors;
        Ui(delegate { txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear(); });
        // lastKline is cleared up front and only set after the scan finishes, so an exception
        // leaves it null and the clear action stays unavailable.
        lastKline = null;
        AppendStyled("K-LINE · СКАН БЛОКОВ НАПРЯМУЮ ЧЕРЕЗ КАБЕЛЬ" + (klDeepReq ? " · глубокий перебор" : "") + "\r\n\r\n", th.FieldText, FontStyle.Bold);
        AppendStyled("Для машин K-line-эпохи любых марок (≈1996–2007): программа сама инициализирует линию по каждому адресу\r\nи читает ошибки у всех ответивших блоков. Зажигание — включено, двигатель запускать не нужно.\r\n\r\n", CErrGray(), FontStyle.Regular);
        string why;
        KLine k = KlOpen(out why);
        // Without a port, the reason is shown and busy is released before returning.
        if (k == null) { AppendStyled(why + "\r\n", CErrRed(), FontStyle.Bold); TmEv("kline_no_port", why); EndBusy(); return; }
        string port = k.Port;
        AppendStyled("Кабель на " + port + ". ", CErrGray(), FontStyle.Regular);
        AppendStyled(klDeepReq ? "Fast init по всем адресам (~2 мин), затем 5-baud по всем адресам (~12 мин), " : "Fast init по всем адресам (~2 мин), затем 5-baud по типовым (~1 мин), ", CErrGray(), FontStyle.Regular);
        AppendStyled("затем VAG (KW1281) и Subaru (SSM2) — ещё ~1 мин.\r\n\r\n", CErrGray(), FontStyle.Regular);
        List<KlHit> hits = new List<KlHit>();
        Dictionary<int, bool> foundK = new Dictionary<int, bool>();
        // Fast init counts 255 steps (256 addresses minus F1). The 5-baud phase adds 255 in deep
        // mode or KlSlowCandidates.Length, then one pass each of KlVagAddrs and KlSsmDst.
        int total = 255 + (klDeepReq ? 255 : KlSlowCandidates.Length) + KlVagAddrs.Length + KlSsmDst.Length;
        int done = 0;
        try
        {
            for (int addr = 0x00; addr <= 0xFF; addr++)
            {
                // F1 is skipped in every phase, since the comment marks it as the tester address.
                if (addr == 0xF1) continue; // адрес тестера — не блок
                if (stop || scanStop) break;
                BusyTick(done++, total, "fast init " + addr.ToString("X2") + (hits.Count > 0 ? " · найдено " + hits.Count : ""));
                bool ok = false;
                try { ok = k.FastInit((byte)addr); } catch (Exception xe) { FLog("[KLINE] fast " + addr.ToString("X2") + ": " + xe.Message); }
                if (ok)
                {
                    // A block that answers is probed on the same connection right away, and foundK
                    // keeps the 5-baud and KW1281 phases from probing it again.
                    KlHit h = KlProbe(k, true);
                    hits.Add(h); foundK[addr] = true;
                    AppendStyled("   ответил блок " + addr.ToString("X2") + " · " + h.proto + (h.ident != null ? " · " + h.ident : "") + "\r\n", CErrBlue(), FontStyle.Regular);
                }
            }
            // The whole 5-baud phase is skipped once stop or scanStop is set.
            if (!stop && !scanStop)
            {
                foreach (byte addr in (klDeepReq ? KlAllAddrs() : KlSlowCandidates))
                {
                    // Skipped addresses still advance done so the progress bar stays in step with
                    // total.
                    if (addr == 0xF1 || foundK.ContainsKey(addr)) { done++; continue; }
                    if (stop || scanStop) break;
                    BusyTick(done++, total, "5-baud init " + addr.ToString("X2") + (hits.Count > 0 ? " · найдено " + hits.Count : ""));
                    bool ok = false;
                    try { ok = k.SlowInit(addr); } catch (Exception xe) { FLog("[KLINE] slow " + addr.ToString("X2") + ": " + xe.Message); }
                    if (ok)
                    {
                        KlHit h = KlProbe(k, false);
                        hits.Add(h); foundK[addr] = true;
                        AppendStyled("   ответил блок " + addr.ToString("X2") + " · " + h.proto + (h.ident != null ? " · " + h.ident : "") + "\r\n", CErrBlue(), FontStyle.Regular);
                    }
                }
            }
            // The K-line handle is closed before KW1281 and SSM2 each open the same port
            // themselves.
            k.Close();
            KlScan1281(port, hits, foundK, ref done, ref total);
            KlScanSsm2(port, hits, ref done, total);
        }
        finally { k.Close(); KlEdiabasBack(); }
        lastKline = hits;
        // tc totals the codes across all hits; it drives the summary line and whether the clear
        // link is offered.
        int tc = 0; foreach (KlHit h in hits) tc += h.codes.Count;
        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        if (hits.Count == 0)
        {
            AppendStyled("Ни один блок не ответил: ни fast init, ни 5-baud init" + (klDeepReq ? "" : " по типовым адресам") + ", ни KW1281 (VAG), ни SSM2 (Subaru).\r\n", Color.DarkOrange, FontStyle.Bold);
            AppendStyled("Проверьте зажигание (положение ON) и что K-line машины выведена на контакт 7 разъёма OBD\r\n(на кабелях с переключателем 7/8 — положение 7). Машины после ~2007 общаются по CAN — там этот скан\r\nбесполезен: нужен ELM327 и ПОЛНАЯ ПРОВЕРКА (скан по CAN).\r\n", CErrGray(), FontStyle.Regular);
            TmEv("kline_scan_empty", (klDeepReq ? "deep" : "std") + (scanStop ? " · stop" : ""));
        }
        else
        {
            TmEv("kline_scan_ok", "блоков " + hits.Count + " · кодов " + tc);
            AppendStyled("Ответило блоков: " + hits.Count + " · ошибок всего: " + tc + "\r\n\r\n", th.FieldText, FontStyle.Bold);
            foreach (KlHit h in hits)
            {
                // SSM2 hits have no KB bytes, so the header omits them.
                string kbs = h.kind == KlProto.Ssm2 ? "" : " · KB " + h.kb1.ToString("X2") + " " + h.kb2.ToString("X2");
                AppendStyled("─── Блок " + h.addr.ToString("X2") + "  [" + h.proto + kbs + "] ───\r\n", CErrBlue(), FontStyle.Bold);
                if (h.ident != null) AppendStyled("   " + h.ident + "\r\n", th.FieldText, FontStyle.Regular);
                // A null dtcSvc means no trouble-code service answered: dtcNote is shown if set,
                // otherwise the default text. A known service with zero codes prints as no errors.
                if (h.dtcSvc == null) AppendStyled("   " + (h.dtcNote ?? "блок отвечает, но сервисы чтения ошибок (18 / 13 / 03) не поддержал") + "\r\n\r\n", CErrGray(), FontStyle.Regular);
                else if (h.codes.Count == 0) AppendStyled("   ошибок нет  (сервис " + h.dtcSvc + ")\r\n\r\n", CErrGreen(), FontStyle.Regular);
                else
                {
                    foreach (UdsCode c in h.codes)
                    {
                        AppendStyled("   " + c.code, CErrRed(), FontStyle.Bold);
                        // Status 0xFF is hidden because it only marks a code read without a status
                        // byte.
                        if (c.status != 0xFF) AppendStyled("  статус " + c.status.ToString("X2"), CErrGray(), FontStyle.Regular);
                        string t = ObdDtcText(c.code);
                        if (!string.IsNullOrEmpty(t)) AppendStyled("  — " + t, th.FieldText, FontStyle.Regular);
                        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
                    }
                    AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
                }
            }
            // The clear link is offered only when at least one code was read.
            if (tc > 0)
            {
                AppendStyled("Стереть ошибки во всех ответивших блоках: ", th.FieldText, FontStyle.Regular);
                AppendLink("СТЕРЕТЬ ПО БЛОКАМ", "http://diagnost/klclear");
                AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
            }
            AppendStyled("\r\nРасшифровка марочных кодов (P1xxx, C/B/U, 5-значные номера VAG) — вкладка ИИ ДИАГНОСТ: он видит этот отчёт.\r\nСырой обмен с блоками — в логе программы (ЛОГИ), строки [KLINE].\r\n", CErrGray(), FontStyle.Italic);
        }
        // A stopped scan prints the stop notice. Otherwise a standard scan offers the deep sweep,
        // and a deep scan offers nothing further.
        if (scanStop) AppendStyled("\r\nОстановлено кнопкой СТОП.\r\n", Color.DarkOrange, FontStyle.Bold);
        else if (!klDeepReq) { AppendStyled("\r\nНе нашли нужный блок? ", th.FieldText, FontStyle.Regular); AppendLink("ГЛУБОКИЙ ПЕРЕБОР: 5-baud по всем адресам (~12 мин)", "http://diagnost/klsweep"); AppendStyled("\r\n", th.FieldText, FontStyle.Regular); }
        HistoryAdd("kline-scan", "блоков " + hits.Count + ", кодов " + tc);
        // Releases the busy flag set by StartKlineScan; every path that gets a port reaches here.
        EndBusy();
    }
}
