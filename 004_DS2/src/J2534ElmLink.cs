using System;
using System.Collections.Generic;
using System.Text;
using EdiabasLib;

// J2534ElmLink  -  IElmLink on top of a J2534 pass-through box, answering like a genuine ELM327
// so Diagnost's diagnostic code is unchanged.
//
// J2534 is not a serial device: there is no AT language.  AT is interpreted locally and hex requests are
// sent over ISO15765 (or raw CAN after ATSP B / ATCAF0) on the channel this class opens.
//
// The local ELM behaviour:
//   AT I / ATZ give "ELM327 v1.5 J2534 <device>";  ATRV the battery;  ATDPN the selected protocol;
//   ATH ATS configure formatting, exactly as on an ELM.
internal class J2534ElmLink : IElmLink, IBusSwitch
{
    /// <summary>
    /// Shared by every link; while false, SupportsBus refuses the Ms and Sw buses whatever the
    /// device supports.
    /// </summary>
    public static bool PsEnabled;
    private const uint P_ISO15765 = 6, P_ISO15765_PS = 0x8005, P_SW_ISO15765_PS = 0x8007, P_CAN = 5;
    private const uint FLT_PASS = 1, FLT_FLOW_CONTROL = 3;
    private const uint TX_PAD = 0x40, TX_29BIT = 0x100;
    private const uint RX_ECHO = 0x01, RX_FIRST_FRAME = 0x02;
    private const uint CFG_J1962_PINS = 0x8001;
    private IPassThru dev;
    private string devName;
    private bool open, dead;

    // ---- the AT-shaped configuration the software has set so far
    private bool headers = false;
    private bool spaces = true;
    private string txId = "7DF";
    private string rxId = null;
    private string prio = "18";
    private bool pinned = false, pin29 = false;
    private bool spRawCan = false;
    private bool RawCan => spRawCan || caf0;  // 'ATSP B', or CAN formatting turned off with ATCAF0
    private bool caf0 = false, rawVarDlc = false, raw29 = false, showDlc = false;
    /// <summary>
    /// Raw-CAN reply window set by ATST, in ms; 0 keeps the 1000 ms default.
    /// </summary>
    private int stMs = 0;
    private bool connected; private uint channel; private uint curBaud; private bool cur29;
    private uint pinProto = P_ISO15765; private uint pinBaud = 500000;
    private uint rawBaud = 500000;
    /// <summary>
    /// Set whenever the header, receive address, priority or channel changes, so filters are
    /// reapplied before the next send.
    /// </summary>
    private bool filtersDirty = true;

    /// <summary>
    /// Replies are built whole inside Write, so this queue holds everything the caller may still
    /// read.
    /// </summary>
    private Queue<char> buf = new Queue<char>();

    public J2534ElmLink(IPassThru dev, string name)
    {
        this.dev = dev; devName = name ?? "";
        // A box that already answers is used as it is; Open is tried only when neither probe
        // replies.
        open = dev.ReadVersion() != null || dev.ReadVBatt() >= 0;
        if (!open) { string err; open = dev.Open(out err) || dev.ReadVersion() != null; }
    }

    public bool IsOpen { get { return open && !dead; } }
    public string Tag { get { return "J2534 " + devName; } }

    public bool StillThere()
    {
        if (!open || dead) return false;
        // Once set, dead is never cleared, so the link stays closed for the life of this object.
        if (dev.ReadVersion() == null && dev.ReadVBatt() < 0) { dead = true; return false; }
        return true;
    }

    public void Write(string s)
    {
        string body;
        // Any exception becomes the ELM "?" reply rather than reaching the caller.
        try { body = Exec(Norm(s)); } catch { body = "?"; }
        if (body == null) body = "";
        foreach (char c in body) buf.Enqueue(c);
        // Every reply, empty or not, ends with CR and the '>' prompt, as on a real ELM.
        buf.Enqueue('\r');
        buf.Enqueue('>');
    }

    public int ReadByte()
    {
        // Empty means the reply has been fully read; the timeout stands in for a serial read with
        // nothing pending.
        if (buf.Count == 0) throw new TimeoutException();
        return buf.Dequeue();
    }

    public void DiscardInBuffer()
    {
        buf.Clear();
        // Also empties the device queue so frames left from an earlier request do not land in the
        // next reply.
        if (connected) { try { dev.ClearRxBuffer(channel); } catch {} }
    }

    public void Close() { Drop(); try { dev.Close(); } catch {} open = false; }

    // ---------------------------------------------------------------- AT / UDS

    private static string Norm(string s)
    {
        if (s == null) return "";
        StringBuilder sb = new StringBuilder();
        // Drops spaces and control characters and upper-cases, so "at sp 6" becomes "ATSP6".
        foreach (char c in s) if (c > ' ') sb.Append(char.ToUpperInvariant(c));
        return sb.ToString();
    }

    private string Exec(string cmd)
    {
        if (cmd.Length == 0) return "";
        if (cmd.StartsWith("AT")) return At(cmd.Substring(2));
        // Only even-length hex goes out: "0100" sends bytes 01 00, while "010" gets "?".
        if (IsHex(cmd) && cmd.Length >= 2 && (cmd.Length & 1) == 0) return Request(cmd);
        return "?";
    }

    private string At(string a)
    {
        if (a == "Z") { Defaults(); return Hello(); }
        if (a == "I") return Hello();
        if (a == "D") { Defaults(); return "OK"; }
        if (a == "RV") return Volts();
        if (a == "DPN") return Dpn();
        if (a == "D0" || a == "D1") { showDlc = (a == "D1"); return "OK"; }
        if (a.StartsWith("PB")) { RawParams(a.Substring(2)); return "OK"; }
        if (a.StartsWith("FCSH")) return "OK";
        if (a.StartsWith("FCSD") || a.StartsWith("FCSM")) return "OK";
        // The channel is dropped only on a real change, so the next request reconnects as raw CAN
        // or ISO15765.
        if (a.StartsWith("CAF")) { bool f = a.EndsWith("0"); if (f != caf0) { caf0 = f; filtersDirty = true; Drop(); } return "OK"; }
        // An empty ATCRA goes back to the eight standard responders.
        if (a.StartsWith("CRA")) { string v = a.Substring(3); rxId = v.Length == 0 ? null : v; filtersDirty = true; return "OK"; }
        if (a.StartsWith("CP")) { prio = a.Substring(2); filtersDirty = true; return "OK"; }
        if (a.StartsWith("CF") || a.StartsWith("CM")) return "OK";
        // SH, ST and SP must be tested before the bare "S" test below, which would otherwise take
        // them as ATS.
        if (a.StartsWith("SH")) { txId = a.Substring(2); filtersDirty = true; return "OK"; }
        // The value is hex times 4 ms: ATST32 gives 0x32 = 50, so 200 ms.
        if (a.StartsWith("ST")) { stMs = 4 * (int)ParseId(a.Substring(2)); return "OK"; }
        if (a.StartsWith("SP")) { Proto(a.Substring(2)); return "OK"; }
        if (a.StartsWith("AT")) return "OK";
        if (a.StartsWith("H"))  { headers = (a == "H1"); return "OK"; }
        if (a.StartsWith("S"))  { spaces  = (a == "S1"); return "OK"; }
        if (a.StartsWith("E") || a.StartsWith("L")) return "OK";
        return "?";
    }

    private void Defaults()
    {
        headers = false; spaces = true; txId = "7DF"; rxId = null; prio = "18";
        pinned = false; pinProto = P_ISO15765; pinBaud = 500000; pin29 = false;
        spRawCan = false; caf0 = false; rawVarDlc = false; raw29 = false; rawBaud = 500000; showDlc = false; stMs = 0;
        filtersDirty = true;
        Drop();
    }

    private string Hello() { return "ELM327 v1.5 J2534 " + devName; }

    // 'ATPBCCBB': bit 7 clear selects 29-bit IDs, bit 6 set allows a variable DLC, and the bit rate is
    // 500000/divisor.  Under 'ATSP B' the new values take effect on the next request.
    private void RawParams(string v)
    {
        uint pb = v.Length >= 2 ? ParseId(v.Substring(0, 2)) : 0;
        uint bd = v.Length >= 4 ? ParseId(v.Substring(2, 2)) : 1;
        if (bd == 0) bd = 1;
        rawVarDlc = (pb & 0x40) != 0; raw29 = (pb & 0x80) == 0; rawBaud = 500000 / bd;
        if (spRawCan) { pinBaud = rawBaud; pin29 = raw29; Drop(); }  // take the channel down so it reopens at the new speed
    }

    private void Proto(string p)
    {
        // Only the last character counts: "6" and "A6" both pin 500k 11-bit, while "0" or anything
        // unknown unpins so the next request searches.
        char c = p.Length == 0 ? '0' : p[p.Length - 1];
        uint baud = 500000; bool b29 = false; bool ok = true;
        if (c == 'B') { spRawCan = true; pinned = true; pinProto = P_CAN; pinBaud = rawBaud; pin29 = raw29; filtersDirty = true; Drop(); return; }
        spRawCan = false;
        if (c == '6') { baud = 500000; b29 = false; }
        else if (c == '7') { baud = 500000; b29 = true;  }
        else if (c == '8') { baud = 250000; b29 = false; }
        else if (c == '9') { baud = 250000; b29 = true;  }
        else ok = false;
        pinned = ok; pinProto = P_ISO15765; pinBaud = baud; pin29 = b29; Drop();
    }

    private string Volts()
    {
        double v = dev.ReadVBatt();
        // Zero or a failed read gives "NO DATA"; 12.34 prints as "12.3V".
        return v <= 0 ? "NO DATA" : v.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "V";
    }

    // What an ELM says the selected protocol is.
    private string Dpn()
    {
        // Reports the open channel, not the pinned setting; with no channel it reads A0.
        if (!connected) return "A0";
        if (curBaud >= 500000) return cur29 ? "A7" : "A6";
        return cur29 ? "A9" : "A8";
    }

    // ---------------------------------------------------------------- UDS over PassThru

    private string Request(string hex)
    {
        if (!open || dead) return "UNABLE TO CONNECT";
        byte[] req = HexBytes(hex);
        if (req == null) return "?";

        if (!connected)
        {
            // Only an unpinned ISO15765 link searches; raw CAN always uses the ATPB settings.
            if (!pinned && !RawCan) return Search(req);
            if (!Link(RawCan ? P_CAN : pinProto, RawCan ? rawBaud : pinBaud, RawCan ? raw29 : pin29))
                return "UNABLE TO CONNECT";
        }
        // Runs before the send, so flow control answers with the current header.
        if (filtersDirty) Filters();

        if (!Send(req)) return dead ? "UNABLE TO CONNECT" : "CAN ERROR";

        List<PtMsg> got = Collect();
        return got.Count > 0 ? Fmt(got) : "NO DATA";
    }

    private bool searching;

    private static readonly uint[] SEARCH_BAUD = { 500000, 500000, 250000, 250000 };
    private static readonly bool[] SEARCH_29 = { false, true, false, true };

    // 500k first, then 250k, each with 11- and 29-bit IDs; the first setting that answers is pinned.
    private string Search(byte[] req)
    {
        bool linked = false; searching = true;
        try
        {
            for (int i = 0; i < SEARCH_BAUD.Length; i++)
            {
                if (!Link(P_ISO15765, SEARCH_BAUD[i], SEARCH_29[i]))
                {
                    if (dead) break; else continue;
                }
                linked = true; Filters();
                if (!Send(req)) { Drop(); if (dead) break; else continue; }
                List<PtMsg> got = Collect();
                if (got.Count > 0)
                {
                    // The answering channel is left open and pinned, so later requests skip the
                    // search.
                    pinned = true; pinProto = P_ISO15765; pinBaud = SEARCH_BAUD[i]; pin29 = SEARCH_29[i];
                    return Fmt(got);
                }
                Drop();
            }
        }
        finally { searching = false; }
        // NO DATA when at least one setting opened but nothing answered; UNABLE TO CONNECT when
        // none opened or the device went away.
        return dead || !linked ? "UNABLE TO CONNECT" : "NO DATA";
    }

    // Open the channel.  A channel already open is closed first.
    private bool Link(uint proto, uint baud, bool b29)
    {
        Drop(); string err; uint ch;
        if (!dev.Connect(proto, b29 ? TX_29BIT : 0, baud, out ch, out err))
            { Note(err); return false; }
        // A new channel starts without filters.
        channel = ch; connected = true; curBaud = baud; cur29 = b29; filtersDirty = true;
        // SetConfig needs the channel, so it runs after Connect, on every reconnect of the medium-speed bus too.
        if (proto == P_ISO15765_PS) dev.SetConfig(channel, CFG_J1962_PINS, 0x030B, out err);  // CAN on J1962 pins 3 and 11
        return true;
    }

    private void Drop()
    {
        if (!connected) return;
        // Cleared before Disconnect so a throwing Disconnect still leaves the link marked closed.
        connected = false;
        try { dev.Disconnect(channel); } catch {}
    }

    private void Filters()
    {
        if (!connected) return;
        try { dev.ClearMsgFilters(channel); } catch {}
        try { dev.ClearRxBuffer(channel); } catch {}
        string err;
        if (RawCan)                                              // raw: every CAN frame, or only the ATCRA id
        {
            uint rawIdMask = cur29 ? 0x1FFFFFFFu : 0x7FFu;
            // Mask 0 with pattern 0 passes every frame; with ATCRA the mask covers every ID bit,
            // so only that ID gets through.
            uint pattern = rxId != null ? ParseId(rxId) : 0, mask = rxId != null ? rawIdMask : 0;
            dev.StartMsgFilter(channel, FLT_PASS, Id4(mask), Id4(pattern), null, cur29 ? TX_29BIT : 0, out err);
            filtersDirty = false;
            return;
        }
        uint idMask = cur29 ? 0x1FFFFFFFu : 0x7FFu;
        // With ATCRA, flow control frames carry the ATSH header.
        if (rxId != null)
            dev.StartMsgFilter(channel, FLT_FLOW_CONTROL, Id4(idMask), Id4(ParseId(rxId)), Id4(Tx()), TX_PAD | (cur29 ? TX_29BIT : 0), out err);
        else
        {
            // no ATCRA: the eight standard responders, each with its flow control ID
            for (uint i = 0; i < 8; i++)
            {
                uint rx = cur29 ? 0x18DAF110 + i : 0x7E8 + i;
                // For i = 2: 11-bit listens on 7EA with flow control 7E2, 29-bit on 18DAF112 with
                // 18DA12F1.
                uint flw = cur29 ? 0x18DA10F1 + (i << 8) : 0x7E0 + i;
                dev.StartMsgFilter(channel, FLT_FLOW_CONTROL, Id4(idMask), Id4(rx), Id4(flw), TX_PAD | (cur29 ? TX_29BIT : 0), out err);
            }
        }
        filtersDirty = false;
    }

    // The ELM header model on a 29-bit channel: a 6-hex header takes its top byte from ATCP, and the
    // functional 7DF becomes the 29-bit functional request.
    private uint Tx()
    {
        string h = (txId == null ? "" : txId);
        uint id = ParseId(h);
        // ATCP 18 with ATSH DA10F1 gives 0x18DA10F1.
        if (cur29)
        {
            if (h.Length == 6) return (ParseId(prio) << 24) | id;    // widened header: supply the ATCP top byte
            if (h.Length <= 3 && id == 0x7DF) return 0x18DB33F1;     // functional request on a 29-bit channel
        }
        return id;
    }

    private bool Send(byte[] req)
    {
        uint id = Tx();
        int n = req.Length;
        if (RawCan && !rawVarDlc && n < 8) n = 8;  // without variable DLC a raw frame is padded to 8 bytes
        byte[] msg = new byte[4 + n];
        // The ID goes first as four big-endian bytes, ahead of the payload.
        msg[0] = (byte)(id >> 24); msg[1] = (byte)(id >> 16); msg[2] = (byte)(id >> 8); msg[3] = (byte)id;
        // Padding bytes added for raw frames stay zero.
        Array.Copy(req, 0, msg, 4, req.Length);
        string err;
        uint txf = RawCan ? (cur29 ? TX_29BIT : 0u) : (TX_PAD | (cur29 ? TX_29BIT : 0u));
        if (dev.Write(channel, msg, txf, searching ? 200 : 500, out err)) return true;
        Note(err);
        return false;
    }

    // Gathered until 60 ms pass with nothing after the first frame, or the wait expires.  Echoes and
    // first-frame indications are skipped; up to eight messages are read a pass.
    private List<PtMsg> Collect()
    {
        List<PtMsg> msgs = new List<PtMsg>();
        int start = Environment.TickCount, begin = start;
        while (true)
        {
            // While searching, a first frame is awaited 250 ms; raw CAN with ATST set waits stMs;
            // otherwise 1000 ms.
            int window = searching ? 250 : (RawCan && stMs > 0 ? stMs : 1000);
            int remaining = (msgs.Count == 0 ? window : 60) - (Environment.TickCount - start);  // idle clock restarts at each accepted frame
            if (remaining <= 0) break;
            List<PtMsg> got = null;
            try { got = dev.Read(channel, 8, remaining); } catch {}
            if (got == null || got.Count == 0) break;
            bool any = false;
            for (int i = 0; i < got.Count; i++)
            {
                PtMsg m = got[i];
                // Four bytes or fewer is an ID with no payload.
                if (m == null || m.Data == null || m.Data.Length <= 4) continue;
                if ((m.RxStatus & (RX_ECHO | RX_FIRST_FRAME)) != 0) continue;
                msgs.Add(m); any = true;
            }
            // Past the wait, frames no longer restart the idle clock, so a busy bus still ends the gathering.
            if (any && Environment.TickCount - begin < window) start = Environment.TickCount;
        }
        return msgs;
    }

    // Replies formatted as an ELM does under ATH/ATS: one line per message, and a multi-frame reply as a
    // length line followed by numbered lines.
    private string Fmt(List<PtMsg> msgs)
    {
        StringBuilder sb = new StringBuilder();
        for (int m = 0; m < msgs.Count; m++)
        {
            PtMsg x = msgs[m];
            uint id = ((uint)x.Data[0] << 24) | ((uint)x.Data[1] << 16) | ((uint)x.Data[2] << 8) | x.Data[3];
            byte[] d = new byte[x.Data.Length - 4];
            Array.Copy(x.Data, 4, d, 0, d.Length);
            // IDs above 7FF print as eight hex digits, others as three.
            string hdr = headers ? (id > 0x7FF ? id.ToString("X8") : id.ToString("X3")) + (spaces ? " " : "") : "";
            if (RawCan)
            {
                if (sb.Length > 0) sb.Append('\r');
                sb.Append(hdr);
                if (showDlc) { sb.Append(d.Length.ToString("X")); if (spaces) sb.Append(' '); }
                sb.Append(Bytes(d, 0, d.Length));
                continue;
            }
            // Under 8 bytes fits one line; longer replies get the length line and numbered lines.
            if (d.Length < 8) { if (sb.Length > 0) sb.Append('\r'); sb.Append(hdr).Append(Bytes(d, 0, d.Length)); continue; }
            if (sb.Length > 0) sb.Append('\r');
            sb.Append(hdr).Append(d.Length.ToString("X3"));
            int i = 0, n = 0;
            while (i < d.Length)
            {
                // A 20-byte reply gives "014", then 0: with 6 bytes, 1: with 7 and 2: with 7.
                int take = n == 0 ? 6 : 7;
                if (take > d.Length - i) take = d.Length - i;
                sb.Append('\r').Append(hdr).Append(n.ToString("X")).Append(':').Append(Bytes(d, i, take));
                i += take; n++;
            }
        }
        return sb.ToString();
    }

    private string Bytes(byte[] p, int off, int n)
    {
        StringBuilder sb = new StringBuilder();
        for (int i = 0; i < n; i++) { if (spaces && i > 0) sb.Append(' '); sb.Append(p[off + i].ToString("X2")); }
        return sb.ToString();
    }

    // A device that is gone marks the link dead.
    private void Note(string err)
    {
        // Only this error text marks the device gone; other failures leave the link usable.
        if (err != null && err.IndexOf("DEVICE_NOT_CONNECTED", StringComparison.OrdinalIgnoreCase) >= 0)
        { dead = true; Drop(); }
    }

    private static bool IsHex(string s)
    {
        // Upper-case only, which holds because Norm has upper-cased the command.
        foreach (char c in s) if ((c < '0' || c > '9') && (c < 'A' || c > 'F')) return false;
        return s.Length > 0;
    }

    private static byte[] HexBytes(string s)
    {
        if (s.Length < 2 || (s.Length & 1) == 1) return null;
        byte[] b = new byte[s.Length / 2];
        for (int i = 0; i < b.Length; i++) b[i] = Convert.ToByte(s.Substring(i * 2, 2), 16);
        return b;
    }

    // Hex digits up to the first character that is not one.
    private static uint ParseId(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        uint v = 0;
        foreach (char c in s)
        {
            int d = "0123456789ABCDEF".IndexOf(c);
            if (d < 0) break;
            // More than eight digits keep only the low 32 bits; "7E8X" parses as 0x7E8.
            v = (v << 4) | (uint)d;
        }
        return v;
    }

    private static byte[] Id4(uint id) { return new byte[] { (byte)(id >> 24), (byte)(id >> 16), (byte)(id >> 8), (byte)id }; }

    /// <summary>
    /// Ms and Sw need PsEnabled and the matching device protocol; every other bus is always
    /// offered.
    /// </summary>
    public bool SupportsBus(CanBus b) { return b == CanBus.Ms ? (PsEnabled && dev.SupportsProtocol(P_ISO15765_PS)) : (b != CanBus.Sw || (PsEnabled && dev.SupportsProtocol(P_SW_ISO15765_PS))); }

    public bool SelectBus(CanBus b, bool bits29)
    {
        if (!SupportsBus(b)) return false;
        uint proto = P_ISO15765, baud = 500000;
        if (b == CanBus.Hs250) baud = 250000;
        else if (b == CanBus.Ms) { proto = P_ISO15765_PS; baud = 125000; }
        else if (b == CanBus.Sw) { proto = P_SW_ISO15765_PS; baud = 33333; }
        if (!Link(proto, baud, bits29)) return false;
        // Pinned so later requests skip the search.
        pinned = true; pinProto = proto; pinBaud = baud; pin29 = bits29;
        Filters();
        return true;
    }

    // Back to what a fresh link does.
    public void ResetBus()
    {
        Drop();
        // Unlike Defaults, the header, spacing, ATSH, ATCRA and ATCP settings are kept.
        pinned = false; pinProto = P_ISO15765; pinBaud = 500000; pin29 = false;
        spRawCan = false; caf0 = false; rawVarDlc = false; raw29 = false; rawBaud = 500000; showDlc = false; stMs = 0;
        filtersDirty = true;
    }
}
