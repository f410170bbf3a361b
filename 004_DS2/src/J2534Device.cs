/*
 * Loads a J2534 PassThru vendor DLL from the path in a J2534Entry, binds its exports to StdCall
 * delegates, and wraps device, channel, filter, periodic-message, transmit, receive, voltage and
 * IOCTL calls. Open must succeed first: it runs Load to bind the delegates and stores the device
 * id, and every later method checks the opened flag and its delegate before calling native code.
 * Connect records each channel's protocol in chProto, and ProtoOf reads it back so that outgoing
 * message headers carry that protocol. Messages are marshalled by hand into unmanaged slots of
 * MSG_BYTES each, and every buffer is freed in a finally block. Native failures become text
 * through Fail.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EdiabasLib;

// <summary>
// Обращение к J2534 PassThru‑адаптеру НАПРЯМУЮ через его native‑DLL —
// без .NET‑обёртки: загрузка DLL, каналы, фильтры, периодические кадры,
// прямые IOCTL.
// </summary>
// <remarks>
// Только Windows.
// </remarks>
internal class J2534Device : IPassThru
{
    // ---------------- константы J2534 ----------------
    public const uint PROTO_J1850VPW = 1u;
    public const uint PROTO_J1850PWM = 2u;
    public const uint PROTO_ISO9141 = 3u;
    public const uint PROTO_ISO14230 = 4u;
    public const uint PROTO_CAN = 5u;
    public const uint PROTO_ISO15765 = 6u;
    public const uint PROTO_SCI_A_ENGINE = 7u;
    public const uint PROTO_SCI_A_TRANS = 8u;
    public const uint PROTO_SCI_B_ENGINE = 9u;
    public const uint PROTO_SCI_B_TRANS = 10u;
    /// <summary>
    /// The four large ids have names in FlagName. SupportsProtocol reports them as supported only
    /// when the entry carries flags.
    /// </summary>
    public const uint PROTO_CAN_PS = 32772u;
    public const uint PROTO_ISO15765_PS = 32773u;
    public const uint PROTO_SW_ISO15765_PS = 32775u;
    public const uint PROTO_SW_CAN_PS = 32776u;

    /// <summary>
    /// Passed as the ioctlId argument of PassThruIoctl; SetConfig, ReadVBatt and the Clear* helpers
    /// pick from these.
    /// </summary>
    public const uint IOCTL_GET_CONFIG = 0x01;
    public const uint IOCTL_SET_CONFIG = 0x02;
    public const uint IOCTL_READ_VBATT = 0x03;
    public const uint IOCTL_CLEAR_TX_BUFFER = 0x07;
    public const uint IOCTL_CLEAR_RX_BUFFER = 0x08;
    public const uint IOCTL_CLEAR_PERIODIC_MSGS = 0x09;
    public const uint IOCTL_CLEAR_MSG_FILTERS = 0x0A;

    /// <summary>
    /// Passed unchanged as StartMsgFilter's filterType; the flow-control type is the case where a
    /// flowCtl message is also supplied.
    /// </summary>
    public const uint FILTER_PASS = 0x01;
    public const uint FILTER_BLOCK = 0x02;
    public const uint FILTER_FLOW_CONTROL = 0x03;

    /// <summary>
    /// Parameter ids for SetConfig's param argument, written into the first field of the SCONFIG
    /// entry.
    /// </summary>
    public const uint CFG_DATA_RATE = 0x01;
    public const uint CFG_LOOPBACK = 0x03;
    public const uint CFG_ISO15765_BS = 0x1E;
    public const uint CFG_ISO15765_STMIN = 0x1F;
    public const uint CFG_CAN_MIXED_FORMAT = 0x8000;
    public const uint CFG_J1962_PINS = 0x8001;

    /// <summary>
    /// Bit masks: TX_* values are OR'd by callers into txFlags, which PutMsg writes at header
    /// offset 8; RX_* values test the RxStatus field that GetMsg copies into PtMsg.
    /// </summary>
    public const uint TX_ISO15765_FRAME_PAD = 64;
    public const uint TX_ISO15765_ADDR_TYPE = 128;
    public const uint TX_CAN_29BIT_ID = 256;
    public const uint RX_TX_MSG_TYPE = 1;
    public const uint RX_START_OF_MESSAGE = 2;
    public const uint RX_TX_DONE = 0x08;
    public const uint RX_CAN_29BIT_ID = 256;

    // J2534 коды возврата:
    public const uint ERR_NOERROR = 0;
    /// <summary>
    /// Open compares against ERR_DEVICE_IN_USE to set inUse. Read accepts ERR_TIMEOUT and
    /// ERR_BUFFER_EMPTY as well as ERR_NOERROR, because messages may still have been returned.
    /// </summary>
    public const uint ERR_DEVICE_NOT_CONNECTED = 8;
    public const uint ERR_TIMEOUT = 9;
    public const uint ERR_DEVICE_IN_USE = 14;
    public const uint ERR_BUFFER_EMPTY = 16;

    // PassThruReadMsgs пишет кадры по 4 152 байта: 24 байта каркаса +
    // 4 128 байт данных (J2534 v04.04).
    public const int MSG_BYTES = MSG_HEAD + MSG_DATA_MAX;
    public const int MSG_DATA_MAX = 4128;
    public const int MSG_HEAD = 24;
    /// <summary>
    /// Also the size of each of the three ReadVersion buffers.
    /// </summary>
    private const int TEXT_BYTES = 256;   // буфер PassThruGetLastError


    // ---------------- делегаты P/Invoke J2534 v04.04 ----------------

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DOpen(IntPtr name, IntPtr pDeviceId);
    /// <summary>
    /// All delegates use StdCall to match the PassThru* exports; pointer parameters marked p… are
    /// out or in/out cells that the methods below allocate, pre-fill and read back with
    /// Marshal.ReadInt32.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DClose(uint deviceId);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DConnect(uint deviceId, uint protocolId, uint flags, uint baud,
                                   IntPtr pChannelId);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DDisconnect(uint channelId);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DReadMsgs(uint channelId, IntPtr pMsg, IntPtr pNumMsgs,
                                    uint timeout);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DWriteMsgs(uint channelId, IntPtr pMsg, IntPtr pNumMsgs,
                                     uint timeout);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DStartPeriodicMsg(uint channelId, IntPtr pMsg, IntPtr pMsgId,
                                            uint interval);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DStopPeriodicMsg(uint channelId, uint msgId);
    /// <summary>
    /// mask, pattern and flowControl each point to a full PASSTHRU_MSG, not to raw bytes;
    /// StartMsgFilter builds all three in one block.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DStartMsgFilter(uint channelId, uint filterType, IntPtr mask,
                                          IntPtr pattern, IntPtr flowControl,
                                          IntPtr pFilterId);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DStopMsgFilter(uint channelId, uint filterId);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DSetProgrammingVoltage(uint deviceId, uint pin, uint voltage);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DReadVersion(uint deviceId, IntPtr fw, IntPtr dll, IntPtr api);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DGetLastError(IntPtr text);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate uint DIoctl(uint channelId, uint ioctlId, IntPtr input, IntPtr output);

    // ---------------- загрузка DLL ----------------

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true,
               EntryPoint = "LoadLibraryW")]
    private static extern IntPtr LoadLibraryW(string path);

    /// <summary>
    /// GetProcAddress exists only in an ANSI form, so the export name is marshalled as ANSI and
    /// ExactSpelling stops any A/W suffix lookup.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true,
               ExactSpelling = true, EntryPoint = "GetProcAddress")]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);


    // ---------------- состояние ----------------

    private readonly J2534Entry entry;
    /// <summary>
    /// Module handle from LoadLibraryW; it stays zero until Load succeeds, and Load returns early
    /// while it and the required delegates are set.
    /// </summary>
    private IntPtr lib = IntPtr.Zero;
    /// <summary>
    /// Id written by PassThruOpen. It is passed to Close, Connect, SetProgrammingVoltage,
    /// ReadVersion and ReadVBatt, and Close resets it to 0.
    /// </summary>
    private uint devId;
    private bool opened;
    /// <summary>
    /// True only when the last PassThruOpen returned ERR_DEVICE_IN_USE; each Open call clears it
    /// first.
    /// </summary>
    private bool inUse;

    /// <summary>
    /// Null until Load binds them. Load requires only eight of them; the periodic, stop-filter,
    /// voltage, version and last-error ones may stay null, and their methods then skip the call or
    /// return a failure value.
    /// </summary>
    private DOpen fOpen;
    private DClose fClose;
    private DConnect fConnect;
    private DDisconnect fDisconnect;
    private DReadMsgs fRead;
    private DWriteMsgs fWrite;
    private DStartPeriodicMsg fStartPeriodic;
    private DStopPeriodicMsg fStopPeriodic;
    private DStartMsgFilter fStartFilter;
    private DStopMsgFilter fStopFilter;
    private DSetProgrammingVoltage fProgVoltage;
    private DReadVersion fVersion;
    private DGetLastError fLastError;
    private DIoctl fIoctl;

    // протокол каждого открытого канала
    private readonly Dictionary<uint, uint> chProto = new Dictionary<uint, uint>();

    /// <summary>
    /// The entry supplies the DLL path, the protocol flags and the display fields. No native code
    /// is touched until Open.
    /// </summary>
    public J2534Device(J2534Entry e)
    {
        if (e == null) throw new ArgumentNullException("e");
        entry = e;
    }

    public string Name { get { return entry.Name; } }
    public string Vendor { get { return entry.Vendor; } }
    public string Dll { get { return entry.Dll; } }
    public string Key { get { return entry.Key; } }
    public bool DeviceInUse { get { return inUse; } }
    public bool IsOpen { get { return opened; } }

    // ---------------- расшифровка кодов возврата ----------------

    public static string ErrorName(uint code)
    {
        string name;
        switch (code)
        {
            case 0: name = "STATUS_NOERROR"; break;
            case 1: name = "ERR_NOT_SUPPORTED"; break;
            case 2: name = "ERR_INVALID_CHANNEL_ID"; break;
            case 3: name = "ERR_INVALID_PROTOCOL_ID"; break;
            case 4: name = "ERR_NULL_PARAMETER"; break;
            case 5: name = "ERR_INVALID_IOCTL_VALUE"; break;
            case 6: name = "ERR_INVALID_FLAGS"; break;
            case 7: name = "ERR_FAILED"; break;
            case 8: name = "ERR_DEVICE_NOT_CONNECTED"; break;
            case 9: name = "ERR_TIMEOUT"; break;
            case 10: name = "ERR_INVALID_MSG"; break;
            case 11: name = "ERR_INVALID_TIME_INTERVAL"; break;
            case 12: name = "ERR_EXCEEDED_LIMIT"; break;
            case 13: name = "ERR_INVALID_MSG_ID"; break;
            case 14: name = "ERR_DEVICE_IN_USE"; break;
            case 15: name = "ERR_INVALID_IOCTL_ID"; break;
            case 16: name = "ERR_BUFFER_EMPTY"; break;
            case 17: name = "ERR_BUFFER_FULL"; break;
            case 18: name = "ERR_BUFFER_OVERFLOW"; break;
            case 19: name = "ERR_PIN_INVALID"; break;
            case 20: name = "ERR_CHANNEL_IN_USE"; break;
            case 21: name = "ERR_MSG_PROTOCOL_ID"; break;
            case 22: name = "ERR_INVALID_FILTER_ID"; break;
            case 23: name = "ERR_NO_FLOW_CONTROL"; break;
            case 24: name = "ERR_NOT_UNIQUE"; break;
            case 25: name = "ERR_INVALID_BAUDRATE"; break;
            case 26: name = "ERR_INVALID_DEVICE_ID"; break;
            default: name = "ERR_UNKNOWN"; break;
        }
        return name + " (0x" + code.ToString("X2") + ")";
    }

    // ---------------- устройство ----------------

    // открыть устройство: загружает DLL и зовёт PassThruOpen без имени
    // (NULL — устройство по умолчанию).
    public bool Open(out string err)
    {
        // inUse is reset even when the device is already open, so a busy flag left by an earlier
        // failed attempt does not persist.
        err = null;
        inUse = false;
        // A second Open does not call PassThruOpen again and keeps the existing devId.
        if (opened) return true;
        if (!Load(out err)) return false;

        IntPtr pId = IntPtr.Zero;
        try
        {
            // Four-byte out cell for the device id, zeroed so that a DLL which writes nothing
            // leaves 0.
            pId = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(pId, 0);
            uint rc = fOpen(IntPtr.Zero, pId);
            if (rc != ERR_NOERROR)
            {
                inUse = rc == ERR_DEVICE_IN_USE;
                err = Fail("PassThruOpen", rc);
                return false;
            }
            // The unchecked cast keeps the bit pattern, so an id read as -1 becomes 0xFFFFFFFF.
            devId = unchecked((uint)Marshal.ReadInt32(pId));
            opened = true;
            return true;
        }
        catch (Exception ex)
        {
            err = "PassThruOpen: " + ex.Message;
            return false;
        }
        finally
        {
            if (pId != IntPtr.Zero) Marshal.FreeHGlobal(pId);
        }
    }

    public void Close()
    {
        // Exceptions from the native close are swallowed so the local state below is reset in
        // every case; channel ids belong to the closed device, so the protocol map is cleared with
        // it.
        try { if (opened && fClose != null) fClose(devId); }
        catch { }
        opened = false;
        devId = 0;
        chProto.Clear();
    }

    // ---------------- каналы ----------------

    public bool Connect(uint protocolId, uint flags, uint baud, out uint channel,
                        out string err)
    {
        channel = 0;
        err = null;
        // Requires a successful Open; Load guarantees fConnect once Open has passed.
        if (!opened || fConnect == null)
        {
            err = "устройство не открыто";
            return false;
        }
        IntPtr pChan = IntPtr.Zero;
        try
        {
            pChan = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(pChan, 0);
            // protocolId, flags and baud reach the DLL unchanged; no validation happens here.
            uint rc = fConnect(devId, protocolId, flags, baud, pChan);
            if (rc != ERR_NOERROR)
            {
                err = Fail("PassThruConnect", rc);
                return false;
            }
            channel = unchecked((uint)Marshal.ReadInt32(pChan));
            // The indexer overwrites any earlier entry if the DLL reuses a channel id.
            chProto[channel] = protocolId;
            return true;
        }
        catch (Exception ex)
        {
            err = "PassThruConnect: " + ex.Message;
            return false;
        }
        finally
        {
            if (pChan != IntPtr.Zero) Marshal.FreeHGlobal(pChan);
        }
    }

    public void Disconnect(uint channel)
    {
        // A native failure is ignored, and the map entry is removed even when the device is not
        // open.
        try { if (opened && fDisconnect != null) fDisconnect(channel); }
        catch { }
        try { chProto.Remove(channel); }
        catch { }
    }

    // ---------------- фильтры ----------------

    public int StartMsgFilter(uint channel, uint filterType, byte[] mask,
                              byte[] pattern, byte[] flowCtl, uint txFlags,
                              out string err)
    {
        err = null;
        if (!opened || fStartFilter == null)
        {
            err = "устройство не открыто";
            return -1;
        }
        // Only mask and pattern are required; flowCtl may be null for pass or block filters.
        if (mask == null || pattern == null)
        {
            err = "PassThruStartMsgFilter: пустой фильтр";
            return -1;
        }

        IntPtr blk = IntPtr.Zero;
        IntPtr pId = IntPtr.Zero;
        try
        {
            // One block holds three slots: slot 0 is the mask, 1 the pattern and 2 the
            // flow-control message, 3 × 4152 = 12456 bytes in total.
            blk = Marshal.AllocHGlobal(3 * MSG_BYTES);
            uint proto = ProtoOf(channel);
            // mask / pattern / flowControl — PASSTHRU_MSG каждый; flowControl
            // нужен только для FILTER_FLOW_CONTROL.
            PutMsg(blk, 0, proto, txFlags, mask);
            PutMsg(blk, 1, proto, txFlags, pattern);
            // With no flowCtl, slot 2 stays unwritten and a null pointer is passed in its place.
            if (flowCtl != null) PutMsg(blk, 2, proto, txFlags, flowCtl);

            pId = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(pId, 0);
            // blk itself is the address of slot 0, the mask.
            uint rc = fStartFilter(channel, filterType, blk, Slot(blk, 1),
                                   flowCtl == null ? IntPtr.Zero : Slot(blk, 2), pId);
            if (rc != ERR_NOERROR)
            {
                err = Fail("PassThruStartMsgFilter", rc);
                return -1;
            }
            // The filter id is returned as an int so that -1 can mark failure; StopMsgFilter skips
            // negative ids for this reason.
            return Marshal.ReadInt32(pId);
        }
        catch (Exception ex)
        {
            err = "PassThruStartMsgFilter: " + ex.Message;
            return -1;
        }
        finally
        {
            if (blk != IntPtr.Zero) Marshal.FreeHGlobal(blk);
            if (pId != IntPtr.Zero) Marshal.FreeHGlobal(pId);
        }
    }

    public void StopMsgFilter(uint channel, int filterId)
    {
        // A negative id, such as the -1 from a failed StartMsgFilter, is ignored, as are native
        // errors.
        try { if (opened && fStopFilter != null && filterId >= 0) fStopFilter(channel, (uint)filterId); }
        catch { }
    }

    // ---------------- периодические кадры ----------------

    // возвращает id периодического кадра или -1
    public int StartPeriodicMsg(uint channel, byte[] data, uint txFlags, int intervalMs)
    {
        // Unlike StartMsgFilter, this reports no error text: every failure, including empty data
        // or a missing export, yields -1.
        if (!opened || fStartPeriodic == null || data == null || data.Length == 0) return -1;
        IntPtr msg = IntPtr.Zero;
        IntPtr pId = IntPtr.Zero;
        try
        {
            msg = Marshal.AllocHGlobal(MSG_BYTES);
            PutMsg(msg, 0, ProtoOf(channel), txFlags, data);
            pId = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(pId, 0);
            // A negative interval is clamped to 0 before the unsigned cast, so -5 becomes 0 rather
            // than 4294967291.
            uint rc = fStartPeriodic(channel, msg, pId, (uint)(intervalMs < 0 ? 0 : intervalMs));
            if (rc != ERR_NOERROR) return -1;
            return Marshal.ReadInt32(pId);
        }
        catch
        {
            return -1;
        }
        finally
        {
            if (msg != IntPtr.Zero) { try { Marshal.FreeHGlobal(msg); } catch { } }
            if (pId != IntPtr.Zero) { try { Marshal.FreeHGlobal(pId); } catch { } }
        }
    }

    public void StopPeriodicMsg(uint channel, int msgId)
    {
        try { if (opened && fStopPeriodic != null && msgId >= 0) fStopPeriodic(channel, (uint)msgId); }
        catch { }
    }

    // ---------------- напряжение на программных проводах ----------------

    public bool SetProgrammingVoltage(uint pin, uint millivolts)
    {
        // Short-circuit evaluation returns false without a native call when the device is closed
        // or the export is missing; pin and millivolts are passed unchanged.
        try { return opened && fProgVoltage != null && fProgVoltage(devId, pin, millivolts) == ERR_NOERROR; }
        catch { return false; }
    }

    // ---------------- сервисные IOCTL ----------------

    public void ClearMsgFilters(uint channel) { Ioctl(channel, IOCTL_CLEAR_MSG_FILTERS); }
    /// <summary>
    /// These helpers send an IOCTL with null input and output through Ioctl, which discards the
    /// return code and any exception.
    /// </summary>
    public void ClearRxBuffer(uint channel) { Ioctl(channel, IOCTL_CLEAR_RX_BUFFER); }
    public void ClearTxBuffer(uint channel) { Ioctl(channel, IOCTL_CLEAR_TX_BUFFER); }

    // ---------------- передача ----------------

    public bool Write(uint channel, byte[] data, uint txFlags, int timeoutMs,
                      out string err)
    {
        err = null;
        // Requires a successful Open; fWrite is one of the exports Load insists on.
        if (!opened || fWrite == null)
        {
            err = "устройство не открыто";
            return false;
        }
        // Frames must be 1 to 4128 bytes. A 4129-byte frame is rejected here rather than silently
        // truncated by PutMsg.
        if (data == null || data.Length == 0 || data.Length > MSG_DATA_MAX)
        {
            err = "PassThruWriteMsgs: неверная длина кадра";
            return false;
        }

        IntPtr msg = IntPtr.Zero;
        IntPtr pNum = IntPtr.Zero;
        try
        {
            msg = Marshal.AllocHGlobal(MSG_BYTES);
            PutMsg(msg, 0, ProtoOf(channel), txFlags, data);
            pNum = Marshal.AllocHGlobal(4);
            // pNum is in/out: 1 message is offered, and the DLL writes back how many it actually
            // sent.
            Marshal.WriteInt32(pNum, 1);
            // A negative timeout is clamped to 0 before the unsigned cast.
            uint rc = fWrite(channel, msg, pNum, (uint)(timeoutMs < 0 ? 0 : timeoutMs));
            if (rc != ERR_NOERROR)
            {
                err = Fail("PassThruWriteMsgs", rc);
                return false;
            }
            // если кадр не ушёл, число отправленных кадров меньше 1
            if (Marshal.ReadInt32(pNum) < 1)
            {
                err = "PassThruWriteMsgs: кадр не ушёл";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            err = "PassThruWriteMsgs: " + ex.Message;
            return false;
        }
        finally
        {
            if (msg != IntPtr.Zero) Marshal.FreeHGlobal(msg);
            if (pNum != IntPtr.Zero) Marshal.FreeHGlobal(pNum);
        }
    }

    public List<PtMsg> Read(uint channel, int maxMsgs, int timeoutMs)
    {
        var res = new List<PtMsg>();
        // Returns an empty list, never null, when the device is closed or on any failure.
        if (!opened || fRead == null) return res;
        // The count is clamped to 1..16, so 0 becomes 1 and 50 becomes 16, capping the buffer at
        // 16 × 4152 = 66432 bytes.
        if (maxMsgs < 1) maxMsgs = 1;
        if (maxMsgs > 16) maxMsgs = 16;

        IntPtr arr = IntPtr.Zero;
        IntPtr pNum = IntPtr.Zero;
        try
        {
            arr = Marshal.AllocHGlobal(MSG_BYTES * maxMsgs);
            // Only the 24-byte headers are zeroed, so a slot the DLL leaves unfilled reads back
            // with a data size of 0.
            for (int i = 0; i < maxMsgs; i++) ZeroHead(arr, i);
            pNum = Marshal.AllocHGlobal(4);
            // In/out count: capacity on entry, number of messages returned on exit.
            Marshal.WriteInt32(pNum, maxMsgs);

            uint rc = fRead(channel, arr, pNum, (uint)(timeoutMs < 0 ? 0 : timeoutMs));
            // The count is read before rc is checked because timeout and buffer-empty results may
            // still carry messages.
            int got = Marshal.ReadInt32(pNum);
            // при таймауте или пустом буфере адаптер всё равно отдаёт
            // накопленное — берём. При любом ином коде pNum не годится.
            if (rc != ERR_NOERROR && rc != ERR_TIMEOUT && rc != ERR_BUFFER_EMPTY)
                got = 0;
            // Guards against a count the DLL wrote outside 0..capacity, so GetMsg never reads past
            // the allocated slots.
            if (got < 0) got = 0;
            if (got > maxMsgs) got = maxMsgs;

            for (int i = 0; i < got; i++)
            {
                PtMsg m = GetMsg(arr, i);
                if (m != null) res.Add(m);
            }
        }
        catch
        {
        }
        finally
        {
            if (arr != IntPtr.Zero) { try { Marshal.FreeHGlobal(arr); } catch { } }
            if (pNum != IntPtr.Zero) { try { Marshal.FreeHGlobal(pNum); } catch { } }
        }
        return res;
    }

    // ---------------- IOCTL ----------------

    public bool SetConfig(uint channel, uint param, uint value, out string err)
    {
        err = null;
        if (!opened || fIoctl == null)
        {
            err = "устройство не открыто";
            return false;
        }
        IntPtr cfg = IntPtr.Zero;
        IntPtr input = IntPtr.Zero;
        try
        {
            // One SCONFIG entry: two 32-bit fields, Parameter at offset 0 and Value at offset 4.
            cfg = Marshal.AllocHGlobal(8);
            Marshal.WriteInt32(cfg, 0, unchecked((int)param));
            Marshal.WriteInt32(cfg, 4, unchecked((int)value));
            // This is an SCONFIG_LIST: NumOfParams (1) at offset 0, followed by the pointer to the
            // entry, aligned to the pointer size: 8 bytes in a 32-bit process, 16 in a 64-bit one.
            input = Marshal.AllocHGlobal(2 * IntPtr.Size);
            Marshal.WriteInt32(input, 0, 1);
            Marshal.WriteIntPtr(input, IntPtr.Size, cfg);
            // SET_CONFIG takes no output, so the output pointer is null.
            uint rc = fIoctl(channel, IOCTL_SET_CONFIG, input, IntPtr.Zero);
            if (rc != ERR_NOERROR)
            {
                err = Fail("PassThruIoctl SET_CONFIG", rc);
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            err = "PassThruIoctl SET_CONFIG: " + ex.Message;
            return false;
        }
        finally
        {
            if (input != IntPtr.Zero) Marshal.FreeHGlobal(input);
            if (cfg != IntPtr.Zero) Marshal.FreeHGlobal(cfg);
        }
    }

    public double ReadVBatt()
    {
        // -1 is the sentinel for every failure, including a closed device, a native error or an
        // out-of-range reading.
        if (!opened || fIoctl == null) return -1;
        IntPtr val = IntPtr.Zero;
        try
        {
            val = Marshal.AllocHGlobal(4);
            Marshal.WriteInt32(val, 0);
            // devId, not a channel id, is passed as the first argument for this IOCTL.
            uint rc = fIoctl(devId, IOCTL_READ_VBATT, IntPtr.Zero, val);
            if (rc != ERR_NOERROR) return -1;
            // The value is in millivolts; for example 12600 returns 12.6, while 0 or 65000 returns
            // -1.
            int mv = Marshal.ReadInt32(val);
            if (mv <= 0 || mv > 60000) return -1;   // вне допустимого диапазона
            return mv / 1000.0;
        }
        catch
        {
            return -1;
        }
        finally
        {
            if (val != IntPtr.Zero) { try { Marshal.FreeHGlobal(val); } catch { } }
        }
    }

    // ---------------- версии ----------------

    public string ReadVersion()
    {
        // PassThruReadVersion пишет 80 байт в КАЖДЫЙ из трёх буферов —
        // 256‑байтовые буферы здесь с запасом.
        if (!opened || fVersion == null) return null;
        IntPtr vFw = IntPtr.Zero;
        IntPtr vDll = IntPtr.Zero;
        IntPtr vApi = IntPtr.Zero;
        try
        {
            // Each buffer starts as an empty C string, so a field the DLL leaves unwritten comes
            // back from Text as "?".
            vFw = Marshal.AllocHGlobal(TEXT_BYTES);
            Marshal.WriteByte(vFw, 0, 0);
            vDll = Marshal.AllocHGlobal(TEXT_BYTES);
            Marshal.WriteByte(vDll, 0, 0);
            vApi = Marshal.AllocHGlobal(TEXT_BYTES);
            Marshal.WriteByte(vApi, 0, 0);

            uint rc = fVersion(devId, vFw, vDll, vApi);
            if (rc != ERR_NOERROR) return null;
            // Firmware, DLL and API versions are joined with " · ", each trimmed or replaced by
            // "?" when blank.
            return Text(vFw) + " · " + Text(vDll) + " · " + Text(vApi);
        }
        catch
        {
            return null;
        }
        finally
        {
            if (vFw != IntPtr.Zero) { try { Marshal.FreeHGlobal(vFw); } catch { } }
            if (vDll != IntPtr.Zero) { try { Marshal.FreeHGlobal(vDll); } catch { } }
            if (vApi != IntPtr.Zero) { try { Marshal.FreeHGlobal(vApi); } catch { } }
        }
    }

    // ---------------- поддержка протоколов ----------------

    // поддержка протокола по флагам устройства; если флагов нет —
    // считаются поддержанными протоколы до SCI_B_TRANS включительно.
    public bool SupportsProtocol(uint protocolId)
    {
        // Ids with no flag name are unsupported before the flags are consulted.
        string flag = FlagName(protocolId);
        if (flag == null) return false;
        // With no flags, ISO15765 (6) counts as supported but CAN_PS (32772) does not.
        if (entry.Flags == null || entry.Flags.Count == 0)
            return protocolId <= PROTO_SCI_B_TRANS;   // нет данных — старый набор
        int v;
        // A missing key or a zero value both count as unsupported.
        return entry.Flags.TryGetValue(flag, out v) && v != 0;
    }

    /// <summary>
    /// The returned names are the keys looked up in entry.Flags; unknown ids give null.
    /// </summary>
    public static string FlagName(uint protocolId)
    {
        switch (protocolId)
        {
            case PROTO_J1850VPW: return "J1850VPW";
            case PROTO_J1850PWM: return "J1850PWM";
            case PROTO_ISO9141: return "ISO9141";
            case PROTO_ISO14230: return "ISO14230";
            case PROTO_CAN: return "CAN";
            case PROTO_ISO15765: return "ISO15765";
            case PROTO_SCI_A_ENGINE: return "SCI_A_ENGINE";
            case PROTO_SCI_A_TRANS: return "SCI_A_TRANS";
            case PROTO_SCI_B_ENGINE: return "SCI_B_ENGINE";
            case PROTO_SCI_B_TRANS: return "SCI_B_TRANS";
            case PROTO_CAN_PS: return "CAN_PS";
            case PROTO_ISO15765_PS: return "ISO15765_PS";
            case PROTO_SW_ISO15765_PS: return "SW_ISO15765_PS";
            case PROTO_SW_CAN_PS: return "SW_CAN_PS";
            default: return null;
        }
    }

    // ---------------- внутреннее ----------------

    private bool Load(out string err)
    {
        err = null;
        // Only the eight required exports are checked here, so a module with all of them is not
        // loaded or bound again.
        if (lib != IntPtr.Zero && fOpen != null && fClose != null && fConnect != null
            && fDisconnect != null && fRead != null && fWrite != null && fStartFilter != null
            && fIoctl != null)
            return true;

        // A null or empty path fails before any native call.
        if (entry.Dll == null || entry.Dll.Length == 0)
        {
            err = "в реестре нет пути к DLL";
            return false;
        }
        try
        {
            // SetLastError on the import lets GetLastWin32Error report the Windows code when
            // loading fails.
            lib = LoadLibraryW(entry.Dll);
            if (lib == IntPtr.Zero)
            {
                err = "не загрузилась DLL " + entry.Dll + " (Windows-код " +
                      Marshal.GetLastWin32Error() + ")";
                return false;
            }
        }
        catch (Exception ex)
        {
            lib = IntPtr.Zero;
            err = "не загрузилась DLL " + entry.Dll + ": " + ex.Message;
            return false;
        }

        // Each export is looked up separately; a missing one leaves its field null instead of
        // failing here.
        fOpen = (DOpen)Bind(typeof(DOpen), "PassThruOpen");
        fClose = (DClose)Bind(typeof(DClose), "PassThruClose");
        fConnect = (DConnect)Bind(typeof(DConnect), "PassThruConnect");
        fDisconnect = (DDisconnect)Bind(typeof(DDisconnect), "PassThruDisconnect");
        fRead = (DReadMsgs)Bind(typeof(DReadMsgs), "PassThruReadMsgs");
        fWrite = (DWriteMsgs)Bind(typeof(DWriteMsgs), "PassThruWriteMsgs");
        fStartPeriodic = (DStartPeriodicMsg)Bind(typeof(DStartPeriodicMsg), "PassThruStartPeriodicMsg");
        fStopPeriodic = (DStopPeriodicMsg)Bind(typeof(DStopPeriodicMsg), "PassThruStopPeriodicMsg");
        fStartFilter = (DStartMsgFilter)Bind(typeof(DStartMsgFilter), "PassThruStartMsgFilter");
        fStopFilter = (DStopMsgFilter)Bind(typeof(DStopMsgFilter), "PassThruStopMsgFilter");
        fProgVoltage = (DSetProgrammingVoltage)Bind(typeof(DSetProgrammingVoltage), "PassThruSetProgrammingVoltage");
        fVersion = (DReadVersion)Bind(typeof(DReadVersion), "PassThruReadVersion");
        fLastError = (DGetLastError)Bind(typeof(DGetLastError), "PassThruGetLastError");
        fIoctl = (DIoctl)Bind(typeof(DIoctl), "PassThruIoctl");

        // Only these eight are mandatory. On failure lib and the bound fields stay set, and the
        // next Load repeats LoadLibraryW and the binding.
        if (fOpen == null || fClose == null || fConnect == null || fDisconnect == null
            || fRead == null || fWrite == null || fStartFilter == null || fIoctl == null)
        {
            err = "DLL " + entry.Dll + " не отдаёт функции PassThru*";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns null when the export is missing or delegate creation throws; casting that null to
    /// the delegate type yields a null field.
    /// </summary>
    private object Bind(Type t, string name)
    {
        try
        {
            IntPtr ptr = GetProcAddress(lib, name);
            if (ptr == IntPtr.Zero) return null;
            return Marshal.GetDelegateForFunctionPointer(ptr, t);
        }
        catch
        {
            return null;
        }
    }

    private void Ioctl(uint channel, uint id)
    {
        // The return code is discarded, so callers of the Clear* helpers cannot tell whether the
        // IOCTL succeeded.
        try { if (opened && fIoctl != null) fIoctl(channel, id, IntPtr.Zero, IntPtr.Zero); }
        catch { }
    }

    // протокол канала; для неизвестного канала — ISO15765
    private uint ProtoOf(uint channel)
    {
        uint p;
        if (chProto.TryGetValue(channel, out p)) return p;
        // So messages sent on a channel that this instance did not connect are labelled with
        // protocol 6.
        return PROTO_ISO15765;
    }

    // сообщение об ошибке J2534 с расшифровкой кода + текст последней ошибки
    private string Fail(string call, uint code)
    {
        // For example, "PassThruConnect: ERR_INVALID_BAUDRATE (0x19) — " followed by the DLL's own
        // text when it has any.
        string s = call + ": " + ErrorName(code);
        string last = LastError();
        if (!string.IsNullOrEmpty(last)) s += " — " + last;
        return s;
    }

    // PassThruGetLastError: возвращает ANSI‑строку с описанием последней ошибки
    private string LastError()
    {
        // Without the optional export there is no extra text, and Fail then reports only the
        // decoded code.
        if (fLastError == null) return null;
        IntPtr vText = IntPtr.Zero;
        try
        {
            vText = Marshal.AllocHGlobal(TEXT_BYTES);
            // The buffer is pre-terminated so that a DLL writing nothing yields an empty string.
            Marshal.WriteByte(vText, 0, 0);
            // A failing PassThruGetLastError returns null, which Fail treats like an empty
            // message.
            if (fLastError(vText) != ERR_NOERROR) return null;
            string s = Marshal.PtrToStringAnsi(vText);
            return s == null ? null : s.Trim();
        }
        catch
        {
            return null;
        }
        finally
        {
            if (vText != IntPtr.Zero) { try { Marshal.FreeHGlobal(vText); } catch { } }
        }
    }

    /// <summary>
    /// Null, empty or whitespace-only text becomes "?", so ReadVersion always has three visible
    /// fields.
    /// </summary>
    private static string Text(IntPtr p)
    {
        try
        {
            string s = Marshal.PtrToStringAnsi(p);
            if (s == null) return "?";
            s = s.Trim();
            return s.Length == 0 ? "?" : s;
        }
        catch
        {
            return "?";
        }
    }

    private static IntPtr Slot(IntPtr blk, int index)
    {
        // Slot n begins n × 4152 bytes after the block start, for example +4152 for index 1; the
        // 64-bit arithmetic keeps addresses intact in a 64-bit process.
        return new IntPtr(blk.ToInt64() + ((long)index) * MSG_BYTES);
    }

    private static void ZeroHead(IntPtr blk, int index)
    {
        IntPtr slot = Slot(blk, index);
        // Writes six zero Int32 values at offsets 0, 4, …, 20, clearing the header but not the
        // data area.
        for (int i = 0; i < MSG_HEAD; i += 4)
            Marshal.WriteInt32(slot, i, 0);
    }

    // заполняет 4152‑байтовый PASSTHRU_MSG: заголовок 24 байта
    // (с ulDataSize) + Data[]
    private static void PutMsg(IntPtr blk, int index, uint proto, uint txFlags, byte[] data)
    {
        // The header is six consecutive 32-bit fields: ProtocolID, RxStatus, TxFlags, Timestamp,
        // DataSize and ExtraDataIndex.
        IntPtr slot = Slot(blk, index);
        // Null data produces a header-only message with a data size of 0.
        int n = data == null ? 0 : data.Length;
        // Longer data is cut to 4128 bytes without an error. Write rejects such frames earlier,
        // but filters and periodic messages rely on this cap.
        if (n > MSG_DATA_MAX) n = MSG_DATA_MAX;

        Marshal.WriteInt32(slot, 0, unchecked((int)proto));
        Marshal.WriteInt32(slot, 4, 0);                // RxStatus
        Marshal.WriteInt32(slot, 8, unchecked((int)txFlags));
        Marshal.WriteInt32(slot, 12, 0);               // Timestamp
        Marshal.WriteInt32(slot, 16, n);               // ulDataSize
        Marshal.WriteInt32(slot, 20, 0);               // ulExtraDataIndex

        // Data bytes start right after the 24-byte header.
        if (n > 0)
            Marshal.Copy(data, 0, new IntPtr(slot.ToInt64() + MSG_HEAD), n);
    }

    private static PtMsg GetMsg(IntPtr blk, int index)
    {
        IntPtr slot = Slot(blk, index);
        // DataSize at offset 16 is clamped to 0..4128 so that a bad value cannot copy past the
        // slot.
        int n = Marshal.ReadInt32(slot, 16);
        if (n < 0) n = 0;
        if (n > MSG_DATA_MAX) n = MSG_DATA_MAX;

        var m = new PtMsg();
        // Only ProtocolID, RxStatus, TxFlags and the data are copied; Timestamp and ExtraDataIndex
        // are not carried into PtMsg.
        m.ProtocolId = unchecked((uint)Marshal.ReadInt32(slot, 0));
        m.RxStatus = unchecked((uint)Marshal.ReadInt32(slot, 4));
        m.TxFlags = unchecked((uint)Marshal.ReadInt32(slot, 8));
        m.Data = new byte[n];
        if (n > 0)
            Marshal.Copy(new IntPtr(slot.ToInt64() + MSG_HEAD), m.Data, 0, n);
        return m;
    }
}
