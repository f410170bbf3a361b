using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// === Карта опций (codemap.txt) и вкладка «Функции»: база функций, оп. 21 — чтение, оп. 20 — запись ===
internal partial class BackupApp : Form
{
    // ---------- карта опций вкладки «Опции»: CodeMapFile() = %LOCALAPPDATA%\Diagnost\codemap.txt ----------
    // Одна строка — одна функция, поля через '|' (обучение вычищает '|' из подписей):
    //   SGBD|ключ|название|проверено 1/0|заметка|состояние|смещения|байты|состояние|смещения|байты…
    // смещения — десятичные через запятую, байты — hex через запятую, по одному на смещение.
    // Пример: HKL_70|Avtozakrytie|Автозакрытие|1|learned 2026-12-13|ВКЛ|24,25|01,10|ВЫКЛ|24,25|00,00
    void SaveCodeMap()
    {
        List<string> lines = new List<string>();
        lines.Add("# Diagnost codemap: SGBD|ключ|название|проверено 1/0|заметка|состояние|смещения (дес.)|байты (hex)|состояние|смещения|байты...");
        if (codemap != null)
            foreach (KeyValuePair<string, List<CodeFunc>> kv in codemap)
                foreach (CodeFunc f in kv.Value)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.Append(f.sgbd ?? kv.Key).Append('|').Append(f.key).Append('|').Append(f.label)
                      .Append('|').Append(f.verified ? "1" : "0").Append('|').Append(f.note);
                    foreach (OptState st in f.states)
                    {
                        string[] offs = new string[st.offs.Length], vals = new string[st.vals.Length];
                        for (int i = 0; i < offs.Length; i++) offs[i] = st.offs[i].ToString(CultureInfo.InvariantCulture);
                        for (int i = 0; i < vals.Length; i++) vals[i] = st.vals[i].ToString("X2");
                        sb.Append('|').Append(st.label).Append('|').Append(string.Join(",", offs)).Append('|').Append(string.Join(",", vals));
                    }
                    lines.Add(sb.ToString());
                }
        string file = CodeMapFile();
        try { File.WriteAllLines(file, lines.ToArray(), Encoding.UTF8); FLog("[КАРТА ОПЦИЙ] сохранено строк: " + (lines.Count - 1)); }
        catch (Exception ex) { Log("Карта опций НЕ сохранилась (" + file + "): " + ex.Message); }
    }

    // Читает CodeMapFile() (формат — у SaveCodeMap). Ключи — SGBD без учёта регистра; файла нет — пустая карта.
    Dictionary<string, List<CodeFunc>> ReadCodeMap()
    {
        Dictionary<string, List<CodeFunc>> map = new Dictionary<string, List<CodeFunc>>(StringComparer.OrdinalIgnoreCase);
        string file = CodeMapFile();
        if (!File.Exists(file)) return map;
        int n = 0;
        try
        {
            foreach (string raw in File.ReadAllLines(file, Encoding.UTF8))
            {
                string ln = raw.Trim();
                if (ln.Length == 0 || ln[0] == '#') continue;
                string[] p = ln.Split('|');
                // 5 полей функции и тройки «состояние|смещения|байты», хотя бы одна
                if (p.Length < 8 || (p.Length - 5) % 3 != 0 || p[0].Trim().Length == 0) { FLog("[КАРТА ОПЦИЙ] пропущена строка: " + ln); continue; }
                CodeFunc f = new CodeFunc();
                f.sgbd = p[0].Trim(); f.key = p[1].Trim(); f.label = p[2].Trim(); f.verified = p[3].Trim() == "1"; f.note = p[4].Trim();
                try
                {
                    for (int i = 5; i < p.Length; i += 3)
                    {
                        string[] o = p[i + 1].Split(','), v = p[i + 2].Split(',');
                        if (o.Length != v.Length) throw new FormatException("смещений " + o.Length + ", байтов " + v.Length);
                        OptState st = new OptState();
                        st.label = p[i].Trim(); st.offs = new int[o.Length]; st.vals = new byte[v.Length];
                        for (int k = 0; k < o.Length; k++)
                        {
                            st.offs[k] = int.Parse(o[k].Trim(), CultureInfo.InvariantCulture);
                            st.vals[k] = Convert.ToByte(v[k].Trim(), 16);
                        }
                        f.states.Add(st);
                    }
                }
                catch (Exception ex) { FLog("[КАРТА ОПЦИЙ] пропущена строка «" + ln + "»: " + ex.Message); continue; }
                List<CodeFunc> list;
                if (!map.TryGetValue(f.sgbd, out list)) map[f.sgbd] = list = new List<CodeFunc>();
                list.Add(f);
                n++;
            }
        }
        catch (Exception ex) { FLog("[КАРТА ОПЦИЙ] " + file + ": " + ex.Message); }
        FLog("[КАРТА ОПЦИЙ] загружено функций: " + n + " (блоков " + map.Count + ")");
        return map;
    }

    // ---------- база функций: вкладка «Функции» и блочный бэкап ----------
    // Читается как sa_codes.txt: сначала файл пользователя %LOCALAPPDATA%\Diagnost\funcdb.txt, затем встроенный
    // пакет (PackLines("funcdb.txt")); вариант, уже описанный в файле пользователя, из пакета не берётся.
    // Формат: UTF-8, по строке на запись, поля через '|', '#' — комментарий:
    //   [шасси|модуль|CI]   вариант: шасси (E70…, * — любое), модуль базы (FRM, KMBI…), индекс кодирования (hex);
    //                       повтор того же заголовка дополняет вариант
    //   B|имя|адрес|длина   блок кодирования: адрес hex, длина в байтах (десятичная)
    //   F|имя|адрес|маска|длина|категория|безопасна|описание
    //                       функция: адрес и маска hex, длина в байтах (десятичная; 1 — биты байта по маске),
    //                       категория из FUN_CATS (пусто — ПРОЧЕЕ), безопасна 1/0, описание — до конца строки
    //   V|имя|значение      значение последней функции: байт hex с битами на местах маски;
    //                       при длине больше 1 — ровно «длина» байтов hex через запятую
    // Модуль подходит к SGBD, если равен ей или её основе: часть до '_' без цифр в конце, через FDB_ALIAS
    // (FRM_70 → FRM, KOMB70 → KOMB → KMBI). Функция лежит в блоке, который вмещает её целиком.
    // Вид: два значения, одно из которых 0, — выключатель (kind 0); без значений — не показывается (kind 2);
    // остальное — выбор из списка (kind 1).
    private class FunDbVar
    {
        public string chassis, module;
        public int ci;
        public List<CBlk> blks = new List<CBlk>();
        public List<CFn> fns = new List<CFn>();
    }
    List<FunDbVar> funDbVars;   // варианты выбранного блока, по индексам funVars / cmbFunVar
    bool funVarFilling;         // cmbFunVar заполняется программно — его событие ничего не перегружает

    static string FuncDbUserFile()
    {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost", "funcdb.txt");
    }

    // Варианты базы для шасси (null/пусто — любое) и SGBD. Только файлы, без окна — годится для рабочего потока.
    static List<FunDbVar> FuncDbVariants(string chassis, string sgbd)
    {
        List<FunDbVar> all = new List<FunDbVar>(), r = new List<FunDbVar>();
        if (string.IsNullOrEmpty(sgbd)) return r;
        string user = FuncDbUserFile();
        if (File.Exists(user))
        {
            try { ParseFuncDb(File.ReadAllLines(user, Encoding.UTF8), all); }
            catch (Exception ex) { FLog("[БАЗА ФУНКЦИЙ] файл пользователя: " + ex.Message); }
        }
        string[] packed = PackLines("funcdb.txt");
        if (packed != null) ParseFuncDb(packed, all);
        string mod = FuncDbModuleOf(sgbd);
        foreach (FunDbVar v in all)
            if ((v.chassis == "*" || string.IsNullOrEmpty(chassis) || string.Equals(v.chassis, chassis, StringComparison.OrdinalIgnoreCase))
                && (string.Equals(v.module, sgbd, StringComparison.OrdinalIgnoreCase) || string.Equals(v.module, mod, StringComparison.OrdinalIgnoreCase)))
                r.Add(v);
        return r;
    }

    static string FuncDbModuleOf(string sgbd)
    {
        string s = sgbd.ToUpperInvariant();
        int us = s.IndexOf('_');
        if (us > 0) s = s.Substring(0, us);
        s = s.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
        string a;
        return FDB_ALIAS.TryGetValue(s, out a) ? a : s;
    }

    static void ParseFuncDb(string[] lines, List<FunDbVar> all)
    {
        int mine = all.Count;               // варианты этого источника — с этого индекса
        FunDbVar cur = null; CFn fn = null;
        foreach (string raw in lines)
        {
            string ln = raw.Trim();
            if (ln.Length == 0 || ln[0] == '#') continue;
            if (ln[0] == '[')
            {
                string[] h = ln.Trim('[', ']').Split('|');
                cur = null; fn = null;
                int ci;
                if (h.Length < 3 || !int.TryParse(h[2].Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ci))
                { FLog("[БАЗА ФУНКЦИЙ] неверный заголовок: " + ln); continue; }
                string ch = h[0].Trim(), md = h[1].Trim();
                int at = all.FindIndex(delegate(FunDbVar x) {
                    return x.ci == ci && string.Equals(x.chassis, ch, StringComparison.OrdinalIgnoreCase) && string.Equals(x.module, md, StringComparison.OrdinalIgnoreCase); });
                if (at >= mine) cur = all[at];
                else if (at < 0) { cur = new FunDbVar(); cur.chassis = ch; cur.module = md; cur.ci = ci; all.Add(cur); }
                continue;                   // at < mine: вариант задан раньше (файлом пользователя) — раздел пропускается
            }
            if (cur == null) continue;
            string[] p = ln.Split('|');
            string t = p[0].Trim().ToUpperInvariant();
            try
            {
                if (t == "B" && p.Length >= 4)
                {
                    CBlk b = new CBlk();
                    b.name = p[1].Trim(); b.bas = Convert.ToInt32(p[2].Trim(), 16); b.len = int.Parse(p[3].Trim(), CultureInfo.InvariantCulture);
                    cur.blks.Add(b);
                    fn = null;
                }
                else if (t == "F" && p.Length >= 4)
                {
                    fn = new CFn();
                    fn.name = p[1].Trim(); fn.addr = Convert.ToInt32(p[2].Trim(), 16); fn.mask = Convert.ToInt32(p[3].Trim(), 16);
                    if (p.Length > 4 && p[4].Trim().Length > 0) fn.len = int.Parse(p[4].Trim(), CultureInfo.InvariantCulture);
                    fn.cat = p.Length > 5 && p[5].Trim().Length > 0 ? p[5].Trim() : "ПРОЧЕЕ";
                    fn.safe = p.Length > 6 && p[6].Trim() == "1";
                    fn.desc = p.Length > 7 ? string.Join("|", p, 7, p.Length - 7).Trim() : "";
                    cur.fns.Add(fn);
                }
                else if (t == "V" && p.Length >= 3 && fn != null)
                {
                    CVal v = new CVal();
                    v.name = p[1].Trim();
                    if (v.name.Length == 0 || v.name == MAP_KEEP || v.name == MAP_OTHER) throw new FormatException("недопустимое имя значения");
                    if (fn.len > 1)
                    {
                        v.mb = ParseHexBytes(p[2].Trim());
                        if (v.mb == null || v.mb.Length != fn.len) throw new FormatException("нужно байтов: " + fn.len);
                    }
                    else v.masked = Convert.ToInt32(p[2].Trim(), 16);
                    fn.vals.Add(v);
                }
                else FLog("[БАЗА ФУНКЦИЙ] непонятная строка: " + ln);
            }
            catch (Exception ex) { FLog("[БАЗА ФУНКЦИЙ] строка «" + ln + "»: " + ex.Message); }
        }
        // блок и вид — после всех строк: блок может быть описан и после функции
        for (int i = mine; i < all.Count; i++)
            foreach (CFn f in all[i].fns)
            {
                int n = f.len <= 1 ? 1 : f.len;
                f.blk = all[i].blks.Find(delegate(CBlk b) { return f.addr >= b.bas && f.addr + n <= b.bas + b.len; });
                bool sw = f.len <= 1 && f.vals.Count == 2 && ((f.vals[0].masked & f.mask) == 0) != ((f.vals[1].masked & f.mask) == 0);
                f.kind = sw ? 0 : (f.vals.Count == 0 ? 2 : 1);
            }
    }

    // Блоки кодирования всех вариантов базы для шасси и SGBD (без повторов); ничего нет — пустой список.
    List<CBlk> FuncDbBlocksFor(string chassis, string sgbd)
    {
        List<CBlk> r = new List<CBlk>();
        foreach (FunDbVar v in FuncDbVariants(chassis, sgbd))
            foreach (CBlk b in v.blks)
                if (!r.Exists(delegate(CBlk x) { return x.bas == b.bas && x.len == b.len; })) r.Add(b);
        return r;
    }

    // Смена блока (cmbFunMod) или варианта (cmbFunVar): функции выбранного варианта → editBlks/editFns, строки заново.
    // Варианты перечитываются из базы, только когда сменились SGBD или шасси.
    void LoadFunModule()
    {
        if (cmbFunMod == null || funVarFilling) return;
        string sgbd = SgbdOf(cmbFunMod.Text);
        string chassis = ChassisCodeOf(currentProfile);
        if (funDbVars == null || sgbd != funLoadedSgbd || chassis != funLoadedChassis)
        {
            funDbVars = FuncDbVariants(chassis, sgbd);
            funVars = new List<FuncVar>();
            foreach (FunDbVar v in funDbVars)
            {
                FuncVar fv = new FuncVar();
                fv.module = v.module; fv.ci = v.ci; fv.count = v.fns.Count;
                funVars.Add(fv);
            }
            funLoadedSgbd = sgbd; funLoadedChassis = chassis;
            if (cmbFunVar != null)
            {
                funVarFilling = true;
                try
                {
                    cmbFunVar.Items.Clear();
                    foreach (FuncVar fv in funVars) cmbFunVar.Items.Add(fv.module + " · CI " + fv.ci.ToString("X2") + " · функций " + fv.count);
                    if (cmbFunVar.Items.Count > 0) cmbFunVar.SelectedIndex = 0;
                    cmbFunVar.Enabled = cmbFunVar.Items.Count > 1;
                }
                finally { funVarFilling = false; }
            }
            FLog("[ФУНКЦИИ] " + sgbd + " (" + (chassis ?? "шасси ?") + "): вариантов в базе " + funDbVars.Count);
        }
        int vi = cmbFunVar != null ? cmbFunVar.SelectedIndex : 0;
        FunDbVar cur = vi >= 0 && vi < funDbVars.Count ? funDbVars[vi] : null;
        editBlks = cur != null ? cur.blks : null;
        editFns = cur != null ? cur.fns : null;
        editName = cur != null ? cur.module + " CI " + cur.ci.ToString("X2") : null;
        mapBlockCur.Clear(); mapPending.Clear();
        if (sgbd == null) SetFunStatus("Выберите блок.");
        else if (cur == null) SetFunStatus("В базе функций нет данных для " + sgbd + (chassis != null ? " (" + chassis + ")" : "") + ". База: " + FuncDbUserFile());
        else SetFunStatus("Нажмите «СЧИТАТЬ» — будут показаны текущие значения функций.");
        RefreshFunList();
    }

    // «карта сама встанет на подходящий блок под авто»: в cmbFunMod — первый блок профиля, для которого в базе есть данные шасси
    void TryAutoMap()
    {
        if (cmbFunMod == null) return;
        string chassis = ChassisCodeOf(currentProfile);
        for (int i = 0; i < cmbFunMod.Items.Count; i++)
        {
            string sg = SgbdOf(cmbFunMod.Items[i].ToString());
            if (sg == null || FuncDbVariants(chassis, sg).Count == 0) continue;
            if (cmbFunMod.SelectedIndex != i) cmbFunMod.SelectedIndex = i;
            FLog("[БАЗА ФУНКЦИЙ] карта встала на " + sg);
            return;
        }
    }

    void SetFunStatus(string s)
    {
        Ui(delegate { if (lblFunStatus != null) lblFunStatus.Text = s; });
    }

    // (окно) счётчик изменений в строке сведений и в lblMapPending; кнопка записи — только если есть что писать и свободно
    void UpdateFunPending()
    {
        int n = mapPending.Count;
        if (lblFunInfo != null)
            lblFunInfo.Text = editName == null ? "нет данных в базе функций"
                : funLoadedSgbd + " · " + editName + " · блоков " + editBlks.Count + " · функций " + editFns.Count +
                  (mapBlockCur.Count > 0 ? " · прочитано блоков " + mapBlockCur.Count : "") + " · изменений: " + n;
        if (lblMapPending != null) lblMapPending.Text = "изменений: " + n;
        if (btnMapWrite != null) btnMapWrite.Enabled = n > 0 && !busy;
    }

    void StartFunRead()
    {
        lock (_busyLock)
        {
            if (busy || op != 0) return;
            if (funLoadedSgbd == null || editBlks == null || editBlks.Count == 0) { SetFunStatus("Читать нечего: в базе функций нет блоков для этого блока."); return; }
            busy = true;
        }
        Ui(delegate { if (btnFunRead != null) { btnFunRead.Enabled = false; btnFunRead.Text = "ЧИТАЮ..."; } UpdateFunPending(); });
        SetFunStatus("Читаю " + funLoadedSgbd + " …");
        op = 21;
    }

    void StartFunWrite()
    {
        lock (_busyLock)
        {
            if (busy || op != 0) return;
            if (funLoadedSgbd == null || mapPending.Count == 0) { SetFunStatus("Нет изменений — нечего записывать."); return; }
            busy = true;
        }
        Ui(delegate { if (btnFunRead != null) btnFunRead.Enabled = false; UpdateFunPending(); });
        SetFunStatus("Запись в " + funLoadedSgbd + " …");
        op = 20;
    }

    // оп. 21: блоки варианта читаются C_C_LESEN; текущие значения — в строках вкладки и в журнале
    void DoMapRead()
    {
        string sgbd = funLoadedSgbd;
        List<CBlk> blks = editBlks;
        List<CFn> fns = editFns;
        Dictionary<CBlk, byte[]> got = new Dictionary<CBlk, byte[]>();
        int total = blks == null ? 0 : blks.Count;
        Log("[Функции] читаю " + sgbd + " (" + editName + "), блоков: " + total);
        for (int i = 0; i < total && !scanStop; i++)
        {
            CBlk b = blks[i];
            BusyTick(i, total, "Функции: " + b.name);
            byte[] raw = ReadCodingRange(sgbd, b.bas, b.len);
            if (raw == null) { Log("  " + b.name + " @" + b.bas.ToString("X") + ": не прочитан"); continue; }
            got[b] = raw;
            Log("  " + b.name + " @" + b.bas.ToString("X") + " (" + raw.Length + " байт): " + Hex(raw));
            foreach (CFn f in fns)
            {
                int off = f.addr - b.bas;
                if (f.blk == b && f.kind != 2 && off >= 0 && off + (f.len <= 1 ? 1 : f.len) <= raw.Length)
                    Log("     " + f.name + " = " + DecodeCur(f, raw, off));
            }
        }
        BusyTick(total, total, "Функции: готово");
        string st = got.Count == 0 ? "Не прочитан ни один блок (нет связи или блок не отвечает) — см. журнал."
            : "Прочитано блоков " + got.Count + " из " + total + ". Меняйте значения: «Предпросмотр» покажет изменения, «Записать» запишет.";
        Log("  " + st);
        HistoryAdd("funread", sgbd + " · " + editName + " · блоков " + got.Count + "/" + total);
        FunOpDone(blks, got, true, new List<CFn>(), st);
    }

    // оп. 20: очередь mapPending — по блокам: предпросмотр и подтверждение, свежее чтение, бэкап .cod (FIELD MAP@адрес),
    // ApplyMapEdit → WriteCodingRange → перечитать → VerifyMapEdit; не совпало или не записалось — откат RestoreBytes.
    void DoMapWrite()
    {
        string sgbd = funLoadedSgbd;
        List<CBlk> blks = editBlks;
        Dictionary<CFn, CVal> pend = new Dictionary<CFn, CVal>(mapPending);
        Dictionary<CBlk, byte[]> fresh = new Dictionary<CBlk, byte[]>();
        List<CFn> done = new List<CFn>();
        List<CBlk> blocks = new List<CBlk>();
        foreach (CFn f in pend.Keys) if (f.blk != null && !blocks.Contains(f.blk)) blocks.Add(f.blk);
        blocks.Sort(delegate(CBlk a, CBlk b) { return a.bas.CompareTo(b.bas); });
        Log("=== ЗАПИСЬ ФУНКЦИЙ " + sgbd + " (" + editName + "): изменений " + pend.Count + ", блоков " + blocks.Count + " ===");
        string stop = null;
        if (blocks.Count == 0) stop = "Нет изменений — нечего записывать.";
        foreach (CBlk b in blocks)
            if (stop == null && !mapBlockCur.ContainsKey(b)) stop = "Блок " + b.name + " не прочитан — сначала «СЧИТАТЬ».";
        // связь — чтением первого блока; заодно в наборе 0 последнего задания — напряжение этого блока
        if (stop == null && ReadCodingRange(sgbd, blocks[0].bas, blocks[0].len) == null) stop = "Нет связи с " + sgbd + " — запись отменена.";
        double volt = stop == null ? CurrentVolt() : -1;
        string vs = volt < 0 ? "?" : volt.ToString("0.0");
        if (stop == null && volt >= 0 && volt < 13.0) stop = "Напряжение " + vs + " В < 13 В — запись заблокирована. Подключите зарядное.";
        if (stop == null && volt < 0 && Ask("Напряжение не измерено. Подключено ли ЗАРЯДНОЕ (>=13 В)?\nПродолжить запись?", "Напряжение неизвестно") != DialogResult.Yes)
            stop = "Отменено (напряжение неизвестно).";
        if (stop == null && Ask(FunDryText() + "Напряжение " + vs + " В. Записать в " + sgbd + "?", "Подтверждение записи") != DialogResult.Yes)
            stop = "Запись отменена.";
        if (stop != null) { Log("  " + stop); FunOpDone(blks, fresh, false, done, stop); return; }

        int okB = 0, badB = 0;
        foreach (CBlk b in blocks)
        {
            if (scanStop) { Log("  остановлено пользователем."); break; }
            string at = b.name + " @" + b.bas.ToString("X");
            byte[] cur = ReadCodingRange(sgbd, b.bas, b.len);
            if (cur == null) { Log("  " + at + ": не прочитан — блок не пишу."); badB++; continue; }
            byte[] want = (byte[])cur.Clone();
            List<CFn> mine = new List<CFn>();
            foreach (KeyValuePair<CFn, CVal> kv in pend)
            {
                if (kv.Key.blk != b) continue;
                if (ApplyMapEdit(want, kv.Key.addr - b.bas, kv.Key, kv.Value)) mine.Add(kv.Key);
                else Log("  " + kv.Key.name + ": «" + kv.Value.name + "» не ложится в прочитанный блок — пропущено.");
            }
            if (ByteEq(want, cur)) { Log("  " + at + ": уже в нужном состоянии."); fresh[b] = cur; done.AddRange(mine); okB++; continue; }
            string bak = Path.Combine(CodeRoot(), (vin ?? "novin") + "_" + sgbd + "_" + b.bas.ToString("X") + "_BEFORE_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".cod");
            if (!SaveCod(sgbd, sgbd, "MAP@" + b.bas.ToString("X"), cur, bak)) { Log("  ✕ " + at + ": бэкап НЕ ЗАПИСАЛСЯ — блок не пишу (без бэкапа не пишем)."); badB++; continue; }
            Log("  " + at + ": бэкап " + Path.GetFileName(bak) + "\r\n     было:   " + Hex(cur) + "\r\n     пишу:   " + Hex(want));
            bool ok = WriteCodingRange(sgbd, b.bas, want);
            byte[] re = null;
            if (ok) { Thread.Sleep(300); re = ReadCodingRange(sgbd, b.bas, b.len); }
            if (ok && re == null) { Log("  ✕ " + at + ": не удалось перечитать — состояние блока НЕИЗВЕСТНО! Бэкап для отката: " + Path.GetFileName(bak)); badB++; continue; }
            if (ok) foreach (CFn f in mine) if (!VerifyMapEdit(re, f.addr - b.bas, f, pend[f])) { ok = false; Log("  (!)" + f.name + ": прочитано не то, что записано."); }
            if (ok && !ByteEq(re, want)) ok = false;
            if (!ok)
            {
                Log("  (!)" + at + ": ЗАПИСЬ НЕ ПОДТВЕРЖДЕНА — ВОССТАНАВЛИВАЮ из бэкапа...");
                RestoreBytes(sgbd, BuildCBuf(b.bas, cur.Length, cur));
                byte[] back = ReadCodingRange(sgbd, b.bas, b.len);
                if (back != null) fresh[b] = back;
                badB++;
                continue;
            }
            Log("  ✓ " + at + ": ПРОВЕРКА ОК — записано и подтверждено чтением.");
            fresh[b] = re; done.AddRange(mine); okB++;
        }
        string st = badB == 0 ? "Записано и проверено: блоков " + okB + ", изменений " + done.Count + "."
            : "Запись с ошибками: блоков OK " + okB + ", с ошибкой " + badB + " — см. журнал (при несовпадении — откат).";
        Log("=== " + st + " ===");
        HistoryAdd("funwrite", sgbd + " · изменений " + done.Count + " · " + (badB == 0 ? "OK" : "FAIL"));
        FunOpDone(blks, fresh, false, done, st);
    }

    // конец оп. 20/21: снять занятость, затем в окне — новые байты блоков, снятые из очереди изменения, строки, статус.
    // Если за время операции выбрали другой блок/вариант, его данные не трогаются.
    void FunOpDone(List<CBlk> blks, Dictionary<CBlk, byte[]> fresh, bool replace, List<CFn> done, string status)
    {
        EndBusy();
        Ui(delegate
        {
            if (ReferenceEquals(editBlks, blks))
            {
                if (replace) mapBlockCur.Clear();
                foreach (KeyValuePair<CBlk, byte[]> kv in fresh) mapBlockCur[kv.Key] = kv.Value;
                foreach (CFn f in done) mapPending.Remove(f);
            }
            RefreshFunList();
            SetFunStatus(status);
        });
    }
}
