// STAND-IN for the diagnostic runtime's .NET wrapper (apiNET32.dll, namespace Ediabas, static class API)
// and for the car's control units behind it. Not the vendor's code: only the members the four parts call.
// It answers jobs from a plain-text simulated car, the file named by the environment variable EDIABAS_CAR:
//
//   # comment                        ; comment
//   [FRM_70]                         a control unit (SGBD name); a repeated section adds to the same unit
//   system: UBATTCURRENT=12600       results of set 0 of every job of this unit (besides OBJECT, JOBNAME, VARIANTE, SAETZE)
//   job ident: VARIANTE=FRM_70 | JOB_STATUS=OKAY     one result set of a job (repeat the line for more sets)
//   job STATUS_X(ARG1;ARG2): ...     a set answered only when the job gets exactly this argument
//   coding 340000: 05 20 ...         coding memory from that address (hex), read by C_C_LESEN, written by C_C_SCHREIBEN
//                                    (C_C_LESEN without an argument reads the unit's first coding line whole;
//                                    a unit with its own "job C_C_LESEN:" line answers with that line instead)
//   fault: F_ORT_NR=0x9CB8 | F_ORT_TEXT=...        one entry of the fault memory, read by FS_LESEN
//   readonly                         the unit's coding memory keeps its bytes: C_C_SCHREIBEN answers OKAY, writes nothing
//
// A value in brackets, [01 02 A0], is binary (format 9); any other value is text (format 6).
// Jobs whose name holds FS_LOESCHEN empty the fault memory; writes and erasures are saved back to the file.
// An unknown control unit or job ends in the error state (apiState 3) with an error text.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Ediabas
{
    public static class API
    {
        const int READY = 1, ERROR = 3;
        const int FORMAT_TEXT = 6, FORMAT_BINARY = 9;

        class Ecu
        {
            public List<KeyValuePair<string, string>> system = new List<KeyValuePair<string, string>>();
            public List<KeyValuePair<string, List<KeyValuePair<string, string>>>> jobs = new List<KeyValuePair<string, List<KeyValuePair<string, string>>>>();
            public List<int> codingLines = new List<int>(), faultLines = new List<int>();
            public bool readOnly;
        }

        static string carFile;
        static List<string> lines;
        static Dictionary<string, Ecu> ecus;
        static int state = READY;
        static string error = "";
        static List<List<KeyValuePair<string, string>>> sets = new List<List<KeyValuePair<string, string>>>();

        public static bool apiInitExt(string ifh, string unit, string app, string reserved)
        {
            carFile = Environment.GetEnvironmentVariable("EDIABAS_CAR");
            if (string.IsNullOrEmpty(carFile) || !File.Exists(carFile))
                return Fail("simulated car not found: set EDIABAS_CAR to its file (" + carFile + ")");
            Load();
            state = READY;
            return true;
        }

        public static void apiEnd() { ecus = null; }

        public static int apiState() { return state; }

        public static string apiErrorText() { return error; }

        public static void apiJob(string ecu, string job, string arg, string results)
        {
            Run(ecu, job, arg ?? "", null);
        }

        public static void apiJobData(string ecu, string job, byte[] data, int len, string results)
        {
            byte[] d = new byte[Math.Min(len, data.Length)];
            Array.Copy(data, d, d.Length);
            Run(ecu, job, "", d);
        }

        public static bool apiResultSets(out ushort count)
        {
            count = (ushort)Math.Max(0, sets.Count - 1);
            return sets.Count > 0;
        }

        public static bool apiResultNumber(out ushort count, ushort set)
        {
            count = set < sets.Count ? (ushort)sets[set].Count : (ushort)0;
            return set < sets.Count;
        }

        public static bool apiResultName(out string name, ushort index, ushort set)
        {
            name = null;
            if (set >= sets.Count || index < 1 || index > sets[set].Count) return false;
            name = sets[set][index - 1].Key;
            return true;
        }

        public static bool apiResultFormat(out int format, string name, ushort set)
        {
            string v;
            format = -1;
            if (!Find(name, set, out v)) return false;
            format = IsBinary(v) ? FORMAT_BINARY : FORMAT_TEXT;
            return true;
        }

        public static bool apiResultText(out string value, string name, ushort set, string format)
        {
            if (!Find(name, set, out value)) return false;
            if (IsBinary(value)) value = value.Trim('[', ']').Trim();
            return true;
        }

        public static bool apiResultBinary(out byte[] data, out ushort len, string name, ushort set)
        {
            string v;
            data = null; len = 0;
            if (!Find(name, set, out v) || !IsBinary(v)) return false;
            data = Bytes(v.Trim('[', ']'));
            len = (ushort)data.Length;
            return true;
        }

        public static bool apiResultLong(out int value, string name, ushort set)
        {
            long l; bool ok = Number(name, set, out l) && l >= int.MinValue && l <= int.MaxValue;
            value = ok ? (int)l : 0;
            return ok;
        }

        public static bool apiResultDWord(out uint value, string name, ushort set)
        {
            long l; bool ok = Number(name, set, out l) && l >= 0 && l <= uint.MaxValue;
            value = ok ? (uint)l : 0;
            return ok;
        }

        // ---- the simulated car ----

        static void Load()
        {
            lines = File.ReadAllLines(carFile).ToList();
            ecus = new Dictionary<string, Ecu>(StringComparer.OrdinalIgnoreCase);
            Ecu cur = null;
            for (int i = 0; i < lines.Count; i++)
            {
                string l = lines[i].Trim();
                if (l.Length == 0 || l[0] == '#' || l[0] == ';') continue;
                if (l[0] == '[') { string name = l.Trim('[', ']').Trim(); if (!ecus.TryGetValue(name, out cur)) ecus[name] = cur = new Ecu(); continue; }
                if (cur != null && l.Equals("readonly", StringComparison.OrdinalIgnoreCase)) { cur.readOnly = true; continue; }
                int colon = l.IndexOf(':');
                if (cur == null || colon < 0) continue;
                string head = l.Substring(0, colon).Trim(), body = l.Substring(colon + 1);
                if (head.Equals("system", StringComparison.OrdinalIgnoreCase)) cur.system.AddRange(Results(body));
                else if (head.StartsWith("job ", StringComparison.OrdinalIgnoreCase))
                    cur.jobs.Add(new KeyValuePair<string, List<KeyValuePair<string, string>>>(head.Substring(4).Trim(), Results(body)));
                else if (head.StartsWith("coding ", StringComparison.OrdinalIgnoreCase)) cur.codingLines.Add(i);
                else if (head.Equals("fault", StringComparison.OrdinalIgnoreCase)) cur.faultLines.Add(i);
            }
        }

        static List<KeyValuePair<string, string>> Results(string body)
        {
            var r = new List<KeyValuePair<string, string>>();
            foreach (string part in body.Split('|'))
            {
                int eq = part.IndexOf('=');
                if (eq > 0) r.Add(new KeyValuePair<string, string>(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()));
            }
            return r;
        }

        static void Run(string ecuName, string job, string arg, byte[] data)
        {
            sets = new List<List<KeyValuePair<string, string>>>();
            state = ERROR;
            if (ecus == null) { Fail("runtime not initialised: call apiInitExt first"); return; }
            Ecu ecu;
            if (!ecus.TryGetValue(ecuName ?? "", out ecu)) { Fail("unknown control unit: " + ecuName); return; }
            string up = (job ?? "").ToUpperInvariant();
            var found = new List<List<KeyValuePair<string, string>>>();
            if ((up == "C_C_LESEN" || up == "C_C_SCHREIBEN") && !ecu.jobs.Any(j => j.Key.Equals(job, StringComparison.OrdinalIgnoreCase)))
            {
                var r = Coding(ecu, up == "C_C_SCHREIBEN", data ?? new byte[0]);
                if (r == null) return;
                found.Add(r);
            }
            else if (up == "FS_LESEN")
                foreach (int i in ecu.faultLines) found.Add(Results(lines[i].Substring(lines[i].IndexOf(':') + 1)));
            else if (up.Contains("FS_LOESCHEN"))
            {
                foreach (int i in ecu.faultLines) lines[i] = null;
                ecu.faultLines.Clear();
                Save();
            }
            else
            {
                var withArg = ecu.jobs.Where(j => j.Key.Equals(job + "(" + arg + ")", StringComparison.OrdinalIgnoreCase)).ToList();
                var plain = ecu.jobs.Where(j => j.Key.Equals(job, StringComparison.OrdinalIgnoreCase)).ToList();
                var pick = withArg.Count > 0 ? withArg : plain;
                if (pick.Count == 0) { Fail("unknown job " + job + " for control unit " + ecuName); return; }
                foreach (var j in pick) found.Add(j.Value);
            }
            if (!found.Any(s => s.Any(p => p.Key.Equals("JOB_STATUS", StringComparison.OrdinalIgnoreCase))))
            {
                if (found.Count == 0) found.Add(new List<KeyValuePair<string, string>>());
                found[found.Count - 1].Add(new KeyValuePair<string, string>("JOB_STATUS", "OKAY"));
            }
            var sys = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("OBJECT", ecuName),
                new KeyValuePair<string, string>("JOBNAME", job),
                new KeyValuePair<string, string>("VARIANTE", ecuName.ToUpperInvariant()),
                new KeyValuePair<string, string>("SAETZE", found.Count.ToString()),
            };
            sys.AddRange(ecu.system);
            sets.Add(sys);
            sets.AddRange(found);
            error = "";
            state = READY;
        }

        // C_C_LESEN / C_C_SCHREIBEN: size in bytes 13-14, address in 17-20 (little-endian), data from byte 21.
        // The reply CODIER_DATEN is the request with the data bytes filled in from the coding memory.
        static List<KeyValuePair<string, string>> Coding(Ecu ecu, bool write, byte[] req)
        {
            if (req.Length == 0 && !write && ecu.codingLines.Count > 0)
            {
                // no argument: answered as a request for the whole first coding line (address and size from the line)
                string l0 = lines[ecu.codingLines[0]];
                int c0 = l0.IndexOf(':'), a0 = Convert.ToInt32(l0.Substring(0, c0).Trim().Substring(7).Trim(), 16), n0 = Bytes(l0.Substring(c0 + 1)).Length;
                req = new byte[22 + n0];
                req[13] = (byte)n0; req[14] = (byte)(n0 >> 8);
                req[17] = (byte)a0; req[18] = (byte)(a0 >> 8); req[19] = (byte)(a0 >> 16); req[20] = (byte)(a0 >> 24);
                req[21 + n0] = 0x03;
            }
            if (req.Length < 22) { Fail("C_C: argument too short (" + req.Length + " bytes)"); return null; }
            int count = req[13] | (req[14] << 8);
            int addr = req[17] | (req[18] << 8) | (req[19] << 16) | (req[20] << 24);
            foreach (int i in ecu.codingLines)
            {
                string l = lines[i];
                int colon = l.IndexOf(':');
                int start = Convert.ToInt32(l.Substring(0, colon).Trim().Substring(7).Trim(), 16);
                byte[] mem = Bytes(l.Substring(colon + 1));
                if (addr < start || addr + count > start + mem.Length) continue;
                if (req.Length < 21 + count) { Fail("C_C: argument holds fewer than " + count + " data bytes"); return null; }
                byte[] reply = (byte[])req.Clone();
                if (write && !ecu.readOnly)
                {
                    Array.Copy(req, 21, mem, addr - start, count);
                    lines[i] = l.Substring(0, colon + 1) + " " + Hex(mem);
                    Save();
                }
                Array.Copy(mem, addr - start, reply, 21, count);
                return new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("CODIER_DATEN", "[" + Hex(reply) + "]"),
                    new KeyValuePair<string, string>("JOB_STATUS", "OKAY"),
                };
            }
            // the unit answers, but has no coding memory at that address
            return new List<KeyValuePair<string, string>> { new KeyValuePair<string, string>("JOB_STATUS", "ERROR_ADDRESS") };
        }

        static void Save()
        {
            lines.RemoveAll(l => l == null);
            File.WriteAllLines(carFile, lines);
            Load();
        }

        static bool Fail(string text) { error = text; state = ERROR; return false; }

        static bool Find(string name, ushort set, out string value)
        {
            value = null;
            if (set >= sets.Count || name == null) return false;
            foreach (var p in sets[set])
                if (p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)) { value = p.Value; return true; }
            return false;
        }

        static bool Number(string name, ushort set, out long value)
        {
            string v;
            value = 0;
            if (!Find(name, set, out v) || IsBinary(v)) return false;
            v = v.Trim();
            if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
                return long.TryParse(v.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
            return long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        static bool IsBinary(string v) { v = v.Trim(); return v.StartsWith("[") && v.EndsWith("]"); }

        static byte[] Bytes(string hex)
        {
            return hex.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(b => Convert.ToByte(b, 16)).ToArray();
        }

        static string Hex(byte[] b)
        {
            var sb = new StringBuilder();
            foreach (byte x in b) sb.Append(x.ToString("X2")).Append(' ');
            return sb.ToString().Trim();
        }
    }
}
