/*
 * Edits single-byte option fields in control-unit coding memory, driven by a text database of
 * memory blocks, option functions (address and bit mask) and their named values. Parse must fill
 * the static block and function lists before the dry or live paths run. In dry mode the caller
 * supplies a block's bytes, and Apply shows the masked edit and checksum without a device. In live
 * mode an EDIABAS session is opened and blocks are read with C_C_LESEN, then values are either
 * listed or one value is set: the block is backed up, edited, written with C_C_SCHREIBEN and read
 * back, and the old bytes are rewritten on mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Globalization;
using Ediabas;

class CCode
{
    // Обёртка EDIABAS для .NET 4.0: сборка ссылается на apiNET432, подгружаем её из WRAP при загрузке.
    private const string WRAP = @"C:\EDIABAS\Bin\NET\4.0\apiNET32.dll";
    /// <summary>
    /// Answers only requests whose assembly name starts with apiNET32 or apiNET432, loading the
    /// fixed WRAP path; for any other name it returns null, leaving normal resolution unchanged.
    /// </summary>
    private static ResolveEventHandler resolver = (s, e) =>
    {
        if(!e.Name.StartsWith("apiNET32") && !e.Name.StartsWith("apiNET432")) return null;
        return System.Reflection.Assembly.LoadFile(WRAP);
    };

    // База из экспорта: блоки, функции и их значения.
    class Block
    {
        /// <summary>
        /// csumOff stays -1 until a checksum-named function is parsed after this block; -1 disables
        /// checksum recomputation in Apply.
        /// </summary>
        public string name; public int baseAddr, len; public int csumOff = -1;
    }
    class Val
    {
        /// <summary>
        /// Only masked, combined with the function's mask, is used to write or recognise a value;
        /// cond is taken from the fifth column.
        /// </summary>
        public string name; public int data, masked; public string cond;
    }
    class Func
    {
        /// <summary>
        /// addr is absolute; mask selects the bits this function owns in the single byte at addr.
        /// len is stored, but edits touch only that one byte.
        /// </summary>
        public string name; public int addr, len, mask; public string desc;
        public List<Val> vals = new List<Val>();
        /// <summary>
        /// Set at parse time by FindBlock; null when no block parsed so far contains addr.
        /// </summary>
        public Block block;
    }
    static List<Block> blocks = new List<Block>();
    static List<Func> funcs = new List<Func>();
    /// <summary>
    /// Columns are split on two or more whitespace characters, so single spaces inside a
    /// description stay in one column.
    /// </summary>
    static readonly Regex SplitCols = new Regex(@"\s{2,}");
    static readonly Regex HexByte = new Regex(@"^[0-9A-Fa-f]{1,2}$");
    /// <summary>
    /// Address and parenthesised hex length must be separated by a single space, or SplitCols would
    /// split them apart; "3000A0 (20)" gives address 0x3000A0 and length 0x20 = 32.
    /// </summary>
    static readonly Regex AddrLen = new Regex(@"^([0-9A-Fa-f]{6,8})\s+\(([0-9A-Fa-f]+)\)$");

    static void Main(string[] a)
    {
        // Attached before Run is called, because Run's code is what first touches the API types
        // and so triggers the wrapper load.
        AppDomain.CurrentDomain.AssemblyResolve += resolver;
        // Prepending the bin folder lets the process find native libraries placed there.
        Environment.SetEnvironmentVariable("PATH", @"C:\EDIABAS\Bin;" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("EDIABAS", @"C:\EDIABAS");
        // If the directory change fails, the run continues from the current directory.
        try { Directory.SetCurrentDirectory(@"C:\EDIABAS\Bin"); } catch { }
        // Запасная сеть: любая неперехваченная ошибка не должна дать молчаливо "ничего не меняется"
        try { Run(a); }
        catch(Exception e) { Console.WriteLine("EX: " + e.Message + "\n" + e.StackTrace); }
    }

    static void Run(string[] a)
    {
        if(a.Length < 2) { Usage(); return; }

        // === dry режим (без ECU): ccode <export.txt> dryset <FUNC> <VALUE> <blockBaseHex> <bytes...> ===
        if(a[1].Equals("dryset", StringComparison.OrdinalIgnoreCase))
        {
            // Dry mode reads the export from a[0]; fewer than five arguments throw
            // IndexOutOfRange, which Main prints.
            Parse(a[0]);
            string fn = a[2], vn = a[3];
            int bb = Convert.ToInt32(a[4], 16);
            var cur = new List<byte>();
            // Each remaining argument is one hex byte of the current block, e.g. "0A".
            for(int i = 5; i < a.Length; i++) cur.Add(Convert.ToByte(a[i], 16));
            DrySet(fn, vn, bb, cur.ToArray());
            return;
        }

        // === Живой режим: ccode <SGBD> <export.txt> list ===
        //                  ccode <SGBD> <export.txt> set <FUNC> <VALUE> [--go] [--force]
        string sgbd = a[0];
        Parse(a[1]);
        string act = a.Length > 2 ? a[2] : "list";
        // Init is checked before the try, so apiEnd runs only for a session that actually opened.
        if(!API.apiInitExt("", "", "CCODE", ""))
        { Console.WriteLine("init FAIL: " + API.apiErrorText()); return; }
        // сессия, открытая init, закрывается на любом выходе
        try
        {
            // The ident job serves as a connectivity check before any coding job is sent.
            if(!Job(sgbd, "ident"))
            { Console.WriteLine(sgbd + " ident FAIL: " + API.apiErrorText()); return; }
            Console.WriteLine(sgbd + " ident OK");

            if(act.Equals("list", StringComparison.OrdinalIgnoreCase)) { LiveList(sgbd); return; }
            if(act.Equals("set", StringComparison.OrdinalIgnoreCase))
            {
                // Flags are found anywhere in the arguments, but set still needs function and
                // value at a[3] and a[4].
                bool go = Array.IndexOf(a, "--go") >= 0;
                bool force = Array.IndexOf(a, "--force") >= 0;
                LiveSet(sgbd, a[3], a[4], go, force);
                return;
            }
            Usage();
        }
        finally { API.apiEnd(); }
    }

    static void Usage()
    {
        Console.WriteLine("ccode <export.txt> dryset <FUNC> <VALUE> <blockBaseHex> <bytes...>");
        Console.WriteLine("ccode <SGBD> <export.txt> list");
        Console.WriteLine("ccode <SGBD> <export.txt> set <FUNC> <VALUE> [--go] [--force]");
    }

    // База. Блок: строка <имя>  <адрес hex 6-8> (<длина>) без маски.
    // Функция: строка <имя> <hex 6-8> (<len>) <маска hex> <описание>. Значения (с отступом): <имя> <data> <masked> <описание> <условие>.
    static void Parse(string path)
    {
        // cur receives indented value lines; it is reset on every unusable top-level line so
        // values never attach to an earlier function.
        Func cur = null;
        Block curBlock = null;
        foreach(string raw in File.ReadAllLines(path))
        {
            if(raw.Trim().Length == 0) continue;
            // Indentation is tested on the raw line, before Trim removes it.
            bool indent = raw.Length > 0 && (raw[0] == ' ' || raw[0] == '\t');
            string line = raw.Trim();
            if(line.StartsWith("---") || line.StartsWith("=") || line.StartsWith("SIGNATURE")) continue;
            string[] c = SplitCols.Split(line);
            if(!indent)
            {
                if(c.Length < 2) { cur = null; continue; }
                Match m = AddrLen.Match(c[1]);
                if(!m.Success) { cur = null; continue; }
                int n = Convert.ToInt32(m.Groups[1].Value, 16);
                int l = Convert.ToInt32(m.Groups[2].Value, 16);
                // A hex mask column of one or two digits marks a function; without one the line is
                // a block.
                bool hasMask = c.Length >= 3 && HexByte.IsMatch(c[2]);
                if(hasMask) // функция
                {
                    var f = new Func{name = c[0], addr = n, len = l,
                        mask = Convert.ToInt32(c[2], 16), desc = c.Length > 3 ? c[3] : ""};
                    // FindBlock sees only blocks already parsed, so a block must appear above its
                    // functions in the file.
                    f.block = FindBlock(n);
                    funcs.Add(f);
                    cur = f;
                    // первая CSUM-функция после блока задаёт смещение его контрольной суммы
                    if(curBlock != null && curBlock.csumOff < 0)
                        if(c[0].IndexOf("CSUM", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           c[0].IndexOf("PRUEFSUMME", StringComparison.OrdinalIgnoreCase) >= 0)
                            curBlock.csumOff = n - curBlock.baseAddr;
                }
                else // блок
                {
                    var b = new Block{name = c[0], baseAddr = n, len = l};
                    blocks.Add(b);
                    curBlock = b;
                    cur = null;
                }
            }
            else if(cur != null && c.Length >= 3 && HexByte.IsMatch(c[1]) && HexByte.IsMatch(c[2]))
            {
                // Column 3 (the description) is skipped; cond comes from column 4 when present.
                cur.vals.Add(new Val{name = c[0], data = Convert.ToInt32(c[1], 16),
                    masked = Convert.ToInt32(c[2], 16), cond = c.Length > 4 ? c[4] : ""});
            }
        }
        Console.WriteLine("[база] блоков: " + blocks.Count + ", функций: " + funcs.Count);
    }

    /// <summary>
    /// For blocks 0x3000 (len 0x100) and 0x3040 (len 0x20), address 0x3050 lies in both and gets
    /// 0x3040; an address outside every block gives null.
    /// </summary>
    static Block FindBlock(int addr)
    {
        // Функция принадлежит содержащему её блоку с наибольшим базовым адресом
        Block best = null;
        foreach(var b in blocks)
            if(addr >= b.baseAddr && addr < b.baseAddr + b.len)
                if(best == null || b.baseAddr > best.baseAddr) best = b;
        return best;
    }

    static Func FindFunc(string name)
    {
        // Returns the first case-insensitive match, so a later duplicate name can never be
        // selected.
        foreach(var f in funcs) if(f.name.Equals(name, StringComparison.OrdinalIgnoreCase)) return f;
        return null;
    }

    // Применить выбор значения к current-блоку: битовый слой по маске функции,
    // затем пересчитать CSUM блока, если он есть в базе.
    static byte[] Apply(Func f, Val v, int blockBase, byte[] cur, out int changedOff, out byte before, out byte after)
    {
        // The offset uses the caller's base, which in dry mode may differ from f.block.baseAddr.
        changedOff = f.addr - blockBase;
        before = after = 0;
        // Working on a copy keeps cur intact for the backup, the BEFORE output and rollback.
        byte[] x = (byte[])cur.Clone();
        if(changedOff < 0 || changedOff >= x.Length) throw new Exception("адрес функции вне блока (off=" + changedOff + ", блок " + x.Length + " байт)");
        before = x[changedOff];
        // With before 0x5A, mask 0x0C and masked 0x04: 0x5A & 0xF3 = 0x52, then 0x52 | 0x04 =
        // 0x56.
        after = (byte)((before & ~f.mask) | (v.masked & f.mask));
        x[changedOff] = after;
        // CSUM = XOR everything except csum byte
        if(f.block != null && f.block.csumOff >= 0 && f.block.csumOff < x.Length)
        {
            byte s = 0;
            for(int i = 0; i < x.Length; i++) if(i != f.block.csumOff) s ^= x[i];
            x[f.block.csumOff] = s;
        }
        return x;
    }

    static void DrySet(string fn, string vn, int blockBase, byte[] cur)
    {
        Func f = FindFunc(fn);
        if(f == null) { Console.WriteLine("функция не найдена: " + fn); return; }
        Val v = f.vals.Find(x => x.name.Equals(vn, StringComparison.OrdinalIgnoreCase));
        if(v == null) { Console.WriteLine("значение не найдено: " + vn + " (есть: " + Names(f) + ")"); return; }
        Console.WriteLine("функция " + f.name + " @" + f.addr.ToString("X6") + " маска " + f.mask.ToString("X2") +
            (f.block != null ? "  блок " + f.block.name + " @" + f.block.baseAddr.ToString("X6") + " len " + f.block.len +
                (f.block.csumOff >= 0 ? " csum@" + f.block.csumOff : "") : "  (блок не найден)"));
        int off; byte before, after;
        // Apply throws when the function's address falls outside the given bytes, and Main prints
        // the exception.
        byte[] newb = Apply(f, v, blockBase, cur, out off, out before, out after);
        Console.WriteLine("значение -> " + v.name + " (masked " + v.masked.ToString("X2") + ")");
        Console.WriteLine("БЫЛО:  " + Hex(cur));
        Console.WriteLine("СТАЛО: " + Hex(newb) + "   (байт[" + off + "] " + before.ToString("X2") + "->" + after.ToString("X2") +
            (f.block != null && f.block.csumOff >= 0 ? ", csum пересчитан" : "") + ")");
    }

    static string Names(Func f) { var s = new StringBuilder(); foreach(var v in f.vals) s.Append(v.name).Append(' '); return s.ToString().Trim(); }

    // Живой список: показать все значения текущего состояния
    static void LiveList(string sgbd)
    {
        // Every parsed block is read, even one with no functions; a failed read prints a line and
        // moves on to the next block.
        foreach(var blk in blocks)
        {
            byte[] cur = ReadRange(sgbd, blk.baseAddr, blk.len);
            if(cur == null) { Console.WriteLine("[" + blk.name + " @" + blk.baseAddr.ToString("X6") + "] чтение не удалось"); continue; }
            Console.WriteLine("== " + blk.name + " @" + blk.baseAddr.ToString("X6") + " (" + blk.len + ") == " + Hex(cur));
            foreach(var f in funcs)
            {
                if(f.block != blk) continue;
                int off = f.addr - blk.baseAddr;
                if(off < 0 || off >= cur.Length) continue;
                // A byte of 0x56 under mask 0x0C yields 0x04; the first value whose masked & mask
                // equals 0x04 is shown, otherwise "?".
                int fv = cur[off] & f.mask;
                string vn = "?";
                foreach(var v in f.vals) if((v.masked & f.mask) == fv) { vn = v.name; break; }
                Console.WriteLine("   " + f.name.PadRight(28) + " = " + vn + " (" + fv.ToString("X2") + ")");
            }
        }
    }

    static void LiveSet(string sgbd, string fn, string vn, bool go, bool force)
    {
        Func f = FindFunc(fn);
        if(f == null) { Console.WriteLine("функция не найдена: " + fn); return; }
        // The read and write range comes from the block, so a function without one cannot be set.
        if(f.block == null) { Console.WriteLine("блок функции не найден в базе — отмена"); return; }
        Val v = f.vals.Find(x => x.name.Equals(vn, StringComparison.OrdinalIgnoreCase));
        if(v == null) { Console.WriteLine("значение не найдено: " + vn + " (есть: " + Names(f) + ")"); return; }

        byte[] cur = ReadRange(sgbd, f.block.baseAddr, f.block.len);
        if(cur == null) { Console.WriteLine("чтение блока не удалось — отмена"); return; }
        Console.WriteLine("ТЕКУЩЕЕ " + f.block.name + " @" + f.block.baseAddr.ToString("X6") + ": " + Hex(cur));

        // The backup is written before the --go check, so even a preview leaves a timestamped file
        // named by SGBD and block base.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BMWBox", "coding");
        Directory.CreateDirectory(dir);
        string backup = Path.Combine(dir, sgbd + "_" + f.block.baseAddr.ToString("X6") + "_BEFORE_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".bin");
        File.WriteAllBytes(backup, cur);
        Console.WriteLine("БЭКАП: " + backup);

        int off; byte before, after;
        byte[] newb = Apply(f, v, f.block.baseAddr, cur, out off, out before, out after);
        // Identical bytes, checksum included, mean the value is already set and nothing is
        // written.
        if(before == after && SameBytes(cur, newb))
        { Console.WriteLine(f.name + " уже = " + vn + " — менять нечего."); return; }
        Console.WriteLine("СТАНЕТ: " + Hex(newb) + "  (" + f.name + " -> " + v.name + ", байт[" + off + "] " + before.ToString("X2") + "->" + after.ToString("X2") + ")");

        if(!go)
        { Console.WriteLine(">>> ДРАЙ-РАН: запись не выполнена. Реальная запись: добавь --go (нужно >=13В)."); return; }
        // Volt returns -1 when unread; a reading below 13 V always stops, and an unread voltage
        // stops unless --force is given.
        double volt = Volt();
        Console.WriteLine("напряжение: " + (volt < 0 ? "не прочиталось" : volt.ToString("0.0") + "В"));
        if(volt >= 0 && volt < 13) { Console.WriteLine("СТОП: <13В."); return; }
        if(volt < 0 && !force) { Console.WriteLine("СТОП: напряжение не измерилось, добавь --force если зарядное подключено."); return; }

        if(!WriteRange(sgbd, f.block.baseAddr, newb))
        { Console.WriteLine("ЗАПИСЬ НЕ ПОДТВЕРЖДЕНА: " + API.apiErrorText()); return; }
        // A fixed 400 ms pause comes before the read-back.
        Thread.Sleep(400);
        byte[] check = ReadRange(sgbd, f.block.baseAddr, f.block.len);
        // The read-back must cover newb and match it byte for byte; a failed read or any
        // difference rewrites the original cur and prints the backup path if that also fails.
        bool ok = check != null && check.Length >= newb.Length;
        if(ok)
            for(int i = 0; i < newb.Length; i++) if(check[i] != newb[i]) { ok = false; break; }
        if(ok)
            Console.WriteLine("OK ПРОВЕРКА: " + Hex(check));
        else
        {
            Console.WriteLine("ПРОВЕРКА НЕ СОШЛАСЬ — ОТКАТ...");
            if(WriteRange(sgbd, f.block.baseAddr, cur)) Console.WriteLine("откат ок.");
            else Console.WriteLine("!!! ОТКАТ НЕ УДАЛСЯ, бэкап: " + backup);
        }
    }

    static bool SameBytes(byte[] a, byte[] b) { for(int i = 0; i < a.Length; i++) if(a[i] != b[i]) return false; return true; }

    // C_C_LESEN: аргумент из Buf (размер в байтах 13-14 LE, адрес в 17-20 LE, DATA заполнена 0xFF). Данные ответа CODIER_DATEN — с позиции 21.
    static byte[] ReadRange(string sgbd, int addr, int count)
    {
        // A read sends the same layout as a write, with the data area filled with 0xFF.
        byte[] arg = Buf(addr, count, null);
        API.apiJobData(sgbd, "C_C_LESEN", arg, arg.Length, "");
        // Polls while the state is 0, about 3000 sleeps of 5 ms, so at least 15 s; any final state
        // other than 1 counts as failure.
        int w = 0; while(API.apiState() == 0 && w++ < 3000) Thread.Sleep(5);
        if(API.apiState() != 1) return null;
        byte[] d = Bin("CODIER_DATEN");
        if(d == null) return null;
        // ответ может быть как в формате буфера с префиксом, так и чистый; иная длина — не блок
        if(d.Length >= 22 + count) { byte[] o = new byte[count]; Array.Copy(d, 21, o, 0, count); return o; }
        return d.Length == count ? d : null;
    }
    // C_C_SCHREIBEN: аргумент = как у чтения, но с DATA вместо 0xFF.
    static bool WriteRange(string sgbd, int addr, byte[] data)
    {
        byte[] arg = Buf(addr, data.Length, data);
        API.apiJobData(sgbd, "C_C_SCHREIBEN", arg, arg.Length, "");
        // Writes wait twice as long, at least 30 s; success rests only on the job state, and
        // LiveSet checks it by reading back.
        int w = 0; while(API.apiState() == 0 && w++ < 6000) Thread.Sleep(5);
        if(API.apiState() != 1) return false;
        return true;
    }
    /// <summary>
    /// For addr 0x3000 and count 16: a 38-byte array, a[13]=0x10, a[14]=0, a[17]=0x00, a[18]=0x30,
    /// a[19]=a[20]=0, data at 21..36 and 0x03 at 37.
    /// </summary>
    static byte[] Buf(int addr, int count, byte[] data)
    {
        var a = new byte[22 + count];
        a[0] = 1; a[1] = 1; a[2] = 1; a[3] = 1;
        a[13] = (byte)(count & 0xFF); a[14] = (byte)((count >> 8) & 0xFF);
        a[17] = (byte)(addr & 0xFF); a[18] = (byte)((addr >> 8) & 0xFF);
        a[19] = (byte)((addr >> 16) & 0xFF); a[20] = (byte)((addr >> 24) & 0xFF);
        // At most count bytes are copied; shorter data leaves the rest of the area zero.
        if(data != null) Array.Copy(data, 0, a, 21, Math.Min(count, data.Length));
        else for(int i = 0; i < count; i++) a[21 + i] = 0xFF;
        a[21 + count] = 0x03;
        return a;
    }

    /// <summary>
    /// Returns -1 on job failure, an exception, no parseable result, or a value Norm rejects.
    /// </summary>
    static double Volt()
    {
        try
        {
            if(Job("EHC_70", "STATUS_ANALOGWERTE"))
            {
                ushort sets;
                string s = null;
                if(API.apiResultSets(out sets))
                    for(ushort i = 0; i <= sets; i++)
                    {
                        if(!API.apiResultText(out s, "STAT_ANALOG_U_KL30", i, "")) continue;
                        // A decimal comma is turned into a dot so invariant parsing accepts
                        // "12,4"; the first set that parses decides the result.
                        double r; if(double.TryParse((s ?? "").Replace(',', '.').Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out r)) return Norm(r);
                    }
            }
        }
        catch { }
        return -1;
    }

    // значение может прийти в В, десятых, сотых, тысячных — нормализуем в В
    static double Norm(double r)
    {
        // 12.4 stays 12.4, 124 becomes 12.4 and 12400 becomes 12.4; values between the bands, such
        // as 25 or 300, give -1.
        if(r >= 6 && r <= 18) return r;            // В
        if(r >= 60 && r <= 180) return r / 10.0;   // десятые
        if(r >= 600 && r <= 1800) return r / 100.0; // сотые
        if(r >= 6000 && r <= 18000) return r / 1000.0; // тысячные
        return -1;
    }

    /// <summary>
    /// Uses the same polling and success rule as ReadRange.
    /// </summary>
    static bool Job(string e, string j) { API.apiJob(e, j, "", ""); int w = 0; while(API.apiState() == 0 && w++ < 3000) Thread.Sleep(5); return API.apiState() == 1; }
    static byte[] Bin(string n)
    {
        ushort sets; if(!API.apiResultSets(out sets)) return null;
        byte[] d = null; ushort len = 0;
        for(ushort i = 0; i <= sets; i++)
        {
            // Copies exactly len bytes from the first set with a non-empty result; exceptions from
            // any set are ignored and the search continues.
            try { if(API.apiResultBinary(out d, out len, n, i) && len > 0) { var o = new byte[len]; Array.Copy(d, o, len); return o; } }
            catch { }
        }
        return null;
    }
    static string Hex(byte[] b) { var s = new StringBuilder(); for(int i = 0; i < b.Length; i++) s.Append(b[i].ToString("X2")).Append(' '); return s.ToString().Trim(); }
}
