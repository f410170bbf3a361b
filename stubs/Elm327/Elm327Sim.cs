// STAND-IN for an ELM327 Wi-Fi OBD-II adapter and the car behind it (a device). Not the chip's firmware:
// only the AT commands and requests Diagnost sends (Elm327.cs, BackupApp.Obd/Kline/UdsScan/Activations.cs, BackupApp.ObdCatalyst.cs, Tp20.cs, MbGm.cs).
// Usage:  mono Elm327Sim.exe <port> [data file]      listens on 127.0.0.1:<port>; default file sample_obd.txt
// Diagnost reaches it through WifiElmLink: settings.txt line  wifielm=127.0.0.1:<port>
//
// Data file: one simulated car, written by the user. '#' starts a comment; hex bytes with or without spaces.
//   [elm]                        the adapter
//   version ELM327 v1.5          reply to ATZ / ATI
//   volt 12.4                    reply to ATRV
//   protocol 6                   ATDP/ATDPN: 6 CAN 11 bit 500k, 7 CAN 29 bit 500k, 8 CAN 11/250, 9 CAN 29/250
//   delay 40                     ms the car and adapter take per data request (default 0)
//   [obd 7E0 7E8 name]           the emission ECU (request id, reply id): functional 7DF and its own id, modes
//                                01-0A; on its own id also UDS 3E/10/19/14 and 'read' lines
//   pid 0C 0B B8 | 0C 80         mode 01 pid, data bytes; values after '|' are returned in turn on each read
//                                (pid 01 byte A — MIL and count — is computed from the stored codes)
//   ff 0C 0F A0                  freeze frame 0 (mode 02) pid and data
//   freeze P0133                 the code that stored the freeze frame (mode 02 pid 02)
//   dtc P0133 P0171              stored codes (mode 03; UDS 19 02 status 2F)
//   pending P0420                pending codes (mode 07; UDS status 24)
//   permanent P0133              permanent codes (mode 0A), an erase leaves them
//   info 02 WVWZZZ1KZDW000123    mode 09 text item (02 VIN, 04 CALID, 0A ECU name)
//   infohex 06 1A2B3C4D          mode 09 binary item (06 CVN)
//   [unit 7E2 7EA uds name]      another control unit by request/reply id, protocol uds or kwp
//   dtc P0A80 2F 00              code, status byte, failure type byte (UDS 19 02; KWP 18 gives code and status)
//   read 2181 3053 3060 ...      reply to this exact request: SID+40, the request's other bytes, these data bytes
//   silent 03 07                 exact requests the unit leaves unanswered (none answering: the adapter says NO DATA)
//   raw 03A98112 5EA:0700002F    with ATCAF0 on the unit's request id: this exact frame gets these id:data frames
//   ident text                   reply text to KWP 1A 9B
//   [tp20 1F name]               VAG TP 2.0 unit by logical address (raw CAN: setup on 0x200, channel 0x740+n)
//   dtc 01314 23                 5-digit VAG code number and status (KWP 18 02 FF 00)
//   ident 1K0907379AC ESP        reply to 1A 9B
//   nodtc                        the unit opens channel and session but refuses 18 02 FF 00
// Computed from the file: support bitmaps (01 00, 02 00, 09 00 …), MIL state, the gateway list (1A 9F on tp20 1F:
// the other tp20 units), code counts. An erase (mode 04, UDS/KWP 14) empties the addressed unit's stored and
// pending codes and its freeze frame, in memory (the file stays as written).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

class Dtc { public string code; public int hi, lo, status, ftb; }

class Unit
{
    public string kind, name;                    // obd, uds, kwp, tp20
    public int req, resp, addr;
    public Dictionary<int, List<byte[]>> pids = new Dictionary<int, List<byte[]>>();
    public Dictionary<int, int> turn = new Dictionary<int, int>();
    public Dictionary<int, byte[]> ff = new Dictionary<int, byte[]>();
    public Dtc freeze;
    public List<Dtc> dtc = new List<Dtc>(), pending = new List<Dtc>(), permanent = new List<Dtc>();
    public Dictionary<int, byte[]> info = new Dictionary<int, byte[]>();
    public List<KeyValuePair<byte[], byte[]>> reads = new List<KeyValuePair<byte[], byte[]>>();
    public string ident;
    public bool nodtc;
    public List<string> silent = new List<string>();
    public List<KeyValuePair<byte[], List<KeyValuePair<int, byte[]>>>> raw = new List<KeyValuePair<byte[], List<KeyValuePair<int, byte[]>>>>();
}

class Car
{
    public string version = "ELM327 v1.5";
    public string volt = "12.4";
    public int protocol = 6;
    public int delay;
    public List<Unit> units = new List<Unit>();

    public static Car Load(string file)
    {
        Car c = new Car();
        Unit u = null;
        int n = 0;
        foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
        {
            n++;
            string l = raw; int h = l.IndexOf('#'); if (h >= 0) l = l.Substring(0, h);
            l = l.Trim();
            if (l.Length == 0) continue;
            try
            {
                if (l.StartsWith("["))
                {
                    string[] s = l.Trim('[', ']').Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    string k = s[0].ToLowerInvariant();
                    if (k == "elm") { u = null; continue; }
                    u = new Unit { kind = k };
                    if (k == "obd") { u.req = Hex(s[1]); u.resp = Hex(s[2]); u.name = Rest(s, 3); }
                    else if (k == "unit") { u.req = Hex(s[1]); u.resp = Hex(s[2]); u.kind = s[3].ToLowerInvariant(); u.name = Rest(s, 4); }
                    else if (k == "tp20") { u.addr = Hex(s[1]); u.name = Rest(s, 2); }
                    else throw new Exception("unknown section " + k);
                    c.units.Add(u);
                    continue;
                }
                int sp = l.IndexOf(' ');
                string key = (sp < 0 ? l : l.Substring(0, sp)).ToLowerInvariant(), val = sp < 0 ? "" : l.Substring(sp + 1).Trim();
                if (u == null)
                {
                    if (key == "version") c.version = val;
                    else if (key == "volt") c.volt = val;
                    else if (key == "protocol") c.protocol = int.Parse(val, NumberStyles.HexNumber);
                    else if (key == "delay") c.delay = int.Parse(val, CultureInfo.InvariantCulture);
                    else throw new Exception("unknown key " + key);
                    continue;
                }
                bool vag = u.kind == "tp20";
                switch (key)
                {
                    case "pid":
                    {
                        string[] alt = val.Split('|');
                        byte[] first = Bytes(alt[0]);
                        List<byte[]> vs = new List<byte[]>();
                        vs.Add(Sub(first, 1));
                        for (int i = 1; i < alt.Length; i++) vs.Add(Bytes(alt[i]));
                        u.pids[first[0]] = vs;
                        break;
                    }
                    case "ff": { byte[] b = Bytes(val); u.ff[b[0]] = Sub(b, 1); break; }
                    case "freeze": u.freeze = Code(val, false); break;
                    case "dtc":
                        if (u.kind == "obd") foreach (string cd in Words(val)) u.dtc.Add(Code(cd, false));
                        else
                        {
                            string[] w = Words(val);
                            Dtc d = Code(w[0], vag);
                            d.status = w.Length > 1 ? Hex(w[1]) : (u.kind == "uds" ? 0x2F : 0x20);
                            d.ftb = w.Length > 2 ? Hex(w[2]) : 0;
                            u.dtc.Add(d);
                        }
                        break;
                    case "pending": foreach (string cd in Words(val)) u.pending.Add(Code(cd, false)); break;
                    case "permanent": foreach (string cd in Words(val)) u.permanent.Add(Code(cd, false)); break;
                    case "info": { string[] w = val.Split(new[] { ' ' }, 2); u.info[Hex(w[0])] = Encoding.ASCII.GetBytes(w[1].Trim()); break; }
                    case "infohex": { string[] w = val.Split(new[] { ' ' }, 2); u.info[Hex(w[0])] = Bytes(w[1]); break; }
                    case "read": { string[] w = val.Split(new[] { ' ' }, 2); u.reads.Add(new KeyValuePair<byte[], byte[]>(Bytes(w[0]), w.Length > 1 ? Bytes(w[1]) : new byte[0])); break; }
                    case "ident": u.ident = val; break;
                    case "nodtc": u.nodtc = true; break;
                    case "silent": u.silent.AddRange(Words(val.ToUpperInvariant())); break;
                    case "raw":
                    {
                        string[] w = Words(val);
                        List<KeyValuePair<int, byte[]>> fs = new List<KeyValuePair<int, byte[]>>();
                        for (int i = 1; i < w.Length; i++) { string[] f = w[i].Split(':'); fs.Add(new KeyValuePair<int, byte[]>(Hex(f[0]), Bytes(f[1]))); }
                        u.raw.Add(new KeyValuePair<byte[], List<KeyValuePair<int, byte[]>>>(Bytes(w[0]), fs));
                        break;
                    }
                    default: throw new Exception("unknown key " + key);
                }
            }
            catch (Exception ex) { throw new Exception(file + ":" + n + ": " + ex.Message); }
        }
        return c;
    }

    static string Rest(string[] s, int i) { return i < s.Length ? string.Join(" ", s, i, s.Length - i) : null; }
    static string[] Words(string v) { return v.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries); }
    static int Hex(string s) { return int.Parse(s, NumberStyles.HexNumber); }
    static byte[] Sub(byte[] b, int from) { byte[] r = new byte[b.Length - from]; Array.Copy(b, from, r, 0, r.Length); return r; }

    public static byte[] Bytes(string s)
    {
        StringBuilder h = new StringBuilder();
        foreach (char c in s) if (!char.IsWhiteSpace(c)) h.Append(c);
        if (h.Length % 2 != 0) throw new Exception("odd hex: " + s);
        byte[] b = new byte[h.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(h.ToString(i * 2, 2), 16);
        return b;
    }

    // P0133 → 01 33 (letter in the top two bits); a VAG unit's 5-digit number → its two bytes.
    static Dtc Code(string c, bool vag)
    {
        c = c.Trim().ToUpperInvariant();
        Dtc d = new Dtc { code = c };
        if (vag) { int n = int.Parse(c, CultureInfo.InvariantCulture); d.hi = n >> 8; d.lo = n & 0xFF; return d; }
        int sys = "PCBU".IndexOf(c[0]);
        if (c.Length != 5 || sys < 0) throw new Exception("bad code " + c);
        d.hi = (sys << 6) | (Convert.ToInt32(c.Substring(1, 1), 16) << 4) | Convert.ToInt32(c.Substring(2, 1), 16);
        d.lo = Convert.ToInt32(c.Substring(3, 2), 16);
        return d;
    }
}

class Chan { public Unit u; public int testerRx; public int txSeq; public List<byte> buf = new List<byte>(); }

class Session
{
    readonly Car car;
    bool echo, lf, spaces, headers, caf, dlc, searched, auto;
    int header;
    int cra;                                   // -1: no receive filter
    string last = "";
    readonly Dictionary<int, Chan> chans = new Dictionary<int, Chan>();

    public Session(Car c) { car = c; Reset(); }

    void Reset()
    {
        echo = true; lf = true; spaces = true; headers = false; caf = true; dlc = false;
        searched = false; auto = true; header = 0x7DF; cra = -1; chans.Clear();
    }

    string Eol { get { return lf ? "\r\n" : "\r"; } }

    // One command line in, the full reply out (echo, lines, blank line, prompt).
    public string Handle(string line)
    {
        StringBuilder o = new StringBuilder();
        if (echo) o.Append(line).Append(Eol);
        string cmd = line.Replace(" ", "").ToUpperInvariant();
        if (cmd.Length == 0) cmd = last; else last = cmd;
        List<string> lines;
        lock (car) lines = cmd.StartsWith("AT") ? At(cmd.Substring(2)) : Data(cmd);
        foreach (string l in lines) o.Append(l).Append(Eol);
        o.Append(Eol).Append('>');
        return o.ToString();
    }

    static readonly string[] OkPrefix = { "SP", "TP", "ST", "AT", "FC", "CF", "CM", "CP", "PC", "M0", "M1", "R0", "R1", "AL", "NL", "CS", "CE", "IB", "KW", "SW", "WM", "V0", "V1", "JE", "JS", "LP", "SI", "SS" };

    List<string> At(string c)
    {
        List<string> r = new List<string>();
        switch (c)
        {
            case "Z": case "WS": Reset(); r.Add(""); r.Add(car.version); return r;
            case "I": r.Add(car.version); return r;
            case "@1": r.Add("OBDII to RS232 Interpreter"); return r;
            case "RV": r.Add(car.volt + "V"); return r;
            case "DP": r.Add((auto ? "AUTO, " : "") + ProtoName()); return r;
            case "DPN": r.Add((auto ? "A" : "") + car.protocol.ToString("X")); return r;
            case "E0": echo = false; break;
            case "E1": echo = true; break;
            case "L0": lf = false; break;
            case "L1": lf = true; break;
            case "S0": spaces = false; break;
            case "S1": spaces = true; break;
            case "H0": headers = false; break;
            case "H1": headers = true; break;
            case "D0": dlc = false; break;
            case "D1": dlc = true; break;
            case "CAF0": caf = false; break;
            case "CAF1": caf = true; break;
            case "D": header = 0x7DF; cra = -1; caf = true; headers = false; dlc = false; auto = true; chans.Clear(); break;
            default:
                if (c.StartsWith("SH")) { header = Convert.ToInt32(c.Substring(2), 16) & 0x7FF; break; }
                if (c.StartsWith("CRA")) { cra = c.Length > 3 ? Convert.ToInt32(c.Substring(3), 16) : -1; break; }
                if (c.StartsWith("SP") || c.StartsWith("TP")) { string a = c.Substring(2).TrimStart('A'); auto = c.Substring(2).StartsWith("A") || a == "0" || a == ""; searched = false; break; }
                foreach (string p in OkPrefix) if (c.StartsWith(p)) { r.Add("OK"); return r; }
                r.Add("?"); return r;
        }
        r.Add("OK");
        return r;
    }

    string ProtoName()
    {
        switch (car.protocol)
        {
            case 6: return "ISO 15765-4 (CAN 11/500)";
            case 7: return "ISO 15765-4 (CAN 29/500)";
            case 8: return "ISO 15765-4 (CAN 11/250)";
            case 9: return "ISO 15765-4 (CAN 29/250)";
            default: return "PROTOCOL " + car.protocol.ToString("X");
        }
    }

    List<string> Data(string c)
    {
        List<string> r = new List<string>();
        byte[] req;
        try { req = Car.Bytes(c); } catch { req = null; }
        if (req == null || req.Length == 0 || req.Length > 8) { r.Add("?"); return r; }
        if (car.delay > 0) Thread.Sleep(car.delay);
        if (!caf) { RawCan(req, r); if (r.Count == 0) r.Add("NO DATA"); return r; }
        if (auto && !searched) { r.Add("SEARCHING..."); searched = true; }
        bool functional = header == 0x7DF;
        int n0 = r.Count;
        foreach (Unit u in car.units)
        {
            if (u.kind == "tp20") continue;
            if (functional ? u.kind != "obd" : u.req != header) continue;
            if (u.silent.Contains(c)) continue;
            byte[] ans = Service(u, req, functional);
            if (ans == null || (cra >= 0 && cra != u.resp)) continue;
            Format(u.resp, ans, r);
        }
        if (r.Count == n0) r.Add("NO DATA");
        return r;
    }

    // ISO-TP as the ELM shows it: one line for up to 7 bytes, else the length and "0:", "1:" … lines
    // (with headers on: the CAN id and the PCI bytes of each frame).
    void Format(int id, byte[] m, List<string> r)
    {
        string ids = id.ToString("X3") + (spaces ? " " : "");
        if (m.Length <= 7)
        {
            List<byte> f = new List<byte>();
            if (headers) f.Add((byte)m.Length);
            f.AddRange(m);
            r.Add((headers ? ids + (dlc ? (f.Count + " ") : "") : "") + Hex(f));
            return;
        }
        if (!headers) r.Add(m.Length.ToString("X3"));
        int seq = 0;
        for (int p = 0; p < m.Length; seq++)
        {
            List<byte> f = new List<byte>();
            int take = p == 0 ? 6 : 7;
            if (headers) { if (p == 0) { f.Add((byte)(0x10 | (m.Length >> 8))); f.Add((byte)m.Length); } else f.Add((byte)(0x20 | (seq & 0x0F))); }
            for (int i = 0; i < take && p < m.Length; i++) f.Add(m[p++]);
            r.Add(headers ? ids + Hex(f) : (seq & 0x0F).ToString("X") + ":" + (spaces ? " " : "") + Hex(f));
        }
    }

    string Hex(IEnumerable<byte> b)
    {
        StringBuilder s = new StringBuilder();
        foreach (byte x in b) { if (s.Length > 0 && spaces) s.Append(' '); s.Append(x.ToString("X2")); }
        return s.ToString();
    }

    // ---- services of one unit ----
    byte[] Service(Unit u, byte[] q, bool functional)
    {
        int sid = q[0];
        if (u.kind == "obd" && sid >= 1 && sid <= 0x0A) return Obd(u, q);
        if (functional) return null;
        List<byte> a = new List<byte>();
        switch (sid)
        {
            case 0x3E:
                if (q.Length > 1 && (q[1] & 0x80) != 0) return null;
                a.Add(0x7E); if (q.Length > 1) a.Add(q[1]); return a.ToArray();
            case 0x10:
                if (q.Length < 2) return Nrc(sid, 0x13);
                a.Add(0x50); a.Add(q[1]);
                if (u.kind == "uds" || u.kind == "obd") { a.Add(0x00); a.Add(0x32); a.Add(0x01); a.Add(0xF4); }
                return a.ToArray();
            case 0x19:
                if (u.kind == "kwp" || u.kind == "tp20") return Nrc(sid, 0x11);
                if (q.Length < 3 || q[1] != 0x02) return Nrc(sid, 0x12);
                a.Add(0x59); a.Add(0x02); a.Add(0xFF);
                foreach (Dtc d in Codes(u)) if ((d.status & q[2]) != 0) { a.Add((byte)d.hi); a.Add((byte)d.lo); a.Add((byte)d.ftb); a.Add((byte)d.status); }
                return a.ToArray();
            case 0x18:
                if (u.kind == "uds" || u.kind == "obd" || u.nodtc) return Nrc(sid, 0x11);
                List<Dtc> l = Codes(u);
                a.Add(0x58); a.Add((byte)l.Count);
                foreach (Dtc d in l) { a.Add((byte)d.hi); a.Add((byte)d.lo); a.Add((byte)d.status); }
                return a.ToArray();
            case 0x14:
                // UDS answers 54 alone; KWP 2000 repeats the group of codes (54 FF 00).
                Clear(u);
                a.Add(0x54);
                if (u.kind == "kwp" || u.kind == "tp20") for (int i = 1; i < q.Length; i++) a.Add(q[i]);
                return a.ToArray();
            case 0x1A:
                if (q.Length > 1 && q[1] == 0x9B && u.ident != null) { a.Add(0x5A); a.Add(0x9B); a.AddRange(Encoding.ASCII.GetBytes(u.ident)); return a.ToArray(); }
                if (q.Length > 1 && q[1] == 0x9F && u.kind == "tp20" && u.addr == 0x1F)
                {
                    a.Add(0x5A); a.Add(0x9F);
                    foreach (Unit o in car.units) if (o.kind == "tp20" && o != u) { a.Add((byte)o.addr); a.Add(0x01); a.Add(0x00); a.Add(0x00); }
                    return a.ToArray();
                }
                break;
        }
        foreach (KeyValuePair<byte[], byte[]> kv in u.reads)
        {
            if (!Same(kv.Key, q)) continue;
            a.Add((byte)(sid + 0x40));
            for (int i = 1; i < q.Length; i++) a.Add(q[i]);
            a.AddRange(kv.Value);
            return a.ToArray();
        }
        return Nrc(sid, sid == 0x21 || sid == 0x22 || sid == 0x1A ? 0x31 : 0x11);
    }

    static byte[] Nrc(int sid, int code) { return new byte[] { 0x7F, (byte)sid, (byte)code }; }
    static bool Same(byte[] a, byte[] b) { if (a.Length != b.Length) return false; for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false; return true; }

    // Codes a unit reports to 19/18: its own list; the emission ECU: stored (2F) then pending (24).
    static List<Dtc> Codes(Unit u)
    {
        if (u.kind != "obd") return u.dtc;
        List<Dtc> l = new List<Dtc>();
        foreach (Dtc d in u.dtc) l.Add(new Dtc { code = d.code, hi = d.hi, lo = d.lo, status = 0x2F });
        foreach (Dtc d in u.pending) l.Add(new Dtc { code = d.code, hi = d.hi, lo = d.lo, status = 0x24 });
        return l;
    }

    static void Clear(Unit u) { u.dtc.Clear(); u.pending.Clear(); u.freeze = null; u.ff.Clear(); }

    // ---- OBD-II modes of the emission ECU ----
    byte[] Obd(Unit u, byte[] q)
    {
        int mode = q[0];
        List<byte> a = new List<byte> { (byte)(mode + 0x40) };
        if (mode == 0x03 || mode == 0x07 || mode == 0x0A)
        {
            List<Dtc> l = mode == 0x03 ? u.dtc : mode == 0x07 ? u.pending : u.permanent;
            a.Add((byte)l.Count);
            foreach (Dtc d in l) { a.Add((byte)d.hi); a.Add((byte)d.lo); }
            return a.ToArray();
        }
        if (mode == 0x04) { Clear(u); return a.ToArray(); }
        if (q.Length < 2) return null;
        int pid = q[1];
        byte[] data = null;
        if (mode == 0x01)
        {
            if (pid % 0x20 == 0) data = Map(u.pids.Keys, pid);
            else if (u.pids.ContainsKey(pid))
            {
                List<byte[]> vs = u.pids[pid];
                int t; u.turn.TryGetValue(pid, out t); u.turn[pid] = t + 1;
                data = (byte[])vs[t % vs.Count].Clone();
                if (pid == 0x01 && data.Length > 0) data[0] = (byte)((u.dtc.Count > 0 ? 0x80 : 0) | Math.Min(u.dtc.Count, 0x7F));
            }
            if (data == null) return null;
            a.Add((byte)pid); a.AddRange(data);
            return a.ToArray();
        }
        if (mode == 0x02)
        {
            if (q.Length > 2 && q[2] != 0) return null;
            List<int> have = new List<int>(u.ff.Keys);
            if (u.freeze != null) have.Add(0x02);
            if (pid % 0x20 == 0) data = Map(have, pid);
            else if (pid == 0x02 && u.freeze != null) data = new byte[] { (byte)u.freeze.hi, (byte)u.freeze.lo };
            else if (u.ff.ContainsKey(pid)) data = u.ff[pid];
            if (data == null) return null;
            a.Add((byte)pid); a.Add(0x00); a.AddRange(data);
            return a.ToArray();
        }
        if (mode == 0x09)
        {
            if (pid % 0x20 == 0) data = Map(u.info.Keys, pid);
            else if (u.info.ContainsKey(pid))
            {
                byte[] v = u.info[pid];
                int pad = pid == 0x04 ? 16 : pid == 0x0A ? 20 : 0;
                data = new byte[Math.Max(pad, v.Length) + 1];
                data[0] = 0x01;
                Array.Copy(v, 0, data, 1, v.Length);
            }
            if (data == null) return null;
            a.Add((byte)pid); a.AddRange(data);
            return a.ToArray();
        }
        return null;
    }

    // Support bitmap of the 32 pids after 'blk'; the last bit says a later block has pids.
    static byte[] Map(IEnumerable<int> have, int blk)
    {
        uint m = 0; bool later = false;
        foreach (int p in have)
        {
            if (p > blk && p <= blk + 0x20) m |= 1u << (32 - (p - blk));
            if (p > blk + 0x20) later = true;
        }
        if (later) m |= 1u;
        if (m == 0 && blk != 0) return null;
        return new byte[] { (byte)(m >> 24), (byte)(m >> 16), (byte)(m >> 8), (byte)m };
    }

    // ---- raw CAN (ATCAF0): VAG TP 2.0, the units' 'raw' lines ----
    void RawCan(byte[] d, List<string> r)
    {
        List<KeyValuePair<int, byte[]>> frames = new List<KeyValuePair<int, byte[]>>();
        Chan ch;
        if (header == 0x200 && d.Length >= 7 && d[1] == 0xC0)
        {
            int n = 0;
            foreach (Unit u in car.units)
            {
                if (u.kind != "tp20") continue;
                if (u.addr == d[0])
                {
                    int chanId = 0x740 + n;
                    Chan c = new Chan { u = u, testerRx = d[4] | ((d[5] & 0x07) << 8) };
                    chans[chanId] = c;
                    frames.Add(new KeyValuePair<int, byte[]>(0x200 + u.addr, new byte[] { 0x00, 0xD0, (byte)c.testerRx, (byte)(c.testerRx >> 8), (byte)chanId, (byte)(chanId >> 8), 0x01 }));
                    break;
                }
                n++;
            }
        }
        else if (chans.TryGetValue(header, out ch))
        {
            int op = d[0] >> 4;
            if (d[0] == 0xA0 || d[0] == 0xA3) frames.Add(new KeyValuePair<int, byte[]>(ch.testerRx, new byte[] { 0xA1, 0x0F, 0x8A, 0xFF, 0x4A, 0xFF }));
            else if (d[0] == 0xA8) { chans.Remove(header); frames.Add(new KeyValuePair<int, byte[]>(ch.testerRx, new byte[] { 0xA8 })); }
            else if (op <= 3)
            {
                for (int i = 1; i < d.Length; i++) ch.buf.Add(d[i]);
                if (op == 0 || op == 1) frames.Add(new KeyValuePair<int, byte[]>(ch.testerRx, new byte[] { (byte)(0xB0 | ((d[0] + 1) & 0x0F)) }));
                if ((op == 1 || op == 3) && ch.buf.Count >= 2)
                {
                    int len = (ch.buf[0] << 8) | ch.buf[1];
                    byte[] msg = ch.buf.GetRange(2, Math.Min(len, ch.buf.Count - 2)).ToArray();
                    ch.buf.Clear();
                    byte[] ans = Service(ch.u, msg, false);
                    List<byte> pay = new List<byte> { (byte)(ans.Length >> 8), (byte)ans.Length };
                    pay.AddRange(ans);
                    for (int p = 0; p < pay.Count; p += 7)
                    {
                        bool lastF = p + 7 >= pay.Count;
                        List<byte> f = new List<byte> { (byte)((lastF ? 0x10 : 0x20) | ch.txSeq) };
                        ch.txSeq = (ch.txSeq + 1) & 0x0F;
                        for (int i = p; i < p + 7 && i < pay.Count; i++) f.Add(pay[i]);
                        frames.Add(new KeyValuePair<int, byte[]>(ch.testerRx, f.ToArray()));
                    }
                }
            }
        }
        foreach (Unit u in car.units)
            if (u.req == header) foreach (KeyValuePair<byte[], List<KeyValuePair<int, byte[]>>> kv in u.raw) if (Same(kv.Key, d)) frames.AddRange(kv.Value);
        foreach (KeyValuePair<int, byte[]> f in frames)
        {
            if (cra >= 0 && cra != f.Key) continue;
            r.Add((headers ? f.Key.ToString("X3") + (spaces ? " " : "") + (dlc ? f.Value.Length + " " : "") : "") + Hex(f.Value));
        }
    }
}

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1) { Console.Error.WriteLine("usage: Elm327Sim <port> [data file]"); return 2; }
        int port = int.Parse(args[0], CultureInfo.InvariantCulture);
        string file = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample_obd.txt");
        Car car;
        try { car = Car.Load(file); }
        catch (Exception ex) { Console.Error.WriteLine("data file: " + ex.Message); return 1; }
        TcpListener ls = new TcpListener(IPAddress.Loopback, port);
        ls.Start();
        Console.WriteLine("ELM327 stand-in on 127.0.0.1:" + port + " · " + car.units.Count + " units from " + file);
        while (true)
        {
            TcpClient c = ls.AcceptTcpClient();
            Thread t = new Thread(() => Serve(c, car)) { IsBackground = true };
            t.Start();
        }
    }

    static void Serve(TcpClient c, Car car)
    {
        Console.WriteLine("client " + c.Client.RemoteEndPoint);
        Session s = new Session(car);
        try
        {
            using (NetworkStream ns = c.GetStream())
            {
                StringBuilder line = new StringBuilder();
                int b;
                while ((b = ns.ReadByte()) >= 0)
                {
                    if (b == '\n' || b == 0) continue;
                    if (b != '\r') { line.Append((char)b); continue; }
                    string reply = s.Handle(line.ToString());
                    line.Clear();
                    byte[] o = Encoding.ASCII.GetBytes(reply);
                    ns.Write(o, 0, o.Length);
                }
            }
        }
        catch (IOException) { }
        finally { c.Close(); Console.WriteLine("client gone"); }
    }
}
