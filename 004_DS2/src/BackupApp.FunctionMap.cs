/*
 * Restores a module's coding from a saved .cod file, compares two .cod files byte by byte, decodes
 * coding bytes through a loaded function map, unpacks the embedded data bases and reads
 * particulate filter values from the engine module. Module work follows one pattern: JobOk runs a
 * job, and the result sets are then read through the Ediabas.API result calls. The restore runs a
 * fixed chain of guards (file, link, voltage, VIN, confirmation, fresh backup, length) before
 * writing, then verifies by reading back and calls RestoreBytes on failure. LoadCodeMap fills
 * mapBlks, mapFns and mapName, which ShowDecoded then reads, and PackLines fills _pack on first
 * use under _packLock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// === Кодировка модуля: откат из .cod, сравнение бэкапов, карта ModuleFunctions.txt ===
// Бэкап «КОДИРОВКА ДО» пишется только перед записью.
partial class BackupApp
{
    /// <summary>
    /// Runs _JOBS on the module and logs the job names that look coding-related. It only logs and
    /// returns nothing, and an exception is logged rather than passed to the caller.
    /// </summary>
    void LogCodingJobs(string sgbd)
    {
        try
        {
            if (!JobOk(sgbd, "_JOBS")) { FLog("_JOBS не прошёл для " + sgbd + ": " + SafeErr()); return; }
            ushort rs; Ediabas.API.apiResultSets(out rs);
            List<string> codJ = new List<string>();
            // The loop reads sets 1 to rs, so set 0 is never read here.
            for (ushort i = 1; i <= rs; i++)
            {
                string j;
                if (!Ediabas.API.apiResultText(out j, "JOBNAME", i, "")) continue;
                string ju = j.ToUpper();
                // The substring filter is broad: "CD" alone also covers "CD_", and a name like
                // C_C_LESEN matches through "C_C" and "C_".
                if (ju.Contains("COD") || ju.Contains("C_C") || ju.Contains("CODIER") ||
                    ju.Contains("CD_") || ju.StartsWith("C_") || ju.Contains("CPS") || ju.Contains("CD"))
                    codJ.Add(j.Trim());
            }
            FLog("Coding-job'ы " + sgbd + " (" + codJ.Count + "): " + (codJ.Count == 0 ? "(нет)" : string.Join(", ", codJ.ToArray())));
        }
        catch (Exception ex) { FLog("LogCodingJobs искл: " + ex.Message); }
    }

    // ---------- Откат кодировки из .cod (требует >=13 В: запись с низким напряжением = кирпич) ----------
    void DoCodeWrite()
    {
        // Every exit from this method calls EndBusy, so any new early return must do the same.
        Meta m = ParseCod(codeWriteFile);
        string sgbd = m.Get("SGBD");
        string fvin = m.Get("VIN");
        byte[] data;
        // A damaged HEX field makes FromHex throw, and the restore ends before any module access.
        try { data = FromHex(m.Get("HEX")); }
        catch { Log("[Откат] файл повреждён."); EndBusy(); return; }
        Log("=== ОТКАТ " + sgbd + " (" + data.Length + " байт) ===");
        // The ident job serves as a link check, and it runs before the voltage check and any
        // dialog.
        if (!JobOk(sgbd, "ident")) { Log("  нет связи с блоком — отмена."); EndBusy(); return; }
        // A negative value means the voltage could not be measured and is shown as "?".
        double v = CurrentVolt();
        string vs = v < 0 ? "?" : v.ToString("0.0");
        // A measured voltage below 13.0 blocks the write outright. For example 12.6 V stops here,
        // while -1 goes on to the dialog below.
        if (v >= 0 && v < 13.0) { Log("  напряжение " + vs + " В < 13 В — ЗАПИСЬ ЗАБЛОКИРОВАНА. Подключите зарядное."); EndBusy(); return; }
        if (v < 0) { if (Ask("Не удалось измерить напряжение этим кабелем.\nУбедитесь, что подключено ЗАРЯДНОЕ устройство (>=13 В) и АКБ заряжен.\nПродолжить запись?", "Напряжение неизвестно") != DialogResult.Yes) { Log("  отменено (напряжение неизвестно)."); EndBusy(); return; } }
        // The VIN is checked only when the car's VIN is known and the file has one, and the
        // comparison ignores case. A mismatch asks the user and does not block.
        if (vin != null && fvin.Length > 0 && !string.Equals(fvin, vin, StringComparison.OrdinalIgnoreCase))
        {
            if (Ask("VIN/номер кузова в файле (" + fvin + ") не совпадает с авто (" + vin + ").\nВсё равно записать?", "Несовпадение VIN") != DialogResult.Yes) { Log("  отменено (VIN)."); EndBusy(); return; }
        }
        if (Ask("Записать кодировку в " + sgbd + "?\nПеред записью будет сделан бэкап текущей. Напряжение " + vs + " В.", "Подтверждение записи") != DialogResult.Yes) { Log("  отменено."); EndBusy(); return; }

        // Бэкап текущей: без него не пишем.
        string field;
        // The read job runs first and CaptureCoding follows it. If either fails, nothing has been
        // written yet.
        if (!JobOk(sgbd, "C_C_LESEN")) { Log("  не удалось прочитать текущую кодировку — запись отменена."); EndBusy(); return; }
        byte[] cur = CaptureCoding(out field);
        if (cur == null) { Log("  кодировка не считалась — запись отменена."); EndBusy(); return; }
        // The file must be exactly as long as the module's current coding. For example, a 256-byte
        // file against 255 bytes in the module cancels the write.
        if (data.Length != cur.Length) { Log("  длина файла " + data.Length + " != длины в блоке " + cur.Length + " байт — запись отменена (неверный/повреждённый .cod)."); EndBusy(); return; }
        // The backup name is the VIN (or "novin"), the SGBD, BEFORE and a timestamp to the minute.
        // Two backups of one module within the same minute get the same path.
        string backupP = Path.Combine(CodeRoot(), (vin ?? "novin") + "_" + sgbd + "_BEFORE_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".cod");
        // The write goes ahead only if the backup reached the disk.
        if (!SaveCod(sgbd, sgbd, field, cur, backupP)) { Log("  ✕ бэкап НЕ ЗАПИСАЛСЯ на диск — запись отменена (без бэкапа не пишем)."); EndBusy(); return; }
        Log("  бэкап перед записью: " + Path.GetFileName(backupP));

        string wj = CodingWriteJob(sgbd);
        // CodingWriteJob returns null when the module has no coding write job.
        if (wj == null) { Log("  у " + sgbd + " нет задания записи кодировки — запись отменена."); EndBusy(); return; }
        Log("  пишу " + wj + " ...");
        int w;
        // The job is started with the file bytes, and apiState is polled every 5 ms while it stays
        // 0, for at most 6000 polls (about 30 s). A timeout leaves the state at 0, which fails the
        // check below.
        try { Ediabas.API.apiJobData(sgbd, wj, data, data.Length, ""); w = 0; while (Ediabas.API.apiState() == 0 && w++ < 6000) Thread.Sleep(5); }
        catch (Exception ex) { Log("  ошибка записи: " + ex.Message + " — ВОССТАНАВЛИВАЮ из бэкапа..."); RestoreBytes(sgbd, cur); EndBusy(); return; }
        // Only state 1 counts as a finished write. Any other state restores the bytes captured
        // before the write.
        if (Ediabas.API.apiState() != 1) { Log("  ЗАПИСЬ НЕ ПОДТВЕРЖДЕНА: " + Ediabas.API.apiErrorText() + " — ВОССТАНАВЛИВАЮ из бэкапа..."); RestoreBytes(sgbd, cur); EndBusy(); return; }
        Thread.Sleep(300);

        // okV becomes true only when a fresh read-back equals the written bytes byte for byte.
        bool okV = false;
        if (JobOk(sgbd, "C_C_LESEN"))
        {
            string sk; byte[] rd = CaptureCoding(out sk);
            bool eq = rd != null && rd.Length == data.Length;
            if (eq) for (int i = 0; i < data.Length; i++) if (rd[i] != data[i]) { eq = false; break; }
            okV = eq;
            if (eq) Log("  ✓ ПРОВЕРКА ОК: кодировка совпала с записанной.");
            else
            {
                Log("  (!)ПРОВЕРКА НЕ ПРОШЛА — прочитанное != записанному. ВОССТАНАВЛИВАЮ из бэкапа...");
                RestoreBytes(sgbd, cur);
            }
        }
        else Log("  ✕ не удалось перечитать для проверки — состояние блока НЕИЗВЕСТНО! Бэкап для отката: " + Path.GetFileName(backupP));
        if (okV) { Log("=== Откат завершён ОК ==="); HistoryAdd("codewrite", sgbd + " · " + data.Length + " байт · OK"); }
        else { Log("=== Откат завершён С ОШИБКОЙ ПРОВЕРКИ — см. выше ==="); HistoryAdd("codewrite", sgbd + " · " + data.Length + " байт · FAIL"); }
        EndBusy();
    }

    // ---------- Сравнение с бэкапом ----------
    void CompareTwoCodFiles()
    {
        // Cancelling either file dialog ends the compare without a message.
        string f1 = PickCod("Файл 1 (например — старый бэкап)");
        if (f1 == null) return;
        string f2 = PickCod("Файл 2 (например — текущий бэкап)");
        if (f2 == null) return;
        try
        {
            // A parse or hex error in either file goes to the message box below and writes no
            // history entry.
            Meta m1 = ParseCod(f1), m2 = ParseCod(f2);
            string s1 = m1.Get("SGBD"), s2 = m2.Get("SGBD");
            byte[] d1 = FromHex(m1.Get("HEX")), d2 = FromHex(m2.Get("HEX"));
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("СРАВНЕНИЕ КОДИРОВКИ " + DateTime.Now);
            sb.AppendLine("Файл 1: " + Path.GetFileName(f1) + "  SGBD=" + s1 + "  VIN=" + m1.Get("VIN") + "  " + d1.Length + " байт");
            sb.AppendLine("Файл 2: " + Path.GetFileName(f2) + "  SGBD=" + s2 + "  VIN=" + m2.Get("VIN") + "  " + d2.Length + " байт");
            // Files from different SGBDs only get a warning, and the byte compare still runs.
            if (!string.Equals(s1, s2, StringComparison.OrdinalIgnoreCase)) sb.AppendLine("(!)ВНИМАНИЕ: файлы от РАЗНЫХ блоков (" + s1 + " vs " + s2 + ")");
            // Different lengths end the compare after showing the header, with no history entry.
            if (d1.Length != d2.Length) { sb.AppendLine("Длины различаются — побайтовое сравнение невозможно."); ShowText(sb.ToString(), "Сравнение кодировки"); return; }
            int diff = 0; sb.AppendLine(); sb.AppendLine("Изменённые байты:");
            for (int i = 0; i < d1.Length; i++) if (d1[i] != d2[i])
            {
                // The offset is shown in decimal and in hex. For example, i = 18 with 0A in file 1
                // and 0B in file 2 prints "[  18 / 0x0012]   0A -> 0B".
                sb.AppendLine("   [" + i.ToString().PadLeft(4) + " / 0x" + i.ToString("X4") + "]   " + d1[i].ToString("X2") + " -> " + d2[i].ToString("X2"));
                diff++;
            }
            if (diff == 0) sb.AppendLine("   нет — файлы идентичны"); else sb.AppendLine();
            sb.AppendLine("Всего различий: " + diff + " байт");
            ShowText(sb.ToString(), "Сравнение кодировки (" + diff + " различий)");
            HistoryAdd("compare", Path.GetFileName(f1) + " <-> " + Path.GetFileName(f2) + " : " + diff + " различий");
        }
        catch (Exception ex) { MessageBox.Show(this, "Не удалось сравнить: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    // ---------- Кодирование по ModuleFunctions.txt ----------
    // Формат карты: строка блока — имя и «адрес (длина)»; строка функции — то же плюс
    // байт маски (hex) и описание; строки значений (с отступом) — имя и байт или байты через запятую.
    static string[] Cols(string line)
    {
        // Columns are split on runs of two or more spaces, and single spaces stay inside a column.
        // For example, "ABC  003000 (10)  FF" gives "ABC", "003000 (10)" and "FF".
        List<string> r = new List<string>(); StringBuilder sb = new StringBuilder();
        int i = 0;
        while (i < line.Length)
        {
            if (line[i] == ' ' && i + 1 < line.Length && line[i + 1] == ' ')
            {
                // Leading double spaces add no empty column, because nothing has been collected
                // yet.
                if (sb.Length > 0) { r.Add(sb.ToString()); sb.Length = 0; }
                while (i < line.Length && line[i] == ' ') i++;
                continue;
            }
            sb.Append(line[i]); i++;
        }
        if (sb.Length > 0) r.Add(sb.ToString());
        return r.ToArray();
    }
    static bool IsHexByte(string s)
    {
        // Accepts one or two hex digits in either case. An empty string is rejected.
        if (s.Length < 1 || s.Length > 2) return false;
        foreach (char c in s) if ("0123456789ABCDEFabcdef".IndexOf(c) < 0) return false;
        return true;
    }
    static bool ParseAddrLen(string s, out int addr, out int len)
    {
        // The address is the hex text before the first space and must be at least 6 characters
        // long. The length is hex inside parentheses. For example, "003000 (10)" gives addr 0x3000
        // (12288) and len 0x10 (16), and callers use these only when the method returns true.
        addr = len = 0;
        int p = s.IndexOf(' ');
        if (p < 0) return false;
        string a = s.Substring(0, p).Trim();
        string l = s.Substring(p).Trim();
        if (a.Length < 6 || !l.StartsWith("(") || !l.EndsWith(")")) return false;
        try { addr = Convert.ToInt32(a, 16); len = Convert.ToInt32(l.Substring(1, l.Length - 2), 16); }
        catch { return false; }
        return true;
    }

    int LoadCodeMap(string path)
    {
        // Each call replaces the whole map and returns the number of function lines loaded.
        mapBlks = new List<CBlk>(); mapFns = new List<CFn>();
        mapName = Path.GetFileName(path);
        CBlk cb = null; CFn cf = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            if (raw.Trim().Length == 0) continue;
            // Indentation is taken from the raw line before trimming. Unindented lines are blocks
            // or functions, and indented lines are values of the most recent function.
            bool ind = raw[0] == ' ' || raw[0] == '\t';
            string ln = raw.Trim();
            if (ln.StartsWith("---") || ln.StartsWith("SIGNATURE") || ln.StartsWith("=")) continue;
            string[] c = Cols(ln); if (c.Length == 0) continue;
            if (!ind)
            {
                // An unindented line without a valid address column clears cf, so the value lines
                // after it are dropped.
                if (c.Length < 2) { cf = null; continue; }
                int a, l;
                if (!ParseAddrLen(c[1], out a, out l)) { cf = null; continue; }
                // A hex byte in the third column marks a function line, and any other unindented
                // line with an address is a block.
                if (c.Length >= 3 && IsHexByte(c[2]))
                {
                    CFn f = new CFn(); f.name = c[0]; f.addr = a; f.len = l; f.mask = Convert.ToInt32(c[2], 16); f.desc = c.Length > 3 ? c[3] : "";
                    // The block is looked up among the blocks loaded so far, so a block line must
                    // come before its functions.
                    f.blk = FindMapBlk(a);
                    mapFns.Add(f); cf = f;
                    // The first function in the current block whose name contains CSUM or
                    // PRUEFSUMME sets csum, as an offset from the block base. This happens only
                    // while csum is still negative.
                    if (cb != null && cb.csum < 0 && (c[0].ToUpper().Contains("CSUM") || c[0].ToUpper().Contains("PRUEFSUMME"))) cb.csum = a - cb.bas;
                }
                else
                {
                    // A new block clears cf, so indented lines are ignored until the next function
                    // line.
                    CBlk b = new CBlk(); b.name = c[0]; b.bas = a; b.len = l; mapBlks.Add(b); cb = b; cf = null;
                }
                continue;
            }
            if (cf != null && c.Length >= 3)
            {
                string vh = c[2];
                // In a value line, the third column holds the byte or bytes and the fifth column
                // the condition.
                CVal v = new CVal(); v.name = c[0]; v.cond = c.Length > 4 ? c[4] : "";
                // A comma list gives a multi-byte value, and a single hex byte gives a masked
                // value. Anything else skips the line.
                if (vh.IndexOf(',') >= 0) { byte[] mb = ParseHexBytes(vh); if (mb == null) continue; v.mb = mb; }
                else { if (!IsHexByte(vh)) continue; v.masked = Convert.ToInt32(vh, 16); }
                cf.vals.Add(v);
            }
        }
        return mapFns.Count;
    }
    CBlk FindMapBlk(int addr)
    {
        // When blocks overlap, the innermost one wins (the one with the highest base). For
        // example, blocks at 0x3000 (len 0x100) and 0x3040 (len 0x20) with addr 0x3045 give the
        // 0x3040 block. Null is returned when no block contains the address.
        CBlk best = null;
        foreach (CBlk b in mapBlks)
            if (addr >= b.bas && addr < b.bas + b.len && (best == null || b.bas > best.bas)) best = b;
        return best;
    }
    void ShowDecoded(string sgbd)
    {
        StringBuilder sb = new StringBuilder("РАСШИФРОВКА по карте " + mapName + "\r\n\r\n");
        int n = 0;
        foreach (CBlk b in mapBlks)
        {
            // A block that cannot be read is skipped without a message.
            byte[] raw = ReadCodingRange(sgbd, b.bas, b.len);
            if (raw == null) continue;
            StringBuilder part = new StringBuilder();
            bool any = false;
            foreach (CFn f in mapFns)
            {
                // Functions are matched to blocks by reference, through the blk set by FindMapBlk
                // while loading.
                if (!ReferenceEquals(f.blk, b)) continue;
                int off = f.addr - b.bas;
                // A single-byte function needs one byte in range. For example, off 0x1F is
                // accepted with a 32-byte raw.
                if (off < 0 || off + (f.len <= 1 ? 1 : f.len) > raw.Length) continue;
                part.Append("   " + f.name.PadRight(28) + " = " + DecodeCur(f, raw, off) + "\r\n");
                any = true;
            }
            // A block with no function in range is left out of the output and does not count
            // toward n.
            if (!any) continue;
            sb.Append("== " + b.name + " @" + b.bas.ToString("X6") + " ==  " + Hex(raw) + "\r\n" + part.ToString() + "\r\n");
            n++;
        }
        if (n == 0) sb.Append("(ни один блок карты не прочитался — проверь связь и что карта именно от этого модуля)");
        Ui(delegate { txtHex.Text = sb.ToString(); });
        FLog("ShowDecoded: показано блоков " + n);
    }
    void PickCodeMap()
    {
        using (OpenFileDialog dd = new OpenFileDialog())
        {
            dd.Title = "Карта функций NcsDummy (…-ModuleFunctions.txt)";
            dd.Filter = "ModuleFunctions (*.txt)|*.txt|Все файлы|*.*";
            // A failure to set the start folder is ignored, and the dialog still opens.
            try { dd.InitialDirectory = @"C:\NCSEXPER\WORK"; } catch { }
            if (dd.ShowDialog(this) == DialogResult.OK)
            {
                try
                {
                    // If loading throws, mapBlks and mapFns may already be replaced or partly
                    // filled, while the label shows the error.
                    int n = LoadCodeMap(dd.FileName);
                    lblCodeMap.Text = "карта: " + mapName + " (" + n + " функций) — жми СЧИТАТЬ";
                    Log("Загружена карта " + mapName + ", функций " + n);
                }
                catch (Exception ex)
                {
                    Log("Карта не загрузилась: " + ex.Message);
                    lblCodeMap.Text = "ошибка загрузки карты";
                }
            }
        }
    }
    static string HexInline(byte[] b)
    {
        if (b == null) return "";
        // For example, bytes 0A and FF become "0A FF". Null gives an empty string.
        return BitConverter.ToString(b).Replace("-", " ");
    }
    static bool ByteEq(byte[] a, byte[] b)
    {
        // Null on either side gives false, even when both are null.
        if (a == null || b == null || a.Length != b.Length) return false;
        for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
        return true;
    }
    static byte[] ParseHexBytes(string s)
    {
        try
        {
            // For example, "01, 2A,ff" gives 01 2A FF. An empty piece such as in "01,,02" makes
            // the whole result null.
            string[] p = s.Split(',');
            byte[] r = new byte[p.Length];
            for (int i = 0; i < p.Length; i++)
            {
                string t = p[i].Trim();
                if (!IsHexByte(t)) return null;
                r[i] = Convert.ToByte(t, 16);
            }
            return r;
        }
        catch { return null; }
    }
    static bool ApplyMapEdit(byte[] mod, int off, CFn f, CVal v)
    {
        if (f.len <= 1)
        {
            if (off < 0 || off >= mod.Length) return false;
            // Bits outside the mask are kept and bits inside come from the value. For example,
            // 0xA5 with mask 0x0C and value 0x08: 0xA5 & 0xF3 = 0xA1, then 0xA1 | 0x08 = 0xA9.
            mod[off] = (byte)((mod[off] & ~f.mask & 0xFF) | (v.masked & f.mask));
            return true;
        }
        // A multi-byte value replaces the whole field and must be exactly f.len bytes long.
        if (v.mb == null || v.mb.Length != f.len || off < 0 || off + f.len > mod.Length) return false;
        for (int i = 0; i < f.len; i++) mod[off + i] = v.mb[i];
        return true;
    }
    static bool VerifyMapEdit(byte[] re, int off, CFn f, CVal v)
    {
        // For single bytes, only the masked bits are compared, so changes outside the mask do not
        // fail the check.
        if (f.len <= 1) return off >= 0 && off < re.Length && (re[off] & f.mask) == (v.masked & f.mask);
        if (v.mb == null || v.mb.Length != f.len || off < 0 || off + f.len > re.Length) return false;
        for (int i = 0; i < f.len; i++) if (re[off + i] != v.mb[i]) return false;
        return true;
    }
    static string DecodeCur(CFn f, byte[] cur, int off)
    {
        // The caller must ensure off is in range. DecodeCur does no bounds check of its own.
        if (f.len <= 1)
        {
            int cv = cur[off] & f.mask;
            string nm = null;
            // Only single-byte values are considered, and the first value whose masked bits match
            // wins. If none match, MAP_OTHER is shown with the masked hex value.
            foreach (CVal v in f.vals) if (v.mb == null && (v.masked & f.mask) == cv) { nm = v.name; break; }
            return (nm ?? MAP_OTHER) + "  (" + cv.ToString("X2") + ")";
        }
        else
        {
            byte[] cb = new byte[f.len]; Array.Copy(cur, off, cb, 0, f.len);
            string nm = null;
            // Multi-byte values are matched by exact byte equality with the copied field.
            foreach (CVal v in f.vals) if (v.mb != null && ByteEq(v.mb, cb)) { nm = v.name; break; }
            return (nm ?? MAP_OTHER) + "  (" + HexInline(cb) + ")";
        }
    }

    // ---------- Встроенные базы (зашиты в exe, читаются без файлов рядом) ----------
    static void PackLoad()
    {
        // Names are looked up without regard to case. _pack is always assigned at the end, so a
        // missing resource gives an empty dictionary, and an error keeps the entries read before
        // it.
        Dictionary<string, byte[]> d = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        try
        {
            byte[] raw;
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.data.bin"))
            {
                if (s == null) { _pack = d; FLog("[БАЗЫ] ресурса app.data.bin нет в сборке"); return; }
                raw = new byte[s.Length];
                int got = 0, n;
                while (got < raw.Length && (n = s.Read(raw, got, raw.Length - got)) > 0) got += n;
            }
            byte[] plain;
            using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider())
            {
                // The first 16 bytes of the resource are the IV, and the rest is AES ciphertext
                // under the key in PACK_KEY. The default CBC mode and PKCS7 padding apply, and the
                // decrypted bytes are then gunzipped.
                aes.Key = Convert.FromBase64String(PACK_KEY);
                byte[] iv = new byte[16];
                Buffer.BlockCopy(raw, 0, iv, 0, 16);
                aes.IV = iv;
                using (ICryptoTransform t = aes.CreateDecryptor()) plain = t.TransformFinalBlock(raw, 16, raw.Length - 16);
            }
            using (GZipStream gz = new GZipStream(new MemoryStream(plain), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream())
            {
                byte[] buf = new byte[65536]; int n;
                while ((n = gz.Read(buf, 0, buf.Length)) > 0) ms.Write(buf, 0, n);
                plain = ms.ToArray();
            }
            // The unpacked data must be at least 8 bytes long and start with "DGP1".
            if (plain.Length < 8 || plain[0] != 'D' || plain[1] != 'G' || plain[2] != 'P' || plain[3] != '1') throw new Exception("испорчен заголовок");
            int p = 4;
            // The layout is an int32 count, then for each entry an int32 name length, the UTF-8
            // name, an int32 data length and the data, read in BitConverter's machine byte order.
            int cnt = BitConverter.ToInt32(plain, p); p += 4;
            for (int i = 0; i < cnt; i++)
            {
                int nl = BitConverter.ToInt32(plain, p); p += 4;
                string name = Encoding.UTF8.GetString(plain, p, nl); p += nl;
                int dl = BitConverter.ToInt32(plain, p); p += 4;
                byte[] body = new byte[dl];
                Buffer.BlockCopy(plain, p, body, 0, dl); p += dl;
                // A duplicate name overwrites the earlier entry.
                d[name] = body;
            }
        }
        catch (Exception ex) { FLog("[БАЗЫ] распаковка встроенных баз: " + ex.Message); }
        _pack = d;
    }
    internal static string[] PackLines(string name)
    {
        byte[] data; string text;
        // The lock covers only the first load. Later calls read _pack without locking.
        lock (_packLock) { if (_pack == null) PackLoad(); }
        // Returns null for an unknown name.
        if (!_pack.TryGetValue(name, out data)) return null;
        text = Encoding.UTF8.GetString(data);
        if (text.Length > 0 && text[0] == '\uFEFF') text = text.Substring(1);
        // A leading BOM is removed and CRLF becomes LF before splitting. Text ending in a newline
        // gives a final empty string.
        return text.Replace("\r\n", "\n").Split('\n');
    }

    // === Сажевый (DPF) ===
    // Ищет блок двигателя, читает поля сажевого фильтра и обороты, выводит на вкладку «Инфо».
    void StartDpf()
    {
        // The busy check makes a second click do nothing while a run is active.
        if (busy) return;
        busy = true;
        // The Info tab is cleared and output is redirected to it, and the button is disabled until
        // the run ends.
        Ui(delegate { _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); if (btnDpf != null) { btnDpf.Enabled = false; btnDpf.Text = "ЧИТАЮ DPF..."; } });
        op = 17;
    }

    void DoDpf()
    {
        FLog("[DPF] === " + DateTime.Now + " ===");
        List<string> cands = new List<string>();
        // D_MOTOR is always tried first. MODS entries whose SGBD contains any DpfModHints
        // substring follow, without duplicates.
        cands.Add("D_MOTOR");
        if (MODS != null)
        {
            foreach (object[] mod in MODS)
            {
                string sg = (string)mod[1];
                string up = sg.ToUpper();
                foreach (string h in DpfModHints)
                    if (up.Contains(h) && !cands.Contains(sg)) { cands.Add(sg); break; }
            }
        }
        Ui(delegate { bar.Maximum = cands.Count; bar.Value = 0; });
        string sgbd = null, dpfJob = null;
        Dictionary<string, string> fields = new Dictionary<string, string>();
        int di;
        for (di = 0; di < cands.Count; di++)
        {
            BusyTick(di, cands.Count, "Сажевый (DPF): " + cands[di]);
            foreach (string job in DpfJobs)
            {
                // Each job gets up to 4 attempts. A failed job or a result without new fields
                // stops the attempts, and a BUSY or REPEAT status waits 250 ms and tries again.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    bool ok = false;
                    try { ok = JobOk(cands[di], job, 1500); } catch { }
                    if (!ok) break;
                    if (DpfBusy()) { Thread.Sleep(250); continue; }
                    if (!ScanDpfResult(fields)) break;
                    // The first module that yields fields is kept, and all of its jobs are still
                    // run. dpfJob ends up as the last job that added fields.
                    if (sgbd == null) sgbd = cands[di];
                    dpfJob = job;
                    break;
                }
            }
            BusyTick(di + 1, cands.Count, "Сажевый (DPF): " + cands[di]);
            // The search stops after the first module that yielded any field.
            if (sgbd != null) break;
        }
        // rpm stays NaN when it cannot be read, and volt stays -1 when measuring throws.
        double rpm = double.NaN;
        if (sgbd != null)
        {
            try { if (JobOk(sgbd, "STATUS_MOTORDREHZAHL", 1500) && !DpfBusy()) rpm = DpfRpm(); } catch { }
        }
        double volt = -1; try { volt = CurrentVolt(); } catch { }
        FLog("[DPF] напряжение " + volt.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " В, обороты " + (double.IsNaN(rpm) ? "не прочитаны" : rpm.ToString("0", System.Globalization.CultureInfo.InvariantCulture)));
        // RenderDpf gets a null sgbd and an empty dictionary when no module gave DPF fields.
        RenderDpf(sgbd, dpfJob, fields, volt, rpm);
        HistoryAdd("dpf", sgbd == null ? "не прочитан" : sgbd + " · полей " + fields.Count);
        EndBusy();
    }
    bool DpfBusy()
    {
        try
        {
            ushort rs;
            if (!Ediabas.API.apiResultSets(out rs)) return false;
            // Sets 0 to rs are scanned inclusively. Any error counts as not busy, which ends the
            // retry loop in DoDpf.
            for (ushort i = 0; i <= rs; i++)
            {
                string js;
                if (Ediabas.API.apiResultText(out js, "JOB_STATUS", i, "") && js != null)
                {
                    string u = js.ToUpper();
                    if (u.Contains("BUSY") || u.Contains("REPEAT")) return true;
                }
            }
        }
        catch { }
        return false;
    }
    bool ScanDpfResult(Dictionary<string, string> fields)
    {
        ushort rs;
        if (!Ediabas.API.apiResultSets(out rs)) return false;
        bool got = false;
        // A field is collected when its name contains one of the substrings. Empty values and
        // names already present are skipped, so the first job to give a name keeps it.
        for (ushort s = 0; s <= rs; s++)
        {
            ushort sn;
            if (!Ediabas.API.apiResultNumber(out sn, s)) continue;
            for (ushort k = 1; k <= sn; k++)
            {
                string nm;
                if (!Ediabas.API.apiResultName(out nm, k, s)) continue;
                string u = nm.ToUpper();
                if (u == "JOB_STATUS" || u == "VARIANTE") continue;
                if (!(u.Contains("RUSS") || u.Contains("ASCHE") || u.Contains("DPF") || u.Contains("PARTIKEL") || u.Contains("REGENERATION")
                    || u.Contains("REGEN_") || u.Contains("ABBRAND") || u.Contains("PRTKL") || u.Contains("CSF") || u.Contains("BELADUNG") || u.Contains("RUSSMASSE"))) continue;
                string valTxt = ResultValueText(nm, s);
                if (string.IsNullOrEmpty(valTxt) || fields.ContainsKey(nm)) continue;
                fields[nm] = valTxt; got = true;
            }
        }
        // True only when at least one new field was added.
        return got;
    }
    double DpfRpm()
    {
        try
        {
            ushort rs;
            if (!Ediabas.API.apiResultSets(out rs)) return double.NaN;
            for (ushort s = 0; s <= rs; s++)
            {
                ushort sn;
                if (!Ediabas.API.apiResultNumber(out sn, s)) continue;
                for (ushort k = 1; k <= sn; k++)
                {
                    string nm;
                    if (!Ediabas.API.apiResultName(out nm, k, s)) continue;
                    string u = nm.ToUpper();
                    // Takes the first result whose name contains DREHZAHL but not EINH or SOLL and
                    // whose value parses as a number.
                    if (!u.Contains("DREHZAHL") || u.Contains("EINH") || u.Contains("SOLL")) continue;
                    double v = ParseNum(ResultValueText(nm, s));
                    if (!double.IsNaN(v)) return v;
                }
            }
        }
        catch { }
        return double.NaN;
    }
    static double ParseNum(string raw)
    {
        double v;
        // Commas become dots before parsing with the invariant culture. For example, "1,5" gives
        // 1.5, while "1.234,5" becomes "1.234.5" and gives NaN. Null gives NaN.
        if (!double.TryParse((raw ?? "").Replace(',', '.').Trim(), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out v))
            return double.NaN;
        return v;
    }
    static string FmtNum(string raw, int dec)
    {
        double v = ParseNum(raw);
        // An unparsable value is returned unchanged.
        if (double.IsNaN(v)) return raw ?? "";
        // Thousands are grouped with spaces. For example, "12345,6" gives "12 346" with dec 0 and
        // "12 345.60" with dec 2. Math.Round rounds halves to even, so 2.5 gives 2.
        if (dec <= 0) return ((long)Math.Round(v)).ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture).Replace(",", " ");
        return v.ToString("#,##0." + new string('0', dec), System.Globalization.CultureInfo.InvariantCulture).Replace(",", " ");
    }
    static string DpfField(Dictionary<string, string> f, params string[] subs)
    {
        // The order of the substrings decides: the first substring that matches any key wins.
        // Among keys matching the same substring, dictionary enumeration order decides, keys
        // containing EINH or SG_ADR are skipped, and null means no match.
        foreach (string q in subs)
            foreach (KeyValuePair<string, string> kv in f)
            {
                string u = kv.Key.ToUpper();
                if (u.Contains(q) && !u.Contains("EINH") && !u.Contains("SG_ADR")) return kv.Value;
            }
        return null;
    }
}
