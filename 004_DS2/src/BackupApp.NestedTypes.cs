/*
 * Declares the plain data holders that BackupApp's other parts pass around: adapter and probe
 * state, K-line and UDS scan hits with their fault codes, coding blocks and values,
 * service-interval and brake data, module reports, and small text and history records. Nearly all
 * are public fields with no behaviour; only Meta.Get and BbvInfo.Any compute anything. Several
 * fields start at sentinels (-1, NaN, long.MinValue) to mean "not read yet". List and dictionary
 * fields are created inline, so callers can add to them without a null check.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO.Ports;
using Microsoft.Win32;
using EdiabasLib;
using Ediabas;

internal partial class BackupApp : Form
{
    /// <summary>
    /// Describes one detected adapter; Supported and Opened are independent flags, so an entry can
    /// be listed while unsupported or not yet opened.
    /// </summary>
    private class AdapterSlot
    {
        public string Id;
        public string Port;
        public string Name;
        public string Model;
        public string Note;
        public AdapterKind Kind;
        public bool Supported;
        public bool Opened;
    }
    /// <summary>
    /// Per-adapter probe bookkeeping: success and failure counters and tick values, kept together
    /// with the J2534 device handle and its in-use and hung flags.
    /// </summary>
    private class AdapterProbeState
    {
        public AdapterKind Kind;
        public string Model;
        public int CommYes;
        public int CommNo;
        public bool EverComm;
        public int Fails;
        public int BlackUntil;
        public int LastProbeTick;
        public IPassThru J2534Dev;
        public bool J2534InUse;
        public bool J2534Hung;
        public string J2534Name;
    }
    /// <summary>
    /// Outcome of one J2534 probe: the device, a success flag, separate Done and Abandoned flags
    /// that are set independently, and an error text.
    /// </summary>
    private class J2534Probe
    {
        public IPassThru Dev;
        public bool Ok;
        public bool Done;
        public bool Abandoned;
        public string Err;
    }
    private class KmmVariant
    {
        public string sgbd;
        public string name;
        public string chassis;
        public int bmwId;
        public string firstDate;
        /// <summary>
        /// Part-number lookups ignore case because of the OrdinalIgnoreCase comparer, so "abc" and
        /// "ABC" hit the same date.
        /// </summary>
        public Dictionary<string, string> partToDate = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }
    private enum KlProto { Kwp, Iso, Kw1281, Ssm2 }
    /// <summary>
    /// One K-line responder: address, protocol kind, key bytes, baud, identification text and any
    /// fault codes read from it.
    /// </summary>
    private class KlHit
    {
        public byte addr;
        public bool fast;
        public string proto;
        public KlProto kind;
        public byte kb1, kb2;
        public int baud;
        public string ident;
        public string dtcSvc;
        public string dtcNote;
        public List<UdsCode> codes = new List<UdsCode>();
    }
    /// <summary>
    /// UdsCode is shared by both KlHit.codes and UdsHit.codes, so K-line and UDS results use the
    /// same code record.
    /// </summary>
    private class UdsCode
    {
        public string code;
        public string raw;
        public int status;
        public int ftb;
        public bool kwp;
    }
    private class UdsHit
    {
        public CarDb.Mod mod;
        public string proto;
        public bool noDtcSvc;
        public bool gmlan;
        public int gmNrc;
        public List<UdsCode> codes = new List<UdsCode>();
    }
    private enum WakeKind { ActiveSignals, SleepMemory, History, Counters, Generic }
    private class ActInfo
    {
        public string sgbd;
        public string label;
        public string job;
        public string shown;
        public string desc;
        public string risk;
        public string cond;
        public bool expert;
    }
    private enum TransportMode { KDCAN, ENET }
    private class Meta
    {
        public Dictionary<string, string> d = new Dictionary<string, string>();
        /// <summary>
        /// Returns an empty string instead of null for a missing key, so callers can compare or
        /// concatenate the result directly; keys are case-sensitive because d uses the default
        /// comparer.
        /// </summary>
        public string Get(string k)
        {
            string v;
            return d.TryGetValue(k, out v) ? v : "";
        }
    }
    private class CbsItem
    {
        public int id;
        public string code;
        public string ru;
        public string statusText;
        public int remKm;
        public bool hasKm;
        public int zielMM, zielYY;
        public int avai;
        public int count;
        public int frcWay;
        public int frcT;
        public string sgbd;
        public string altSgbd;
        public int kmScale = 1;
    }
    private class CbsTable
    {
        public Dictionary<int, string> code = new Dictionary<int, string>();
        public Dictionary<int, string> de = new Dictionary<int, string>();
    }
    private class BbvInfo
    {
        public string sgbd;
        /// <summary>
        /// Every numeric field starts at -1 to mean not read; Any becomes true once at least one
        /// thickness or request value is 0 or more, e.g. vaThick1 = 7.5 alone makes it true, while
        /// the km and svc fields are not checked.
        /// </summary>
        public bool Any { get { return vaThick1 >= 0 || vaThick2 >= 0 || haThick1 >= 0 || haThick2 >= 0 || vaReq >= 0 || haReq >= 0; } }
        public double vaThick1 = -1, vaThick2 = -1, haThick1 = -1, haThick2 = -1;
        public long vaKm = -1, haKm = -1;
        public int vaSvc = -1, haSvc = -1;
        public int vaReq = -1, haReq = -1;
    }
    class CBlk
    {
        public string name;
        public int bas;
        public int len;
        /// <summary>
        /// -1 is the default until a checksum is actually assigned.
        /// </summary>
        public int csum = -1;
    }
    class CVal
    {
        public string name;
        public int masked;
        public byte[] mb;
        public string cond;
    }
    class CFn
    {
        public string name;
        public int addr;
        public int mask;
        public string desc;
        public CBlk blk;
        public bool safe;
        public int kind;
        /// <summary>
        /// len starts at 1 and cat at an empty string, so an unset category is never null.
        /// </summary>
        public int len = 1;
        public List<CVal> vals = new List<CVal>();
        public string cat = "";
    }
    private class FaultRec
    {
        public string code;
        public string text;
        public string extra;
    }
    private class ScanRow
    {
        public string moduleLabel;
        public string sgbd;
        public bool responded;
        public bool confirmed;
        public List<FaultRec> faults;
        public List<FaultRec> shadow;
    }
    private class FaultEntry
    {
        public string code;
        public string title;
        public string desc;
        public List<string> causes = new List<string>();
        public List<string> steps = new List<string>();
        public List<string> related = new List<string>();
    }
    private class FuncVar
    {
        public string module;
        public int ci;
        public int count;
    }
    private class MileRow
    {
        public string label;
        public string sgbd;
        public string source;
        public string variante;
        public string hwSig;
        public long km;
        public bool found;
        public bool skipped;
    }
    private class ModId
    {
        public string label;
        public string sgbd;
        public string variante;
        public string hwNr;
        public string swNr;
        public string made;
        public string status;
        public string hwSig;
        public bool confirmed;
    }
    private class ElvEvent
    {
        public string timer;
        public string code;
        public string desc;
    }
    private class ModReport
    {
        public string label;
        public string sgbd;
        public bool responded;
        public bool isAwake;
        public bool sessionAwake;
        public bool wakeBusOnly;
        public string lastWakeReason;
        public int sleepHistoryEmpty;
        public int sleepHistoryUsed;
        public int eventHistoryEmpty;
        public int eventHistoryUsed;
        public int jobsTried;
        public int jobsWithData;
        public int rawLines;
        public List<string> activeSignals = new List<string>();
        /// <summary>
        /// long.MinValue is the starting value, so any real value compared against it is greater.
        /// </summary>
        public long wakeTopT = long.MinValue;
        public List<string> sleepHistoryShown = new List<string>();
        public List<string> eventHistoryShown = new List<string>();
        public List<ElvEvent> elvEvents = new List<ElvEvent>();
        public Dictionary<string, string> counters = new Dictionary<string, string>();
    }
    private class LinkRange { public int start; public int len; public string url; }
    private class StyleRange { public int start; public int len; public string k; }
    private class ApiCmd
    {
        public string name;
        public bool write;
        public Action run;
        public string about;
    }
    private class HistEvent
    {
        public string t, vin, profile, kind, note;
    }
    private class SnapMod
    {
        public string sgbd, label;
        public bool resp;
        public List<string[]> faults = new List<string[]>();
    }
    private class LiveVal
    {
        public string name, val, unit, grp;
        /// <summary>
        /// NaN marks an absent bound; every comparison with NaN is false, so range checks must test
        /// double.IsNaN first.
        /// </summary>
        public double min = double.NaN, max = double.NaN;
        public int pr;
    }

    delegate Boolean WebEnumProc(IntPtr hWnd, IntPtr lp);
}
