/*
 * Reads a block of bytes from a diagnostic ECU through the EDIABAS .NET API and prints it as hex.
 * Main points assembly loading, PATH and the working directory at a fixed EDIABAS install, then
 * calls Run. Run opens the API, runs an "ident" job, then sends a hand-built binary request to
 * "C_C_LESEN". It pulls the CODIER_DATEN binary result from the reply, or dumps every result if
 * that is absent, and always calls apiEnd once the API has opened.
 */
using System;
using System.Threading;

class CRead
{
    const string WRAP = @"C:\EDIABAS\Bin\NET\4.0\apiNET32.dll";
    static void Main(string[] args)
    {
        // Only requests whose names start with apiNET32 or apiNET432 go to the fixed DLL;
        // returning null leaves other assemblies to fail as normal.
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) => e.Name.StartsWith("apiNET32") || e.Name.StartsWith("apiNET432")
            ? System.Reflection.Assembly.LoadFile(WRAP) : null;
        Environment.SetEnvironmentVariable("PATH", @"C:\EDIABAS\Bin;" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("EDIABAS", @"C:\EDIABAS");
        // A failure to change directory is ignored; the job still runs.
        try { System.IO.Directory.SetCurrentDirectory(@"C:\EDIABAS\Bin"); } catch { }
        // Any exception from Run, including bad arguments, is printed with an "EX: " prefix
        // instead of ending the process.
        try { Run(args); } catch (Exception ex) { Console.WriteLine("EX: " + ex.Message); }
    }

    static void Run(string[] a)
    {
        string ecu = a.Length > 0 ? a[0] : "FRM_70";
        // The address is parsed as hex and the count as decimal, so "340000 16" means 0x340000 and
        // 16 bytes.
        int ramAddr = a.Length > 1 ? Convert.ToInt32(a[1], 16) : 0x340000;
        int count = a.Length > 2 ? int.Parse(a[2]) : 16;

        bool ok = Ediabas.API.apiInitExt("", "", "CREAD", "");
        Console.WriteLine("init=" + ok + (ok ? "" : "  err=" + Ediabas.API.apiErrorText()));
        if (!ok) return;
        Console.WriteLine("ident " + ecu + ": " + (Job(ecu, "ident") ? "OK var=" + RT("VARIANTE", 0) : "FAIL " + Ediabas.API.apiErrorText()));

        // Layout: bytes 0-3 are 1, bytes 13-14 hold the count low byte first, bytes 17-20 the
        // address low byte first, then count 0xFF bytes and a final 0x03. With the defaults the
        // array is 38 bytes, job[13]=0x10 and job[19]=0x34.
        byte[] job = new byte[22 + count];
        job[0] = 1; job[1] = 1; job[2] = 1; job[3] = 1;
        job[13] = (byte)(count & 0xFF); job[14] = (byte)((count >> 8) & 0xFF);
        job[17] = (byte)(ramAddr & 0xFF);
        job[18] = (byte)((ramAddr >> 8) & 0xFF);
        job[19] = (byte)((ramAddr >> 16) & 0xFF);
        job[20] = (byte)((ramAddr >> 24) & 0xFF);
        for (int i = 0; i < count; i++) job[21 + i] = 0xFF;
        job[21 + count] = 0x03;
        Ediabas.API.apiJobData(ecu, "C_C_LESEN", job, job.Length, "");
        // Waits while apiState is 0, for at most about 3000 × 5 ms; the state is printed rather
        // than checked.
        int t = 0; while (Ediabas.API.apiState() == 0 && t++ < 3000) Thread.Sleep(5);
        Console.WriteLine("C_C_LESEN @" + ramAddr.ToString("X6") + " count=" + count
            + " state=" + Ediabas.API.apiState() + " JOB_STATUS=" + RT("JOB_STATUS", 1));

        byte[] cd = Bin("CODIER_DATEN");
        if (cd == null)
        {
            Console.WriteLine("CODIER_DATEN нет. Все результаты:");
            Dump();
            Ediabas.API.apiEnd();
            return;
        }
        Console.WriteLine("CODIER_DATEN raw (" + cd.Length + "): " + Hex(cd, cd.Length));
        // The data sits at offset 21, where the request put its fill bytes, so a reply shorter
        // than the request is shown only raw.
        if (cd.Length >= 22 + count)
        {
            byte[] data = new byte[count];
            Array.Copy(cd, 21, data, 0, count);
            Console.WriteLine("ДАННЫЕ (" + count + "): " + Hex(data, count));
            Console.WriteLine("  холодные (0-3): " + Hex(data, 4, 0) + "   горячие (4-7): " + Hex(data, 4, 4));
        }
        Ediabas.API.apiEnd();
    }

    static bool Job(string e, string j)
    {
        Ediabas.API.apiJob(e, j, "", "");
        int t = 0; while (Ediabas.API.apiState() == 0 && t++ < 3000) Thread.Sleep(5);
        // Success means state 1 after the wait; a timeout or any other state returns false.
        return Ediabas.API.apiState() == 1;
    }
    /// <summary>
    /// Returns an empty string when the result is missing or null.
    /// </summary>
    static string RT(string n, ushort s) { string v; return Ediabas.API.apiResultText(out v, n, s, "") ? (v ?? "") : ""; }

    static byte[] Bin(string name, int set = -1)
    {
        ushort n;
        if (!Ediabas.API.apiResultSets(out n)) return null;
        byte[] b = null; ushort l = 0;
        // Loop runs to n inclusive so set 0 is checked as well as sets 1 to n; the first set with
        // a non-empty binary wins. A given set is the only one looked at.
        for (ushort i = 0; i <= n; i++)
        {
            if (set >= 0 && i != set) continue;
            try
            {
                if (Ediabas.API.apiResultBinary(out b, out l, name, i) && l > 0)
                {
                    byte[] o = new byte[l]; Array.Copy(b, o, l); return o;
                }
            }
            catch { }
        }
        return null;
    }

    static void Dump()
    {
        ushort n; if (!Ediabas.API.apiResultSets(out n)) return;
        ushort cnt = 0;
        string nm = null;
        for (ushort i = 0; i <= n; i++)
        {
            if (!Ediabas.API.apiResultNumber(out cnt, i)) continue;
            // Result names are indexed from 1, sets from 0.
            for (ushort j = 1; j <= cnt; j++)
            {
                if (!Ediabas.API.apiResultName(out nm, j, i)) continue;
                byte[] b = Bin(nm, i);
                Console.WriteLine("  set" + i + " " + nm + (b != null ? " bin[" + b.Length + "]" : " = " + RT(nm, i)));
            }
        }
    }

    static string Hex(byte[] b, int n) { return Hex(b, n, 0); }
    static string Hex(byte[] b, int n, int off)
    {
        var sb = new System.Text.StringBuilder();
        // Stops at the array end, so a short array or large offset yields fewer bytes or an empty
        // string.
        for (int i = off; i < off + n && i < b.Length; i++) sb.Append(b[i].ToString("X2")).Append(' ');
        return sb.ToString().Trim();
    }
}
