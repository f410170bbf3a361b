/*
 * Finds the bus-reported description of present USB devices through SetupAPI and maps an FTDI
 * adapter's description to an AdapterKind. UsbDevices walks every present device under the USB
 * enumerator, reading each instance id and description into one reused unmanaged buffer, and
 * returns "id\tdescription" lines. BusReportedDescription scans those lines for the first id
 * containing a fragment and caches the answer per fragment under a lock. ClassifyFtdi works on the
 * description text alone and falls back to Kdcan.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;

// USB bus description without WMI: the bus-reported device description is read through SetupAPI
// (DEVPKEY_Device_BusReportedDeviceDesc) and used to tell FTDI-based adapters apart.
internal static class PnpInfo
{
    private const int DIGCF_PRESENT = 0x2;
    private const int DIGCF_ALLCLASSES = 0x4;
    private const int BUF_BYTES = 2048;

    /// <summary>
    /// Keys compare case-insensitively. A null value is stored for a device that was present but
    /// had no description, so repeat calls skip the enumeration. Only fragments that matched some
    /// device are stored, so an absent adapter is looked up afresh on every call.
    /// </summary>
    private static readonly Dictionary<string, string> cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    // Description of the first present USB device whose instance id contains the fragment.
    public static string BusReportedDescription(string usbSerialOrInstanceIdFragment)
    {
        string want = usbSerialOrInstanceIdFragment;
        if (string.IsNullOrEmpty(want)) return null;                       // no serial: do not guess one entry's description
        lock (cache)
        {
            string cached;
            if (cache.TryGetValue(want, out cached)) return cached;
        }
        string found = null; bool present = false;
        string[] devs = UsbDevices();                                       // always an array
        for (int i = 0; i < devs.Length; i++)
        {
            int t = devs[i].IndexOf('\t');
            if (t < 0) continue;
            // Substring match on the id part only, ignoring case: fragment "ab12" matches an id
            // ending in "\AB12CD".
            if (devs[i].Substring(0, t).IndexOf(want, StringComparison.OrdinalIgnoreCase) < 0) continue;
            present = true;
            string d = devs[i].Substring(t + 1);
            if (d.Length == 0) continue;                                    // no description — try the next matching instance
            found = d;
            break;
        }
        // If every matching entry had an empty description, found is still null and that null is
        // what gets cached.
        if (present) lock (cache) { cache[want] = found; }
        return found;
    }

    // Instance ids of present USB devices, each followed by '\t' and its bus-reported description.
    public static string[] UsbDevices()
    {
        List<string> ids = new List<string>();
        IntPtr set = IntPtr.Zero;
        IntPtr buf = IntPtr.Zero;
        try
        {
            // The "USB" enumerator with DIGCF_ALLCLASSES returns devices of every setup class
            // enumerated by USB, limited to present ones.
            set = SetupDiGetClassDevsW(IntPtr.Zero, "USB", IntPtr.Zero, DIGCF_PRESENT | DIGCF_ALLCLASSES);
            // Both a zero handle and -1, the invalid-handle value, mean no list was created, so
            // there is nothing to destroy.
            if (set == IntPtr.Zero || set == new IntPtr(-1)) return new string[0];
            buf = Marshal.AllocHGlobal(BUF_BYTES);
            SP_DEVINFO_DATA did = new SP_DEVINFO_DATA();
            int cbDid = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
            for (int idx = 0; ; idx++)
            {
                // cbSize must equal the native struct size on each call or SetupDiEnumDeviceInfo
                // fails.
                did.cbSize = cbDid;
                // A false return normally means the index ran past the last device; any other
                // failure also ends the walk.
                if (!SetupDiEnumDeviceInfo(set, idx, ref did)) break;
                string iid = InstanceId(set, ref did, buf);
                // A device whose id cannot be read is skipped and enumeration goes on with the
                // next index.
                if (iid == null) continue;
                string bd = BusDesc(set, ref did, buf);                // null when the property is absent / not a string
                ids.Add(iid + "\t" + (bd == null ? "" : bd));
            }
        }
        catch
        {
        }
        finally
        {
            if (buf != IntPtr.Zero) { try { Marshal.FreeHGlobal(buf); } catch { } }
            if (set != IntPtr.Zero && set != new IntPtr(-1)) { try { SetupDiDestroyDeviceInfoList(set); } catch { } }
        }
        // Entries gathered before an exception are still returned, so the list can be partial.
        return ids.ToArray();
    }

    // {540b947e-8b40-45bc-a8a2-6a0b894cbda2}, pid 4; string type 18.
    private struct DEVPROPKEY
    {
        public Guid fmtid;
        public int pid;
    }

    private const uint DEVPROP_TYPE_STRING = 18;

    private static string InstanceId(IntPtr set, ref SP_DEVINFO_DATA did, IntPtr buf)
    {
        try
        {
            int need;
            // 1024 characters fill exactly the 2048-byte buffer; PtrToStringUni copies the text
            // out before the buffer is reused for the description.
            return SetupDiGetDeviceInstanceIdW(set, ref did, buf, 1024, out need)
                ? Marshal.PtrToStringUni(buf) : null;
        }
        catch { return null; }
    }

    private static string BusDesc(IntPtr set, ref SP_DEVINFO_DATA did, IntPtr buf)
    {
        try
        {
            DEVPROPKEY key;
            key.fmtid = new Guid("540b947e-8b40-45bc-a8a2-6a0b894cbda2");  // DEVPKEY_Device_BusReportedDeviceDesc
            key.pid = 4;
            uint t;
            int need;
            // The required size is not used: a description larger than the buffer makes the call
            // fail and the result is null.
            if (!SetupDiGetDevicePropertyW(set, ref did, ref key, out t, buf, BUF_BYTES, out need, 0))
                return null;
            if (t != DEVPROP_TYPE_STRING) return null;
            string s = Marshal.PtrToStringUni(buf);
            if (s == null) return null;
            // A whitespace-only description becomes null, which BusReportedDescription then treats
            // as no description.
            s = s.Trim();
            return s.Length == 0 ? null : s;
        }
        catch { return null; }
    }

    // OP-COM style descriptions -> OpCom, HEX- / ROSS-TECH -> HexCan, anything else (or none) -> Kdcan.
    public static AdapterKind ClassifyFtdi(string busDesc)
    {
        if (string.IsNullOrEmpty(busDesc)) return AdapterKind.Kdcan;
        string u = busDesc.ToUpperInvariant();
        // OP-COM markers are tested first, so a description holding both kinds of marker
        // classifies as OpCom.
        if (u.Contains("OPCOM") || u.Contains("OP-COM") || u.Contains("VAUX"))
            return AdapterKind.OpCom;
        if (u.Contains("HEX-") || u.Contains("ROSS-TECH"))
            return AdapterKind.HexCan;
        return AdapterKind.Kdcan;   // present FTDI adapter with no identifying description
    }

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr SetupDiGetClassDevsW(
        IntPtr classGuid,
        string enumerator,
        IntPtr hwndParent,
        int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(
        IntPtr devInfo,
        int index,
        ref SP_DEVINFO_DATA did);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDeviceInstanceIdW(
        IntPtr devInfo,
        ref SP_DEVINFO_DATA did,
        IntPtr buf,
        int bufChars,
        out int need);

    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetupDiGetDevicePropertyW(
        IntPtr devInfo,
        ref SP_DEVINFO_DATA did,
        ref DEVPROPKEY key,
        out uint propType,
        IntPtr buf,
        int bufBytes,
        out int need,
        int flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr devInfo);

    /// <summary>
    /// Field layout must match the native struct; the IntPtr makes its size differ between 32- and
    /// 64-bit processes, which Marshal.SizeOf reflects.
    /// </summary>
    private struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;
    }
}
