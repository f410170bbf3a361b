// CFaults.cs — look up & delete fault codes for a controller via EDIABAS fs_lesen / fs_loeschen.
// Run:    CFaults <IDENT>          (reads faults)
//         CFaults <IDENT> clear    (also tries to erase)
using System;
using System.IO;
using System.Text;
using System.Threading;

/// <summary>
/// Drives the EDIABAS API from the console against one controller. It prepares the environment and
/// initializes the API, then runs the ident job. With the clear flag it tries several erase jobs.
/// It then reads one coding block through C_C_LESEN and finally lists the fault records from
/// fs_lesen. Job, RT and Bin all work on the API's most recent job, so results must be read right
/// after their job and before the next one starts.
/// </summary>
class CFaults
{
    const string WRAP = @"C:\EDIABAS\Bin\NET\4.0\apiNET32.dll";

    /// <summary>
    /// The resolver sends both wrapper names to the fixed path, and the environment is set before
    /// Run so that all of it is in place at the first API call; any exception from Run is printed
    /// with an "EX: " prefix.
    /// </summary>
    static void Main(string[] args)
    {
        // Redirect to the x86 wrapper
        AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            (e.Name.StartsWith("apiNET32") || e.Name.StartsWith("apiNET432"))
                ? System.Reflection.Assembly.LoadFile(WRAP) : null;
        Environment.SetEnvironmentVariable("PATH", @"C:\EDIABAS\Bin;" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("EDIABAS", @"C:\EDIABAS");
        try { Directory.SetCurrentDirectory(@"C:\EDIABAS\Bin"); } catch { }
        try { Run(args); }
        catch (Exception ex) { Console.WriteLine("EX: " + ex.Message); }
    }

    static void Run(string[] a)
    {
        // Without arguments the controller defaults to FRM_70.
        string ident = a.Length > 0 ? a[0] : "FRM_70";
        // Any argument turns on clearing once its leading dashes are stripped and its case is
        // ignored, if it reads "clear" or "c"; for example "--Clear".
        bool clear = false;
        // clear flag can be any argument
        foreach (var arg in a) { var t = (arg ?? "").TrimStart('-').ToLowerInvariant(); if (t == "clear" || t == "c") { clear = true; break; } }

        bool ok = Ediabas.API.apiInitExt("", "", "CFAULTS", "");
        Console.WriteLine("init=" + ok + (ok ? "" : "  err=" + Ediabas.API.apiErrorText()));
        if (!ok) return;

        bool idOk = Job(ident, "ident");
        Console.WriteLine("ident " + ident + ": " + (idOk ? "OK" : "FAIL " + Ediabas.API.apiErrorText()));

        if (clear)
        {
            // Try each erase job until one succeeds.
            string[] cands = { "FS_LOESCHEN", "STEUERN_FS_LOESCHEN", "FS_LOESCHEN_ALLE", "fs_loeschen" };
            bool done = false;
            foreach (var c in cands)
            {
                // The first candidate whose job ends in state 1 stops the loop, so later
                // candidates are not tried.
                if (Job(ident, c)) { Console.WriteLine("СТЕРТО заданием " + c); done = true; break; }
            }
            if (!done) Console.WriteLine("стереть не удалось (ни одно задание очистки не сработало): " + Ediabas.API.apiErrorText());
            Thread.Sleep(500);
        }

        // C_C_LESEN — block 3400: word_cnt=16, addr=0x340000
        {
            int addr = 0x340000; int wc = 16;
            // With wc=16 the buffer is 38 bytes. The word count goes little-endian into bytes
            // 13–14 as 10 00, and the address into bytes 17–20 as 00 00 34 00. Bytes 21–36 are
            // filled with FF, and 3 is placed last at index 37.
            byte[] pb = new byte[22 + wc];
            pb[0] = 1; pb[1] = 1; pb[2] = 1; pb[3] = 1;
            pb[13] = (byte)(wc & 0xFF); pb[14] = (byte)((wc >> 8) & 0xFF);
            pb[17] = (byte)(addr & 0xFF); pb[18] = (byte)((addr >> 8) & 0xFF);
            pb[19] = (byte)((addr >> 16) & 0xFF); pb[20] = (byte)((addr >> 24) & 0xFF);
            for (int i = 0; i < wc; i++) pb[21 + i] = 0xFF;
            pb[21 + wc] = 3;
            Ediabas.API.apiJobData(ident, "C_C_LESEN", pb, pb.Length, "");
            // This waits at most about 3000 polls of 5 ms and does not check the final state; a
            // missing result shows up as a null from Bin.
            int wt = 0; while (Ediabas.API.apiState() == 0 && wt++ < 3000) Thread.Sleep(5);
            byte[] bo = Bin("CODIER_DATEN");
            // The block is the wc bytes from offset 21 of the returned data, and its first and
            // second four bytes are also printed separately.
            if (bo != null && bo.Length >= 22 + wc)
            {
                byte[] blk = new byte[wc];
                Array.Copy(bo, 21, blk, 0, wc);
                Console.WriteLine("БЛОК 3400 СЕЙЧАС: " + Hex(blk, wc) + "   (хол " + Hex(blk, 4) + " / гор " + Hex(blk, 4, 4) + ")");
            }
            else Console.WriteLine("блок 3400: не прочитался");
        }

        Console.WriteLine("\n=== FS_LESEN " + ident + " ===");
        bool s = Job(ident, "fs_lesen");
        Console.WriteLine("fs_lesen state=" + (s ? "OK" : "нет ответа " + Ediabas.API.apiErrorText()));

        ushort rs;
        // apiEnd must still be called on this early return.
        if (!Ediabas.API.apiResultSets(out rs)) { Console.WriteLine("нет наборов результатов"); Ediabas.API.apiEnd(); return; }
        Console.WriteLine("наборов: " + rs);
        int n = 0;
        // Sets are read from 1 to rs, and a set whose name and text are both blank is skipped and
        // not counted.
        for (ushort i = 1; i <= rs; i++)
        {
            string name = RT("F_ORT_NR", i), text = RT("F_ORT_TEXT", i), uw = RT("F_UW_TEXT", i), cnt = RT("F_ANZ_TEXT", i);
            if (text.Trim().Length == 0 && name.Trim().Length == 0) continue;
            n++;
            Console.WriteLine("  [" + i + "] " + name + " — " + text + (cnt.Length > 0 ? "  (счётчик " + cnt + ")" : "") + (uw.Length > 0 ? "  {" + uw + "}" : ""));
        }
        if (n == 0) Console.WriteLine("  ошибок нет (память чистая)");
        Console.WriteLine("ИТОГО ошибок: " + n);
        Ediabas.API.apiEnd();
    }

    /// <summary>
    /// The job is polled every 5 ms for up to 4000 rounds while the state is 0; a timeout or any
    /// final state other than 1 returns false.
    /// </summary>
    static bool Job(string id, string jn)
    {
        Ediabas.API.apiJob(id, jn, "", "");
        int w = 0; while (Ediabas.API.apiState() == 0 && w++ < 4000) Thread.Sleep(5);
        return Ediabas.API.apiState() == 1;
    }
    /// <summary>
    /// Returns the trimmed text, or an empty string when the read fails or gives null.
    /// </summary>
    static string RT(string n, ushort s) { string v; return Ediabas.API.apiResultText(out v, n, s, "") ? (v ?? "").Trim() : ""; }

    static byte[] Bin(string n)
    {
        ushort rs;
        if (!Ediabas.API.apiResultSets(out rs)) return null;
        byte[] o = null; ushort l = 0;
        // Sets 0 through rs are scanned, and a copy of the first non-empty binary result, cut to
        // length l, is returned; an exception on one set only skips that set.
        for (ushort s = 0; s <= rs; s++)
        {
            try { if (Ediabas.API.apiResultBinary(out o, out l, n, s) && l > 0) { var b = new byte[l]; Array.Copy(o, b, l); return b; } }
            catch { }
        }
        return null;
    }
    static string Hex(byte[] b, int n) { return Hex(b, n, 0); }
    static string Hex(byte[] b, int n, int off)
    {
        var sb = new StringBuilder();
        // Prints up to n bytes from off as uppercase hex, stopping at the end of the array; {0x0A,
        // 0xFF} gives "0A FF".
        for (int i = off; i < off + n && i < b.Length; i++) sb.Append(b[i].ToString("X2")).Append(' ');
        return sb.ToString().Trim();
    }
}
