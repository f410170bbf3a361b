/*
 * Drives three K-line diagnostic protocols over a serial port through classes built on KLineBase,
 * whose timing, flush, reopen and checksum helpers they all call, and then scores oxygen sensor
 * traces. KLine must be initialised by FastInit or SlowInit before Request or Ask, because those
 * set the address and header form that Build uses; replies are echo-stripped and cut into messages
 * by Split. Kw1281 wakes the unit at 5 baud and then trades blocks byte by byte, with SendBlock
 * and RecvBlock sharing one rolling block counter. Ssm2 writes whole frames and picks out the
 * reply addressed to the tester. O2Stats works on recorded points alone.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;

// Протоколы K-линии.
//
// KWP2000 / ISO 9141-2 — быстрая (импульс 25 мс) или 5-бодовая инициализация,
// 10400 бод. Кадры с адресным заголовком, длиной в формате или отдельным байтом
// и суммой в конце.
//
// KW1281 — 5-бодовое пробуждение адресом, дальше побайтный обмен, где каждый
// байт блока, кроме последнего, подтверждается инвертированным байтом.
// Блок: длина, счётчик, команда, данные, 03.
//
// SSM2 — кадр 80 dst src len data sum. Скорость фиксирована 4800 бод.

// ─────────────────────── KWP2000 / ISO 9141-2 ───────────────────────

internal class KLine : KLineBase {
    /// <summary>
    /// Gap in milliseconds after the last received byte that closes a reply in Collect; Exchange
    /// and the response-pending wait in Ask both use it.
    /// </summary>
    const int SILENCE = 150;

    /// <summary>
    /// Target address put into every non-ISO header by Build; FastInit stores it before its
    /// exchange, SlowInit only after the unit answered.
    /// </summary>
    public byte Addr;
    /// <summary>
    /// Key bytes: after fast init the two bytes following C1 in the reply, after 5-baud init the
    /// two bytes following 0x55; zero when the fast-init reply is short.
    /// </summary>
    public byte Kb1, Kb2;
    public string Proto = "";

    /// <summary>
    /// Set by SlowInit when both keys are 08 or both are 94; it switches Build to the fixed 68 6A
    /// F1 header and turns off the length probe and StopComm.
    /// </summary>
    bool iso;
    /// <summary>
    /// Once a request with a separate length byte was answered, every later Build uses that form
    /// until the next init.
    /// </summary>
    bool lenByte;
    /// <summary>
    /// Limits the alternate-length retry in Request to one per session; both inits and StopComm
    /// clear it.
    /// </summary>
    bool fmtProbed;

    public bool Iso { get { return iso; } }

    KLine(string port) : base(port) { }

    /// <summary>
    /// Returns null when OpenRetry fails at 10400 baud; the DTR and RTS levels are passed through.
    /// </summary>
    public static KLine Open(string port, Action<string> log, bool dtr, bool rts) {
        var d = new KLine(port) { Log = log };
        if (!d.OpenRetry(10400, dtr, rts)) return null;
        return d;
    }

    // Принять ответ: пауза silence мс после данных закрывает пакет,
    // max ограничивает всё ожидание.
    List<byte> Collect(int silence, int max) {
        // A failing BytesToRead ends collection with what was gathered, and a failing Read drops
        // that chunk. max is checked only while the line is quiet, so a steady stream can run past
        // it. With silence 150 and max 600, a dead line returns an empty list after about 600 ms.
        var buf = new List<byte>();
        double t0 = Now(), last = t0;
        while (true) {
            int n;
            try { n = sp.BytesToRead; } catch { break; }
            if (n > 0) {
                var t = new byte[n]; int r = 0;
                try { r = sp.Read(t, 0, n); } catch { }
                for (int i = 0; i < r; i++) buf.Add(t[i]);
                last = Now();
            } else {
                double now = Now();
                if (buf.Count > 0 && now - last > silence) break;
                if (now - t0 > max) break;
                Thread.Sleep(2);
            }
        }
        if (buf.Count > 0) lastIo = Now();
        return buf;
    }

    // Байты запроса уходят с интервалом 6 мс.
    void SendBytes(byte[] msg) {
        // Every byte is scheduled from the same start, so delays don't add up: a five-byte request
        // goes out at 0, 6, 12, 18 and 24 ms. Write exceptions reach the caller, where Exchange
        // catches them.
        double t0 = Now();
        for (int i = 0; i < msg.Length; i++) {
            Until(t0 + i * 6);
            sp.Write(msg, i, 1);
        }
        lastIo = Now();
    }

    static byte[] Slice(IList<byte> b, int from, int len) {
        // Copies len bytes from position from; callers check the bounds first, since an index past
        // the end throws.
        var d = new byte[len];
        for (int i = 0; i < len; i++) d[i] = b[from + i];
        return d;
    }

    public bool FastInit(byte addr) {
        Idle(300);
        Flush();
        double t0 = Now();
        try {
            // The break holds the line low for 25 ms, then it stays high until 50 ms from the
            // start, the KWP2000 fast-init wake-up; a failing break reopens the port and reports
            // failure.
            sp.BreakState = true;
            Until(t0 + 25);
            sp.BreakState = false;
        } catch {
            Reopen();
            return false;
        }
        Until(t0 + 50);
        // Drops whatever the port read back during the pulse.
        Flush();

        // Format C1 means an address header with one data byte, 81 is StartCommunication, and the
        // sum fills the last slot.
        byte[] req = { 0xC1, addr, 0xF1, 0x81, 0x00 };
        req[4] = Cs(req, 0, 4);
        Addr = addr;
        // Clears the previous session's header choices so they don't carry into this one.
        iso = false; lenByte = false; fmtProbed = false;

        foreach (byte[] r in Exchange(req, SILENCE, 600)) {
            // Split returns message data without the header, so r[0] is the service reply; C1 is
            // 81 plus 40, the positive answer.
            if (r.Length >= 1 && r[0] == 0xC1) {
                Proto = "KWP2000 fast";
                Kb1 = r.Length > 1 ? r[1] : (byte)0;
                Kb2 = r.Length > 2 ? r[2] : (byte)0;
                return true;
            }
        }
        return false;
    }

    public bool SlowInit(byte addr) {
        Idle(300);
        Flush();

        // t0 is the start bit's edge, 5 ms ahead; each bit then lasts 200 ms, low bit first, with
        // the break on for a 0 bit. For address 0x33 the bits go out 1 1 0 0 1 1 0 0, and the stop
        // bit begins at t0 + 1800.
        double t0 = Now() + 5.0;
        try {
            Until(t0);
            sp.BreakState = true;
            for (int i = 0; i < 8; i++) {
                Until(t0 + 200 * (i + 1));
                sp.BreakState = ((addr >> i) & 1) == 0;
            }
            Until(t0 + 1800);                   // стоп-бит
            sp.BreakState = false;
        } catch {
            Reopen();
            return false;
        }
        Until(t0 + 2000);
        Flush();
        lastIo = Now();

        // A negative WaitByte result is taken as a timeout: 1500 ms for 0x55, then 200 ms for each
        // key byte.
        int sync = WaitByte(x => x == 0x55, 1500);
        if (sync < 0) return false;
        int k1 = WaitByte(x => true, 200);
        int k2 = k1 < 0 ? -1 : WaitByte(x => true, 200);
        if (k1 < 0 || k2 < 0) {
            if (Log != null) Log("5-baud " + addr.ToString("X2") + ": 55, ключи не пришли");
            return false;
        }

        Until(Now() + 30);
        // The second key goes back inverted after 30 ms. The first byte read back is normally its
        // own echo; when it isn't, it is taken as the unit's reply. The unit must answer with the
        // inverted address, for 0x33 that is 0xCC.
        byte inv = (byte)~k2;
        try { sp.Write(new byte[]{ inv }, 0, 1); } catch { Reopen(); return false; }
        int echo = WaitByte(x => true, 200);
        int reply = echo == inv ? WaitByte(x => true, 500) : echo;
        if (Log != null) Log("5-baud " + addr.ToString("X2") + ": 55 " + k1.ToString("X2") + " " + k2.ToString("X2") + " -> " + inv.ToString("X2") + " <- " + (reply < 0 ? "(тишина)" : reply.ToString("X2")));
        if (reply != (byte)~addr) return false;

        Addr = addr; Kb1 = (byte)k1; Kb2 = (byte)k2;
        iso = (k1 == 0x08 && k2 == 0x08) || (k1 == 0x94 && k2 == 0x94);
        lenByte = false; fmtProbed = false;
        Proto = iso ? "ISO 9141-2" : "KWP2000 5-baud";
        lastIo = Now();
        return true;
    }

    // Отправить запрос, отрезать эхо и разобрать ответ на сообщения.
    List<byte[]> Exchange(byte[] msg, int silence, int max) {
        // Flushing first keeps stale bytes from being taken as echo.
        Flush();
        try {
            SendBytes(msg);
        } catch {
            Reopen();
            return new List<byte[]>();
        }
        var buf = Collect(silence, max);
        // Getting nothing back, not even the echo of the request, is treated as a dead port and
        // answered by reopening it.
        if (buf.Count == 0) {
            if (Log != null) Log("-> " + Hex(msg) + "   (нет даже эха — переоткрываю порт)");
            Reopen();
            return new List<byte[]>();
        }
        // The echo is the longest prefix of the reply matching the request byte for byte; a 5-byte
        // request followed by its echo and a 7-byte answer leaves those 7 bytes for Split.
        // Stripping stops at the first mismatch.
        int echo = 0;
        while (echo < msg.Length && echo < buf.Count && buf[echo] == msg[echo]) echo++;
        var rest = buf.GetRange(echo, buf.Count - echo);
        if (Log != null) Log("-> " + Hex(msg) + "   <- " + (rest.Count == 0 ? "(тишина)" : Hex(rest)));
        return Split(rest);
    }

    // Разбор потока на данные сообщений: ISO 9141-2 (48 6B ...), KWP2000 с адресами
    // (формат 8x, получатель F1) и KWP2000 без адресов. Всё, что не сошлось по сумме,
    // пропускается побайтно.
    static List<byte[]> Split(List<byte> b) {
        var list = new List<byte[]>();
        int i = 0;
        while (i < b.Count) {
            if (i + 1 < b.Count && b[i] == 0x48 && b[i + 1] == 0x6B) {
                // ISO 9141-2 replies carry no length, so a message runs from one 48 6B header to
                // the next or to the end of the buffer; the search starts at i + 3 to step past
                // the current header.
                int next = i + 3;
                while (next + 1 < b.Count && (b[next] != 0x48 || b[next + 1] != 0x6B)) next++;
                if (next + 1 >= b.Count) next = b.Count;
                // len counts three header bytes and the sum, so the data is len − 4: for 48 6B 10
                // 41 00 BE 1F A8 13 plus sum, len 10 gives six data bytes. A message failing the
                // sum is skipped whole.
                int len = next - i;
                if (len >= 5 && Cs(b, i, len - 1) == b[i + len - 1]) list.Add(Slice(b, i + 3, len - 4));
                i = next;
                continue;
            }
            int fmt = b[i];
            if ((fmt & 0x80) != 0) {
                // Address header: the second byte must be F1, the tester. The low six bits give
                // the data length, and 0 there means a length byte follows the three header bytes.
                // For 83 F1 10 C1 EF 8F plus sum, n is 3, hdr 3 and the data is C1 EF 8F.
                if (i + 2 < b.Count && b[i + 1] == 0xF1) {
                    int n = fmt & 0x3F, hdr = 3;
                    if (n == 0 && i + 3 < b.Count) { n = b[i + 3]; hdr = 4; }
                    int end = i + hdr + n + 1;
                    if (n > 0 && end <= b.Count && Cs(b, i, end - 1 - i) == b[end - 1]) {
                        list.Add(Slice(b, i + hdr, n));
                        i = end;
                        continue;
                    }
                }
            } else if (fmt != 0) {
                // Header without addresses: a format byte alone, or format plus length byte when
                // its low six bits are 0.
                int n = fmt & 0x3F, hdr = 1;
                if (n == 0 && i + 1 < b.Count) { n = b[i + 1]; hdr = 2; }
                int end = i + hdr + n + 1;
                if (n > 0 && end <= b.Count && Cs(b, i, end - 1 - i) == b[end - 1]) {
                    list.Add(Slice(b, i + hdr, n));
                    i = end;
                    continue;
                }
            }
            // Anything that didn't parse or match its sum advances one byte, so a corrupt frame
            // costs only one position before the next try.
            i++;
        }
        return list;
    }

    byte[] Build(byte[] body, bool withLenByte) {
        var m = new List<byte>();
        // ISO uses a fixed header and ignores Addr.
        if (iso) {
            m.Add(0x68); m.Add(0x6A); m.Add(0xF1);
        } else if (withLenByte || body.Length > 63) {
            // The format byte holds at most 63 in its low six bits, so longer bodies always take
            // the separate length byte. Body 3E becomes 81 Addr F1 3E sum, or 80 Addr F1 01 3E
            // sum.
            m.Add(0x80); m.Add(Addr); m.Add(0xF1); m.Add((byte)body.Length);
        } else {
            m.Add((byte)(0x80 | body.Length)); m.Add(Addr); m.Add(0xF1);
        }
        m.AddRange(body);
        // The sum covers header and body.
        m.Add(Cs(m, 0, m.Count));
        return m.ToArray();
    }

    // Если ЭБУ молчит на длину в байте формата, один раз пробуем отдельный байт длины.
    public List<byte[]> Request(byte[] body, int maxMs) {
        Idle(60);
        var r = Exchange(Build(body, lenByte), SILENCE, maxMs);
        // The retry runs only for non-ISO sessions and once per session; if it is answered,
        // lenByte stays on for later requests, and if not, fmtProbed still prevents another
        // doubled wait.
        if (r.Count == 0 && !iso && !lenByte && !fmtProbed) {
            fmtProbed = true;
            Idle(60);
            r = Exchange(Build(body, true), SILENCE, maxMs);
            if (r.Count > 0) lenByte = true;
        }
        return r;
    }

    // Положительный ответ (сервис + 40) или null; neg — код отрицательного ответа 7F.
    public byte[] Ask(byte[] body, int maxMs, out int neg) {
        // body needs at least one byte. The expected reply is computed in a byte, so service 21
        // expects 61 and values above BF wrap. A 7F answer counts only when it names the same
        // service, and neg keeps the last such code.
        neg = -1;
        byte want = (byte)(body[0] + 0x40);
        var msgs = Request(body, maxMs);
        // Only 7F xx 78 (response pending) leads to waiting again, up to three more times with 2.5 s
        // each, and the reply collected last is checked too. Any other result ends the loop.
        for (int attempt = 0; attempt <= 3; attempt++) {
            foreach (byte[] m in msgs) {
                if (m.Length >= 1 && m[0] == want) return m;
                if (m.Length >= 3 && m[0] == 0x7F && m[1] == body[0]) neg = m[2];
            }
            if (neg != 0x78 || attempt == 3) break;   // 78 — ответ ещё готовится
            // Clearing neg means that if the extra wait stays silent, the call returns null with
            // neg at −1 rather than 78.
            neg = -1;
            // Nothing is sent here; the loop only listens again, so there is no echo to strip.
            msgs = Split(Collect(SILENCE, 2500));
        }
        return null;
    }

    public bool TesterPresent() {
        int neg;
        // 3E is TesterPresent; true only when a 7E answer came.
        return Ask(new byte[]{ 0x3E }, 800, out neg) != null;
    }

    public void StopComm() {
        // Sends StopCommunication (82) only in an opened KWP2000 session; errors are swallowed and
        // the answer isn't checked. Clearing Proto makes a second call send nothing.
        if (!iso && Proto.Length > 0) {
            try { Request(new byte[]{ 0x82 }, 400); } catch { }
        }
        Proto = "";
        fmtProbed = false;
    }
}

// ─────────────────────────── KW1281 ────────────────────────────

internal sealed class Kw1281 : KLineBase {
    public byte Addr;
    public byte Kb1, Kb2;
    /// <summary>
    /// Built from the two key bytes in Init.
    /// </summary>
    public int Version;
    /// <summary>
    /// Text from identification blocks, null when none had printable content.
    /// </summary>
    public string Ident;
    public string Proto = "";

    /// <summary>
    /// Counter of the last block sent or received; each block in either direction is one higher
    /// than the one before, wrapping at 255.
    /// </summary>
    byte counter;
    /// <summary>
    /// False until the first block after Init arrives, so that block's counter is accepted whatever
    /// it is.
    /// </summary>
    bool counterKnown;
    /// <summary>
    /// Tracks whether timeBeginPeriod(1) is in force, so each begin gets exactly one end even when
    /// Close and End both run.
    /// </summary>
    bool hiRes;

    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    static extern uint timeBeginPeriod(uint period);
    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    static extern uint timeEndPeriod(uint period);

    Kw1281(string port) : base(port) { }

    /// <summary>
    /// Unlike KLine, the baud rate is chosen by the caller.
    /// </summary>
    public static Kw1281 Open(string port, Action<string> log, int baud, bool dtr, bool rts) {
        var d = new Kw1281(port) { Log = log };
        if (!d.OpenRetry(baud, dtr, rts)) return null;
        return d;
    }

    /// <summary>
    /// Restores the system timer before closing the port.
    /// </summary>
    public override void Close() { TimerLo(); ClosePort(); }

    // Короткие Thread.Sleep без повышенного разрешения системного таймера длятся
    // около 15.6 мс. Разрешение 1 мс через WinMM действует на весь процесс;
    // парное timeEndPeriod — в Close() и End().
    void TimerHi() { if (!hiRes) { try { timeBeginPeriod(1); hiRes = true; } catch { } } }
    /// <summary>
    /// A failed timeBeginPeriod leaves hiRes false, so no unmatched timeEndPeriod follows.
    /// </summary>
    void TimerLo() { if (hiRes) { hiRes = false; try { timeEndPeriod(1); } catch { } } }

    // Адресный байт KW1281 передаётся с нечётной чётностью:
    // старший бит дополняет семь младших.
    public static byte AddrByte(byte addr) {
        // 0x17 has four set bits, an even count, so the top bit is set and 0x97 goes out; 0x01
        // already has one and stays 0x01.
        int a = addr & 0x7F, ones = 0;
        for (int i = 0; i < 7; i++) if ((a >> i & 1) != 0) ones++;
        return (byte)((ones & 1) == 0 ? a | 0x80 : a);
    }

    public static byte[] BuildBlock(byte counter, byte title, byte[] data) {
        // The length byte counts counter, title, data and the closing 03 but not itself: counter
        // 05, title 29, data 01 gives 04 05 29 01 03. Null data makes an empty block.
        int n = data == null ? 0 : data.Length;
        var b = new byte[n + 4];
        b[0] = (byte)(n + 3);
        b[1] = counter; b[2] = title;
        for (int i = 0; i < n; i++) b[3 + i] = data[i];
        b[n + 3] = 0x03;
        return b;
    }

    public static bool ParseBlock(byte[] blk, out byte counter, out byte title, out byte[] data) {
        // Rejects a block whose length byte disagrees with its real size or that doesn't end in
        // 03; the outputs are then zero and null.
        counter = title = 0; data = null;
        if (blk == null || blk.Length < 4) return false;
        int n = blk[0] - 3;
        if (n < 0 || blk.Length != n + 4 || blk[blk.Length - 1] != 0x03) return false;
        counter = blk[1]; title = blk[2];
        data = new byte[n];
        for (int i = 0; i < n; i++) data[i] = blk[3 + i];
        return true;
    }

    int RawByte(int ms) {
        // Returns −1 on timeout or any port error. Waits over 60 ms sleep 1 ms per poll; shorter
        // ones spin, so a byte is picked up without a sleep's delay.
        double end = Now() + ms;
        while (true) {
            try {
                if (sp.BytesToRead > 0) {
                    int r = sp.ReadByte();
                    lastIo = Now();
                    return r;
                }
            } catch { return -1; }
            if (Now() >= end) return -1;
            if (ms > 60) Thread.Sleep(1); else Thread.SpinWait(120);
        }
    }

    // Приём байта; при ack=true отвечаем на него инвертированным байтом
    // и пропускаем эхо этого ответа.
    int RecvByte(int ms, bool ack) {
        // A failed ack write returns −1 although a byte came in. The own echo read afterwards is
        // dropped whatever its value.
        int b = RawByte(ms);
        if (b < 0 || !ack) return b;
        Until(Now() + 2);
        try { sp.Write(new byte[]{ (byte)(~b & 0xFF) }, 0, 1); } catch { return -1; }
        RawByte(50);                 // видим, как наш байт возвращается с шины
        lastIo = Now();
        return b;
    }

    // Отправка байта: ждём его эхо и, если нужно, инвертированный ответ ЭБУ.
    bool SendByte(byte b, bool wantAck) {
        // The byte must come back as its own echo within 200 ms; with wantAck the unit's
        // complement must follow within 50 ms, for 29 that is D6.
        try { sp.Write(new byte[]{ b }, 0, 1); } catch { return false; }
        if (RawByte(200) != b) return false;          // эхо своего байта
        if (!wantAck) return true;
        return RawByte(50) == (byte)(~b & 0xFF);      // инвертированный ответ
    }

    bool SendBlock(byte title, byte[] data) {
        // The counter advances before the block is built and stays advanced if sending breaks. The
        // last byte, 03, goes out without waiting for an ack.
        Idle(25);
        counter = (byte)(counter + 1);
        byte[] blk = BuildBlock(counter, title, data);
        for (int i = 0; i < blk.Length; i++) {
            if (!SendByte(blk[i], i != blk.Length - 1)) {
                if (Log != null) Log("KW1281 -> " + Hex(blk) + ": обрыв на байте " + i);
                return false;
            }
        }
        if (Log != null) Log("KW1281 -> " + Hex(blk));
        return true;
    }

    byte[] RecvBlock(int firstMs) {
        // The first byte is the length and says how many bytes follow; all but the last, 03, are
        // acknowledged. A first byte 0F means fifteen more bytes, fourteen acked.
        int first = RecvByte(firstMs, true);
        if (first < 0) return null;
        var buf = new List<byte> { (byte)first };
        int total = first;
        for (int i = 0; i < total; i++) {
            int b = RecvByte(200, i != total - 1);
            if (b < 0) { if (Log != null) Log("KW1281 <- " + Hex(buf) + ": блок оборван"); return null; }
            buf.Add((byte)b);
        }
        byte c = buf[1];
        // The unit's block must carry one more than the last counter seen in either direction;
        // otherwise the link is taken as broken and null is returned.
        byte expect = (byte)(counter + 1);
        if (counterKnown && c != expect) {
            if (Log != null) Log("KW1281 <- " + Hex(buf) + ": счётчик " + c.ToString("X2") + " вместо " + expect.ToString("X2") + " — разрыв связи");
            return null;
        }
        counter = c; counterKnown = true;
        if (Log != null) Log("KW1281 <- " + Hex(buf));
        return buf.ToArray();
    }

    // Принять серию блоков ответа до блока «подтверждение» (09)
    // или до тишины. Возвращает ответные блоки (без 09) и флаг подтверждения.
    List<byte[]> Answer(int firstMs, out bool acked) {
        acked = false;
        var list = new List<byte[]>();
        // At most 64 blocks are read. Each data block gets an 09 block in reply, which uses up a
        // counter value; after the first block the wait drops to 1000 ms. A timeout, bad block or
        // failed ack ends the series with acked false.
        for (int n = 0; n < 64; n++) {
            byte[] blk = RecvBlock(firstMs);
            if (blk == null) break;
            byte c, t; byte[] d;
            if (!ParseBlock(blk, out c, out t, out d)) break;
            if (t == 0x09) { acked = true; break; }
            list.Add(blk);
            if (!SendBlock(0x09, EMPTY)) break;     // каждый блок подтверждаем
            firstMs = 1000;
        }
        return list;
    }

    public bool Init(byte addr) {
        // The 1 ms timer stays on until Close or End.
        TimerHi();
        Idle(300);
        Flush();

        // Same 5-baud pattern as KLine.SlowInit, but the address goes out with the parity bit from
        // AddrByte.
        byte a = AddrByte(addr);
        double t0 = Now() + 5.0;                // начинаем через 5 мс
        try {
            Until(t0);
            sp.BreakState = true;
            for (int i = 0; i < 8; i++) {
                Until(t0 + 200 * (i + 1));
                sp.BreakState = ((a >> i) & 1) == 0;
            }
            Until(t0 + 1000 + 800);             // стоп-бит; после него ЭБУ отвечает 0x55
            sp.BreakState = false;
        } catch {
            Reopen();
            return false;
        }
        Until(t0 + 1000 + 1000);
        Flush();
        lastIo = Now();

        // Resetting the counter here lets the unit's first block set the reference.
        counter = 0; counterKnown = false;
        Ident = null;
        Proto = "";

        int sync = WaitByte(x => x == 0x55, 1500);
        if (sync < 0) return false;
        int k1 = RawByte(500);
        int k2 = k1 < 0 ? -1 : RawByte(500);
        if (k1 < 0 || k2 < 0) {
            if (Log != null) Log("KW1281 " + addr.ToString("X2") + ": 55, ключи не пришли");
            return false;
        }
        // Version joins the low seven bits of each key, k2 high: keys 01 8A give 10 × 128 + 1 =
        // 1281.
        Version = ((k2 & 0x7F) << 7) | (k1 & 0x7F);
        if (Log != null) Log("KW1281 " + addr.ToString("X2") + ": 55 " + k1.ToString("X2") + " " + k2.ToString("X2") + " · версия " + Version);
        if (Version != 1281) return false;      // иные ключи — другой протокол

        // The inverted second key goes back after 25 ms, and RawByte drops its echo.
        Until(Now() + 25);
        try { sp.Write(new byte[]{ (byte)(~k2 & 0xFF) }, 0, 1); } catch { Reopen(); return false; }
        RawByte(200);

        Addr = addr; Kb1 = (byte)k1; Kb2 = (byte)k2; Proto = "KW1281";

        bool ack;
        // The unit then sends its identification blocks unasked; Init succeeds even when none
        // arrive, leaving Ident null.
        Ident = AsciiOf(Answer(2500, out ack));
        return true;
    }

    static string AsciiOf(List<byte[]> blocks) {
        // Only blocks titled F6 count. Printable ASCII is kept and each run of other bytes becomes
        // one space, so data 41 42 00 00 43 yields "AB C"; segments are joined with " · ".
        var sb = new StringBuilder();
        foreach (var blk in blocks) {
            byte c, t; byte[] d;
            if (!ParseBlock(blk, out c, out t, out d) || t != 0xF6) continue;
            var seg = new StringBuilder();
            for (int i = 0; i < d.Length; i++) {
                byte b = d[i];
                if (b >= 32 && b < 127) seg.Append((char)b);
                else if (seg.Length > 0 && seg[seg.Length - 1] != ' ') seg.Append(' ');
            }
            string s = seg.ToString().Trim();
            if (s.Length == 0) continue;
            if (sb.Length > 0) sb.Append(" · ");
            sb.Append(s);
        }
        return sb.Length > 0 ? sb.ToString() : null;
    }

    // ── Сервисы ──

    public string ReadIdent() {
        // Title 00 asks for the identification blocks again.
        if (!SendBlock(0x00, EMPTY)) return null;
        bool ack;
        return AsciiOf(Answer(2500, out ack));
    }

    public List<byte[]> ReadDtc() {
        // Title 07; the answer is FC blocks of three-byte records. Records starting 00 00 or FF FF
        // are skipped and a tail shorter than three bytes is ignored. null means no FC block came;
        // an empty list means one came with no codes.
        if (!SendBlock(7, EMPTY)) return null;
        bool ack;
        var r = Answer(3000, out ack);
        var list = new List<byte[]>();
        bool got = false;
        foreach (byte[] blk in r) {
            byte c, t; byte[] d;
            if (!ParseBlock(blk, out c, out t, out d) || t != 0xFC) continue;
            got = true;
            for (int i = 0; i + 3 <= d.Length; i += 3) {
                if (d[i] == 0 && d[i+1] == 0) continue;
                if (d[i] == 0xFF && d[i+1] == 0xFF) continue;
                list.Add(new byte[]{ d[i], d[i+1], d[i+2] });
            }
        }
        return got ? list : null;
    }

    public bool ClearDtc() {
        // Title 05; success when the unit acknowledged or sent any block.
        if (!SendBlock(5, EMPTY)) return false;
        bool ack;
        var r = Answer(3000, out ack);
        return ack || r.Count > 0;
    }

    /// <summary>
    /// Shared zero-length data for blocks without payload; BuildBlock treats it like null.
    /// </summary>
    static readonly byte[] EMPTY = new byte[0];

    public byte[] GroupRead(byte group) {
        // Title 29 carries the group number; the data of the first E7 block is returned, and other
        // blocks in the answer are still acknowledged by Answer.
        if (!SendBlock(0x29, new byte[]{ group })) return null;
        bool ack;
        foreach (byte[] blk in Answer(3000, out ack)) {
            byte c, t; byte[] d;
            if (!ParseBlock(blk, out c, out t, out d) || t != 0xE7) continue;
            return d;
        }
        return null;
    }

    public void End() {
        // Title 06; errors are swallowed and the timer is restored even when sending failed. The
        // port stays open.
        try { SendBlock(6, EMPTY); } catch { }
        Proto = "";
        TimerLo();
    }
}

// ─────────────────────────── SSM2 ────────────────────────────

internal sealed class Ssm2 : KLineBase {
    public const byte Tester = 0xF0;        // адрес инструмента
    public const byte EcuDst = 0x10;
    public const byte TcuDst = 0x18;

    public byte[] EcuId;    // 5 байт ID ПЗУ
    public byte[] Caps;     // карта поддерживаемых параметров, по битам
    /// <summary>
    /// Number of set bits in Caps, counted by Init.
    /// </summary>
    public int CapCount;
    public string Ident;

    Ssm2(string port) : base(port) { }

    public static Ssm2 Open(string port, Action<string> log, bool dtr, bool rts) {
        var d = new Ssm2(port) { Log = log };
        if (!d.OpenRetry(4800, dtr, rts)) return null;
        return d;
    }

    // Контрольная сумма кадра SSM2.
    public static byte Checksum(IList<byte> m, int from, int len) { return Cs(m, from, len); }

    public static byte[] BuildFrame(byte dst, byte src, byte[] data) {
        // dst 10, src F0 and data BF give 80 10 F0 01 BF followed by the sum over those four
        // bytes.
        int n = data == null ? 0 : data.Length;
        var f = new byte[n + 5];
        f[0] = 0x80; f[1] = dst; f[2] = src; f[3] = (byte)n;
        for (int i = 0; i < n; i++) f[4 + i] = data[i];
        f[n + 4] = Cs(f, 0, n + 4);
        return f;
    }

    // Первый кадр 80 dst src len data sum с верной суммой, начиная с позиции from.
    // used — позиция сразу за найденным кадром.
    public static byte[] ParseFrame(IList<byte> b, int from, out byte dst, out byte src, out int used) {
        // A candidate failing its sum is skipped and the scan resumes at the next byte; one whose
        // declared end runs past the buffer stops the scan with null. used stays at from when
        // nothing is found.
        dst = src = 0; used = from;
        for (int i = from; i + 4 < b.Count; i++) {
            if (b[i] != 0x80) continue;
            int len = b[i + 3];
            int end = i + 4 + len + 1;
            if (end > b.Count) return null;
            if (Cs(b, i, end - 1 - i) != b[end - 1]) continue;
            dst = b[i + 1]; src = b[i + 2];
            byte[] d = new byte[len];
            for (int k = 0; k < len; k++) d[k] = b[i + 4 + k];
            used = end;
            return d;
        }
        return null;
    }

    // Длина эха: сколько первых принятых байт совпадает с отправленным кадром.
    public static int EchoLen(IList<byte> got, byte[] sent) {
        // A five-byte request followed by its full echo gives 5; with no echo it is 0 and parsing
        // starts at the first byte.
        int i = 0;
        while (i < sent.Length && i < got.Count && got[i] == sent[i]) i++;
        return i;
    }

    // Принять ответ: пауза silence мс после данных закрывает пакет,
    // max ограничивает всё ожидание.
    List<byte> Collect(int silence, int max) {
        var buf = new List<byte>();
        double t0 = Now(), last = t0;
        while (true) {
            int n;
            try { n = sp.BytesToRead; } catch { break; }
            if (n > 0) {
                var t = new byte[n]; int r = 0;
                try { r = sp.Read(t, 0, n); } catch { }
                for (int i = 0; i < r; i++) buf.Add(t[i]);
                last = Now();
            } else {
                double now = Now();
                if (buf.Count > 0 && now - last > silence) break;
                if (now - t0 > max) break;
                Thread.Sleep(2);
            }
        }
        if (buf.Count > 0) lastIo = Now();
        return buf;
    }

    // Отправить кадр dst←0xF0 и вернуть первый кадр-ответ, где получатель 0xF0,
    // а отправитель — запрошенный dst. Пустой массив — ответ получен, но данных нет;
    // null — ЭБУ не отозвался.
    public byte[] Request(byte dst, byte[] data, int maxMs) {
        // Unlike KLine, the whole frame goes out in one Write, and the reply is closed by 200 ms
        // of silence.
        byte[] req = BuildFrame(dst, Tester, data);
        Idle(60);
        Flush();
        try {
            sp.Write(req, 0, req.Length);
            lastIo = Now();
        } catch {
            Reopen();
            return null;
        }
        var buf = Collect(200, maxMs);
        if (buf.Count == 0) {
            if (Log != null) Log("SSM2 -> " + Hex(req) + "   (нет даже эха — переоткрываю порт)");
            Reopen();
            return null;
        }
        int echo = EchoLen(buf, req);
        if (Log != null) Log("SSM2 -> " + Hex(req) + "   <- " + (echo < buf.Count ? Hex(buf.GetRange(echo, buf.Count - echo)) : "(тишина)"));
        // Frames between other addresses are skipped, parsing resumes right after each, and the
        // first match ends the search.
        int at = echo;
        while (true) {
            byte d, s; int used;
            byte[] reply = ParseFrame(buf, at, out d, out s, out used);
            if (reply == null) return null;
            if (d == Tester && s == dst) return reply;
            at = used;
        }
    }

    // ── Сервисы ──

    // Запрос BF: ответ FF, три служебных байта, ID ПЗУ из 5 байт
    // и битовая карта поддерживаемых параметров до конца кадра.
    public bool Init(byte dst) {
        // Reply layout: r[0] FF, r[1..3] service bytes, r[4..8] the ID, r[9] onward the map. Ten
        // bytes are required, so at least one map byte exists; a 12-byte reply gives three.
        byte[] r = Request(dst, new byte[]{ 0xBF }, 2500);
        if (r == null || r.Length < 10 || r[0] != 0xFF) return false;
        EcuId = new byte[5];
        for (int i = 0; i < 5; i++) EcuId[i] = r[4 + i];
        Caps = new byte[r.Length - 9];
        for (int i = 0; i < Caps.Length; i++) Caps[i] = r[9 + i];
        CapCount = 0;
        // Every set bit counts: map bytes 80 03 give 3.
        for (int i = 0; i < Caps.Length; i++)
            for (int b = 0; b < 8; b++)
                if ((Caps[i] >> b & 1) != 0) CapCount++;
        Ident = "ID ПЗУ " + Hex(EcuId) + " · параметров " + CapCount;
        return true;
    }

    public byte[] ReadAddrs(byte dst, int[] addrs) {
        // The request starts A8 00, then each address as three bytes, high first; bits above 24
        // are dropped, so 0x000008 becomes 00 00 08.
        if (addrs == null || addrs.Length == 0) return null;
        var req = new byte[2 + addrs.Length * 3];
        req[0] = 0xA8; req[1] = 0x00;
        for (int i = 0; i < addrs.Length; i++) {
            req[2 + i * 3] = (byte)(addrs[i] >> 16);
            req[3 + i * 3] = (byte)(addrs[i] >> 8);
            req[4 + i * 3] = (byte)addrs[i];
        }
        byte[] r = Request(dst, req, 2500);
        // The answer must start E8 and hold one byte per address in request order; extra bytes are
        // ignored.
        if (r == null || r.Length < 1 + addrs.Length || r[0] != 0xE8) return null;
        var list = new byte[addrs.Length];
        for (int i = 0; i < list.Length; i++) list[i] = r[1 + i];
        return list;
    }
}

// ─────────────── Λ-зонд: оценка связности сигнала ───────────────

// По трассе обоих зондов: размах и среднее заднего, число переключений
// заднего и переднего и итоговая оценка того, насколько задний следует за передним.

// Одна точка записи: мс от старта, обороты (NaN — не прочитаны), передний и задний зонд.
internal class O2Pt {
    public int    ms;
    public double rpm, front, rear;
}

/// <summary>
/// Result of Zone; Score stays NaN when no score is set.
/// </summary>
internal class O2Zone {
    public int    Count;
    public double RearAvg, RearMin, RearMax, RearSpan;
    public int    RearSwitches, FrontSwitches;
    public bool   FrontDead;
    public double Score;
}

internal static class O2Stats {
    public const double LeanV = 0.30, RichV = 0.60;     // пороги узкополосного зонда, В
    public const double LeanL = 0.995, RichL = 1.005;   // пороги широкополосного, λ

    static int Switches(List<O2Pt> pts, bool rear, double lo, double hi) {
        // Counts only full swings, from below lo to above hi or back; values in between keep the
        // state, and the first excursion only sets it. Readings 0.2, 0.7, 0.45, 0.2 against 0.30
        // and 0.60 count 2.
        int n = 0, state = 0;
        foreach (var p in pts) {
            double v = rear ? p.rear : p.front;
            if (v < lo)      { if (state == 1)  n++; state = -1; }
            else if (v > hi) { if (state == -1) n++; state = 1;  }
        }
        return n;
    }

    // Оценка 0..1: большее из доли переключений заднего зонда относительно
    // переднего и нормированного размаха заднего. NaN — меньше 10 точек;
    // FrontDead — передний переключился меньше трёх раз, оценка не ставится.
    public static O2Zone Zone(List<O2Pt> pts, bool frontWide) {
        // The rear sensor is always judged in volts; the front by lambda thresholds when
        // frontWide.
        var z = new O2Zone();
        z.Count = pts == null ? 0 : pts.Count;
        z.Score = double.NaN;
        if (z.Count < 10) return z;

        // Rear statistics are filled even when the front then proves dead.
        double mn = double.MaxValue, mx = double.MinValue, s = 0;
        foreach (var p in pts) {
            if (p.rear < mn) mn = p.rear;
            if (p.rear > mx) mx = p.rear;
            s += p.rear;
        }
        z.RearSwitches  = Switches(pts, true,  LeanV, RichV);
        z.FrontSwitches = Switches(pts, false, frontWide ? LeanL : LeanV, frontWide ? RichL : RichV);
        z.RearAvg  = s / z.Count;
        z.RearMin  = mn;
        z.RearMax  = mx;
        z.RearSpan = mx - mn;

        if (z.FrontSwitches < 3) { z.FrontDead = true; return z; }

        // The switch ratio is capped at 1, and the span maps 0.15 V to 0 and 0.60 V to 1. With 4
        // rear and 10 front switches fr is 0.4; a span of 0.42 gives 0.6, so Score is 0.6.
        double fr = Math.Min(1.0, (double)z.RearSwitches / z.FrontSwitches);
        double sp = Math.Max(0.0, Math.Min(1.0, (z.RearSpan - 0.15) / 0.45));
        z.Score = Math.Max(fr, sp);
        return z;
    }
}
