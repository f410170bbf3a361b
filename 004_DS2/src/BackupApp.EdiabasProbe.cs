/*
 * Prepares the diagnostic link and reads basic vehicle data through the EDIABAS API for the
 * BackupApp form. A transport change picks ENET or K+DCAN, rewrites OBD.INI, swaps in a matching
 * EDIABAS.INI and restarts the API under _apiLock. It then clears the cached vehicle facts (VIN,
 * voltage source, engine SGBD) so they are looked up again. Voltage, VIN, engine variant and
 * coding bytes are all read the same way: run a job, then scan its result sets by name. Start and
 * the ELM starters only mark the form busy, prepare the UI and set op, whose title TitleForOp
 * gives; the O2 helpers read oxygen sensors through the elm adapter.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

/// <summary>
/// Приложение диагностики: проверяет блоки (SGBD) через EDIABAS.
/// Каждый модуль — [сокращение, sgbd, главный job].
/// </summary>
partial class BackupApp : Form
{
    // порт K+DCAN из OBD.INI (null — не задан или файл не читается)
    string ReadObdPort() {
        // Any read error, such as a missing file or no access, is swallowed, so the caller just
        // sees null.
        try {
            // Takes the first line that begins with Port=, ignoring section headers. The prefix
            // test ignores only case: "port=com3" gives "COM3", while "Port = COM3" is not
            // matched.
            foreach (string line in File.ReadAllLines(@"C:\EDIABAS\BIN\OBD.INI")) {
                string t = line.Trim();
                if (t.StartsWith("Port=", StringComparison.OrdinalIgnoreCase)) return t.Substring(5).Trim().ToUpper();
            }
        } catch { }
        // Reached when the file has no matching Port= line or could not be read.
        return null;
    }

    // экземпляры устройств, которые драйвер сейчас обслуживает (по разделу Enum службы)
    static List<string> LiveDevices(string service) {
        List<string> list = new List<string>();
        try {
            // A driver service's Enum subkey lists the device instances currently bound to it, in
            // values named 0, 1, 2 … and a Count value that gives how many there are.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + service + @"\Enum")) {
                if (k == null) return list;
                int cnt = 0;
                object raw = k.GetValue("Count");
                // Count is used only when it is stored as a DWORD (a boxed int). Any other type
                // leaves cnt at zero, so no instances are returned.
                if (raw is int) cnt = (int)raw;
                // Clamped to 0..64, which bounds the loop even if Count holds a bad value.
                if (cnt < 0) cnt = 0;
                else if (cnt > 64) cnt = 64;
                for (int i = 0; i < cnt; i++) {
                    // Values are named by decimal index. A missing or non-string value is skipped,
                    // and the loop goes on to the next index.
                    string id = k.GetValue(i.ToString(CultureInfo.InvariantCulture)) as string;
                    if (!string.IsNullOrEmpty(id)) list.Add(id);
                }
            }
        } catch { }
        // The list is empty when the service or its Enum key is absent, or when the registry read
        // throws.
        return list;
    }

    // COM-порт экземпляра устройства (PortName из Device Parameters)
    static string PortNameOfInstance(string instanceId) {
        try {
            // The instance path from LiveDevices is appended under Enum. That device's Device
            // Parameters key holds the COM name assigned to it.
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + instanceId + @"\Device Parameters")) {
                if (k == null) return null;
                string port = k.GetValue("PortName") as string;
                // Upper-cased so it compares directly with what ReadObdPort returns, e.g. "com4"
                // -> "COM4".
                return string.IsNullOrEmpty(port) ? null : port.ToUpperInvariant();
            }
        } catch { }
        return null;
    }

    // прописывает порт в OBD.INI, остальные строки файла сохраняются
    bool WriteObdPort(string com) {
        string path = @"C:\EDIABAS\BIN\OBD.INI";
        try {
            // The same encoding is used for reading and writing, so the lines that are not
            // rewritten keep their bytes.
            Encoding enc = Encoding.Default;
            // A missing file is created with just an [OBD] section and the port.
            if (!File.Exists(path)) {
                File.WriteAllText(path, "[OBD]\r\nPort=" + com + "\r\n", enc);
                return true;
            }
            string text = File.ReadAllText(path, enc);
            // The pattern is multiline and case-insensitive. It replaces every Port line,
            // including indented ones or ones with spaces around '=', by "Port=" + com. If there
            // is no such line, the file is right-trimmed and the line is appended.
            if (Regex.IsMatch(text, @"(?im)^\s*Port\s*="))
                text = Regex.Replace(text, @"(?im)^\s*Port\s*=.*$", "Port=" + com);
            else
                text = text.TrimEnd() + "\r\nPort=" + com + "\r\n";
            File.WriteAllText(path, text, enc);
            return true;
        } catch {
            // Any IO or access failure is reported only as false.
            return false;
        }
    }

    // заголовок для выполняемой работы
    static string TitleForOp(int o) {
        // Maps an operation code held in op to the status title shown while that operation runs;
        // unknown codes get the generic title.
        switch (o) {
            case 1: return "Создаю резервную копию…";
            case 2: return "Опрашиваю модули на ошибки…";
            case 3: return "Считываю кодировку…";
            case 4: return "Записываю кодировку…";
            case 5: return "Стираю ошибки…";
            case 6: return "Ищу доступные тесты…";
            case 7: return "Выполняю тест…";
            case 8: return "Читаю опции модуля…";
            case 9: return "Записываю опцию…";
            case 10: return "Анализирую сон модулей…";
            case 11: return "Снимаю паспорт авто…";
            case 12: return "Читаю пробег…";
            case 13: return "Читаю живые данные…";
            case 14: return "Строю план диагностики…";
            case 15: return "Читаю комплектацию (VO/FA)…";
            case 16: return "Читаю сервисные интервалы (CBS)…";
            case 17: return "Читаю сажевый фильтр (DPF)…";
            case 18: return "Перезапускаю модуль…";
            case 19: return "Сбрасываю сервисный счётчик…";
            case 20: return "Записываю изменения по карте…";
            case 21: return "Считываю кодировку по карте…";
            case 22: return "Читаю условия в момент ошибки…";
            case 23: return "Читаю OBD-готовность…";
            case 24: return "Живой монитор…";
            case 25: return "Ищу активации модуля…";
            case 26: return "Выполняю активацию…";
            case 27: return "Снимаю паспорт (модули · пробег · комплектация)…";
            case 28: return "Читаю живые датчики (OBD-II)…";
            case 29: return "Читаю готовность (OBD-II)…";
            case 30: return "Пишу графики поездки… (остановка — кнопкой на вкладке ГРАФИКИ)";
            case 31: return "Тест катализатора: пишу зонды… (остановка — кнопкой СТОП)";
            case 32: return "Читаю условия в момент ошибки (OBD-II)…";
            case 33: return "Сканирую все блоки…";
            case 34: return "Читаю батарею гибрида…";
            case 35: return "Стираю ошибки по блокам…";
            case 36: return "K-line: обзваниваю адреса блоков… (остановка — кнопкой СТОП)";
            case 37: return "K-line: стираю ошибки по блокам…";
            case 38: return "Снимаю паспорт (OBD-II)…";
            default: return "Работаю…";
        }
    }

    /// <summary>
    /// Every code from 1 to 38 needs the diagnostic adapter; 0, negative and larger codes do not.
    /// </summary>
    static bool OpNeedsAdapter(int o) { return o >= 1 && o <= 38; }

    // запуск фоновой работы (одна за раз)
    void Start(int o) {
        // _busyLock makes the busy check and the busy set one atomic step, so two requests cannot
        // both pass the check.
        lock (_busyLock) {
            // While an operation is running, a new request is dropped without a message.
            if (busy) return;
            // Backup: checklist row i is taken to be MODS[i], so the rows and MODS must stay in
            // the same order.
            if (o == 1) {
                reqMods.Clear();
                for (int i = 0; i < clb.Items.Count; i++)
                    if (clb.GetItemChecked(i)) reqMods.Add(MODS[i]);
                // If nothing is checked, the method logs and returns without setting busy or op.
                if (reqMods.Count == 0) { Log("Отметьте хотя бы один блок."); return; }
                busy = true;
                Ui(delegate {
                    btnBackup.Enabled = false;
                    btnBackup.Text = "СОЗДАЮ...";
                    if (btnOpen != null) btnOpen.Enabled = false;
                });
            } else if (o == 2) {
                busy = true;
                Ui(delegate {
                    // Error read: page 1 is shown and _out is pointed at txtErrors. Its text and
                    // its link and style ranges are cleared, so old highlighting cannot land on
                    // the new output.
                    ShowPage(1);
                    btnErrors.Enabled = false;
                    btnErrors.Text = "ЧИТАЮ ОШИБКИ...";
                    _out = txtErrors;
                    txtErrors.Clear();
                    linkRanges.Clear();
                    styleRanges.Clear();
                });
            } else if (o == 4) {
                // Writing coding needs codeWriteFile to be chosen beforehand; without it nothing
                // starts and op is unchanged.
                if (codeWriteFile == null) return;
                busy = true;
                Ui(delegate { btnCodeWrite.Enabled = false; });
            }
            // op is set last, inside the lock. For codes other than 1, 2 and 4, busy is not set in
            // this method.
            op = o;
        }
    }

    // [TRANSPORT] G/I-шасси — ENET, остальные — K+DCAN
    static TransportMode TransportForChassis(string chassis) {
        // With no chassis code the link falls back to K+DCAN.
        if (string.IsNullOrEmpty(chassis)) return TransportMode.KDCAN;
        char c = char.ToUpper(chassis[0]);
        // Only the first letter counts: "G30" -> ENET, "F10" -> K+DCAN.
        return (c == 'G' || c == 'I') ? TransportMode.ENET : TransportMode.KDCAN;
    }

    // ENET-кабель: поднятый Ethernet с адресом 169.254.* или 192.168.10.*
    string DetectEnetAdapter() {
        try {
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces()) {
                // Only wired Ethernet interfaces that are up are considered; wireless and down
                // links are skipped.
                if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet) continue;
                foreach (UnicastIPAddressInformation ua in ni.GetIPProperties().UnicastAddresses) {
                    if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    string ip = ua.Address.ToString();
                    if (ip.StartsWith("169.254.") || ip.StartsWith("192.168.10.")) return ip;
                }
            }
        } catch (Exception ex) {
            // An enumeration failure is logged and treated as no cable.
            FLog("DetectEnetAdapter искл: " + ex.Message);
        }
        return null;
    }

    bool EnetPresent() {
        // As a side effect, stores the found address in enetAdapterIp, or null when none is found.
        enetAdapterIp = DetectEnetAdapter();
        return enetAdapterIp != null;
    }

    // OBD.INI под K+DCAN: порт (если известен) и Interface=STD:OBD, остальное не трогаем
    void WriteObdIniForKdcan(string com) {
        try {
            string path = @"C:\EDIABAS\BIN\OBD.INI";
            if (!File.Exists(path)) {
                // A new file gets a Port line only when com is known, and an Interface=STD:OBD
                // line in every case.
                File.WriteAllText(path, "[OBD]\r\n" + (com == null ? "" : "Port=" + com + "\r\n") + "Interface=STD:OBD\r\n", Encoding.Default);
                FLog("[ТРАНСПОРТ] OBD.INI создан -> K+DCAN " + (com ?? "(порт не известен)"));
                return;
            }
            string text = File.ReadAllText(path, Encoding.Default);
            // When com is null, any existing Port line is left as it is.
            if (com != null) {
                if (Regex.IsMatch(text, @"(?im)^\s*Port\s*="))
                    text = Regex.Replace(text, @"(?im)^\s*Port\s*=.*$", "Port=" + com);
                else
                    text = text.TrimEnd() + "\r\nPort=" + com + "\r\n";
            }
            // Interface is set to STD:OBD whether or not the line existed, with the same
            // replace-or-append rule as Port.
            if (Regex.IsMatch(text, @"(?im)^\s*Interface\s*="))
                text = Regex.Replace(text, @"(?im)^\s*Interface\s*=.*$", "Interface=STD:OBD");
            else
                text = text.TrimEnd() + "\r\nInterface=STD:OBD\r\n";
            File.WriteAllText(path, text, Encoding.Default);
            FLog("[ТРАНСПОРТ] OBD.INI -> K+DCAN " + (com ?? "(порт прежний)") + " (остальные настройки сохранены)");
        } catch (Exception ex) {
            FLog("WriteObdIniForKdcan искл: " + ex.Message);
        }
    }

    // подменяет EDIABAS.INI готовым вариантом под режим (если он отличается)
    void SwapEdiabasIni(TransportMode mode) {
        try {
            // One prepared copy per transport sits in BIN next to EDIABAS.INI; the chosen one is
            // copied over it.
            string variant = mode == TransportMode.ENET ? "EDIABAS(ENET).INI" : "EDIABAS(STD).INI";
            string src = Path.Combine(BIN, variant);
            string dst = Path.Combine(BIN, "EDIABAS.INI");
            // If the variant file is missing, the current EDIABAS.INI stays unchanged.
            if (!File.Exists(src)) {
                FLog("[ТРАНСПОРТ] нет варианта " + variant + " — пропускаю swap");
                return;
            }
            FileInfo fs = new FileInfo(src);
            FileInfo fd = File.Exists(dst) ? new FileInfo(dst) : null;
            // Bytes are compared only when the sizes match; different sizes go straight to the
            // copy. Identical content skips the overwrite.
            if (fd != null && fs.Length == fd.Length) {
                try {
                    byte[] a = File.ReadAllBytes(src);
                    byte[] b = File.ReadAllBytes(dst);
                    bool same = true;
                    // The arrays have equal length here because the file sizes matched. An
                    // exception during the comparison falls through to the copy.
                    for (int i = 0; i < a.Length; i++)
                        if (a[i] != b[i]) { same = false; break; }
                    if (same) {
                        FLog("[ТРАНСПОРТ] EDIABAS.INI уже " + variant);
                        return;
                    }
                } catch { }
            }
            File.Copy(src, dst, true);
            FLog("[ТРАНСПОРТ] EDIABAS.INI <- " + variant);
        } catch (Exception ex) {
            FLog("SwapEdiabasIni искл: " + ex.Message);
        }
    }

    // смена режима: настройки EDIABAS, перезапуск API и сброс всего, что узнали о машине
    void ApplyTransport(TransportMode mode, bool force) {
        // The same mode without force does nothing, so repeated calls neither restart the API nor
        // clear the cached data.
        if (!force && mode == transport) return;
        // transport is updated before the INI files are written; failures in those steps show up
        // only in the log.
        transport = mode;
        SwapEdiabasIni(mode);
        // The port from FtdiComLive is written; a null keeps the existing Port line, as
        // WriteObdIniForKdcan allows.
        if (mode == TransportMode.KDCAN) WriteObdIniForKdcan(FtdiComLive());
        // The API restart runs only when the file named by WRAP exists.
        if (File.Exists(WRAP)) TransportApiRestart();
        // Everything learned through the previous link is reset here. This lets the VIN, the
        // chassis check, the voltage source and the engine be found again over the new transport.
        vin = null;
        vinTried = false;
        chassisChecked = false;
        mismatchCode = null;
        voltSrcTried = false;
        voltSgbd = null; voltJob = null; voltRes = null;
        engineTried = false;
        detectedEngine = null;
        engineSgbd = null;
        FLog("[ТРАНСПОРТ] активный режим: " + mode);
    }

    void TransportApiRestart() {
        // _apiLock keeps other API users from running between apiEnd and the new apiInitExt.
        lock (_apiLock) {
            // Errors from ending the old session are ignored, so the new init still runs.
            try { Ediabas.API.apiEnd(); } catch { }
            try {
                // ediabasInit records whether the new session started; an exception sets it to
                // false.
                ediabasInit = Ediabas.API.apiInitExt("", "", "DIAGNOST", "");
            } catch (Exception ex) {
                ediabasInit = false;
                FLog("apiInitExt после смены транспорта: " + ex.Message);
            }
        }
    }

    // напряжение и зажигание из set 0 после ident; если нет — ищем в блоках
    void ReadVolt(out double volt, out double ign) {
        // -1 marks an unknown value for both outputs.
        volt = -1; ign = -1;
        int iv;
        // Reads set 0 of the job that was just run, which must be ident. Values are in millivolts,
        // e.g. 12450 -> 12.45 V. UBATTCURRENT is tried first, then UBATT, then UBATTHISTORY; zero
        // or negative counts as absent.
        if (Ediabas.API.apiResultLong(out iv, "UBATTCURRENT", 0) && iv > 0) volt = iv / 1000.0;
        if (volt < 0 && Ediabas.API.apiResultLong(out iv, "UBATT", 0) && iv > 0) volt = iv / 1000.0;
        if (volt < 0 && Ediabas.API.apiResultLong(out iv, "UBATTHISTORY", 0) && iv > 0) volt = iv / 1000.0;
        // The ignition value is kept only when it is non-negative; a negative reading leaves -1.
        if (Ediabas.API.apiResultLong(out iv, "IGNITIONCURRENT", 0)) ign = iv >= 0 ? iv / 1000.0 : -1;
        // set0Dumped limits the dump to the first call. ApplyTransport does not reset it.
        if (!set0Dumped) {
            set0Dumped = true;
            try { DumpSet0(); } catch { }
        }
        // The fallback runs other jobs and so replaces the current results. For that reason the
        // dump of set 0 above must come first.
        if (volt < 0) {
            double mv = ReadVoltFromModule();
            if (mv > 0) volt = mv;
        }
    }

    void DumpSet0() {
        StringBuilder sb = new StringBuilder("set0 после ident: ");
        ushort cnt;
        // Result indexes run from 1 up to the count apiResultNumber reports for set 0. Every name
        // whose text can be read is appended as name=value.
        if (Ediabas.API.apiResultNumber(out cnt, 0)) {
            for (ushort i = 1; i <= cnt; i++) {
                string n, tx;
                if (Ediabas.API.apiResultName(out n, i, 0) && Ediabas.API.apiResultText(out tx, n, 0, ""))
                    sb.Append(n + "=" + (tx ?? "") + "; ");
            }
        } else sb.Append("(apiResultNumber set0 = false)");
        FLog(sb.ToString());
    }

    /// <summary>
    /// A wrapper that drops the ignition reading and returns only the battery voltage.
    /// </summary>
    double CurrentVolt() {
        double v, ignV;
        ReadVolt(out v, out ignV);
        return v;
    }

    double ReadVoltFromModule() {
        // Once a source is known, only its job is rerun and the remembered result name is read. If
        // that fails, the result is -1 and no new search starts.
        if (voltSgbd != null && voltJob != null) {
            try { if (JobOk(voltSgbd, voltJob, 600)) { double v2 = ScanVoltByName(voltRes); if (v2 > 0) return v2; } } catch { }
            return -1;
        }
        // voltSrcTried allows one search until ApplyTransport clears it. An empty MODS also gives
        // -1.
        if (voltSrcTried || MODS == null) return -1;
        voltSrcTried = true; // не более одного поиска на сессию
        // Each candidate must answer ident before its VoltJobs are tried. The first job whose
        // results give a value that NormVolt accepts is cached in voltSgbd, voltJob and voltRes.
        foreach (string sg in OrderedVoltCandidates()) {
            try {
                if (!JobOk(sg, "ident", 400)) continue;
                foreach (string j in VoltJobs) {
                    if (!JobOk(sg, j, 600)) continue;
                    string rn;
                    double v2 = ScanVoltDiscover(out rn);
                    if (v2 > 0) {
                        voltSgbd = sg; voltJob = j; voltRes = rn;
                        FLog("Напряжение из блока: " + sg + "/" + j + " [" + rn + "] = " + v2.ToString("0.0") + " В");
                        return v2;
                    }
                }
            } catch { }
        }
        FLog("Напряжение из блока не найдено — показываю «—» (некритично).");
        return -1;
    }

    List<string> OrderedVoltCandidates() {
        List<string> all = new List<string>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Collects the distinct SGBD names from MODS in profile order, skipping duplicates
        // case-insensitively.
        if (MODS != null)
            foreach (object[] m in MODS) {
                string sg = (string)m[1];
                if (!string.IsNullOrEmpty(sg) && seen.Add(sg)) all.Add(sg);
            }
        List<string> ordered = new List<string>();
        HashSet<string> used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Modules whose upper-cased name contains a VoltModHints entry come first, grouped in hint
        // order. The rest follow in profile order. Because the name is upper-cased before the
        // test, only upper-case hints can match.
        foreach (string h in VoltModHints)
            foreach (string a in all)
                if (!used.Contains(a) && a.ToUpper().Contains(h)) { ordered.Add(a); used.Add(a); }
        foreach (string a in all) if (used.Add(a)) ordered.Add(a);
        // At most ten candidates are probed, which bounds the search time.
        if (ordered.Count > 10) ordered = ordered.GetRange(0, 10);
        return ordered;
    }

    /// <summary>
    /// Any result name that contains a VoltBad entry is excluded from both voltage scans.
    /// </summary>
    static bool IsBadVolt(string up) { foreach (string b in VoltBad) if (up.Contains(b)) return true; return false; }


    double ScanVoltDiscover(out string foundName) {
        foundName = null;
        ushort sets;
        if (!Ediabas.API.apiResultSets(out sets)) return -1;
        string an;
        // Sets run from 0 through sets inclusive, so set 0 is searched as well.
        for (ushort s = 0; s <= sets; s++) {
            ushort cnt;
            if (!Ediabas.API.apiResultNumber(out cnt, s)) continue;
            for (ushort i = 1; i <= cnt; i++) {
                if (!Ediabas.API.apiResultName(out an, i, s)) continue;
                string up = an.ToUpper();
                if (IsBadVolt(up)) continue;
                bool good = false;
                // First pass: only names that contain a VoltStrong entry are considered.
                foreach (string st in VoltStrong) if (up.Contains(st)) { good = true; break; }
                if (!good) continue;
                double v;
                if (TryResultVolt(an, s, out v)) { foundName = an; return v; }
            }
        }
        // Second pass, reached only when the first pass found no plausible value: it accepts any
        // name containing SPANNUNG or VERSORGUNG.
        for (ushort s = 0; s <= sets; s++) {
            ushort cnt;
            if (!Ediabas.API.apiResultNumber(out cnt, s)) continue;
            for (ushort i = 1; i <= cnt; i++) {
                if (!Ediabas.API.apiResultName(out an, i, s)) continue;
                string up = an.ToUpper();
                if (IsBadVolt(up)) continue;
                if (up.Contains("SPANNUNG") || up.Contains("VERSORGUNG")) {
                    double v;
                    if (TryResultVolt(an, s, out v)) { foundName = an; return v; }
                }
            }
        }
        return -1;
    }

    double ScanVoltByName(string name) {
        // A null name, meaning no remembered result, gives -1 without calling the API.
        if (name == null) return -1;
        ushort sets;
        if (!Ediabas.API.apiResultSets(out sets)) return -1;
        // The first set in which the name yields a plausible voltage wins.
        for (ushort s = 0; s <= sets; s++) {
            double v;
            if (TryResultVolt(name, s, out v)) return v;
        }
        return -1;
    }

    bool TryResultVolt(string name, ushort set, out double volts) {
        volts = -1;
        string tx;
        // The text form is tried first and accepts comma decimals, e.g. "12,6" -> 12.6 -> kept
        // because it lies in 6..18.
        if (Ediabas.API.apiResultText(out tx, name, set, "")) {
            double d;
            if (double.TryParse((tx ?? "").Replace(',', '.').Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d)) {
                double nv = NormVolt(d);
                if (nv > 0) { volts = nv; return true; }
            }
        }
        int iv;
        // The integer form is the fallback, e.g. 12600 -> NormVolt -> 12.6.
        if (Ediabas.API.apiResultLong(out iv, name, set)) {
            double nv = NormVolt(iv);
            if (nv > 0) { volts = nv; return true; }
        }
        return false;
    }

    static double NormVolt(double raw) {
        // The scale is inferred from the magnitude (volts, tenths, hundredths or millivolts), and
        // each is mapped back into 6..18 V. For example, 138 -> 13.8, 1380 -> 13.8 and 13800 ->
        // 13.8; 20 and 200 fall between the ranges and give -1.
        if (raw >= 6 && raw <= 18) return raw;
        if (raw >= 60 && raw <= 180) return raw / 10.0;
        if (raw >= 600 && raw <= 1800) return raw / 100.0;
        if (raw >= 6000 && raw <= 18000) return raw / 1000.0;
        return -1;
    }
	
    // SGBD группы двигателя по семейству шасси (F/G/I — G_MOTOR, иначе D_MOTOR)
    string GroupMotorSgbd() {
        // Only the first letter of the chassis code matters; an unknown chassis gives D_MOTOR.
        string ch = ChassisCodeOf(currentProfile) ?? "";
        return (ch.Length > 0 && (ch[0] == 'F' || ch[0] == 'G' || ch[0] == 'I')) ? "G_MOTOR" : "D_MOTOR";
    }
	
    static bool LooksLikeEngineSgbd(string up) {
        // A prefix test on an upper-cased SGBD name. Besides the listed prefixes, any name made of
        // D followed by a digit counts, e.g. "D7X". "D_MOTOR" does not, because '_' is not a
        // digit.
        return up.StartsWith("DDE") || up.StartsWith("DME") || up.StartsWith("MSD") || up.StartsWith("MSV")
            || up.StartsWith("MEVD") || up.StartsWith("MEV") || up.StartsWith("MVD") || up.StartsWith("MV1")
            || up.StartsWith("ME9") || up.StartsWith("ME17") || up.StartsWith("ME7") || up.StartsWith("MED")
            || up.StartsWith("MSS") || up.StartsWith("MS4") || up.StartsWith("MS_") || up.StartsWith("BMS")
            || up.StartsWith("EMS") || (up.Length > 1 && up[0] == 'D' && char.IsDigit(up[1]));
    }

    // кандидаты для опроса двигателя: группа, моторные SGBD профиля, затем общий список
    List<string> BuildEngineCandidates() {
        List<string> cand = new List<string>();
        HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string baseCand = GroupMotorSgbd();
        // The group SGBD goes first and is marked as seen, so the later loops cannot add it again.
        cand.Add(baseCand); seen.Add(baseCand);
        if (MODS != null)
            foreach (object[] m in MODS) {
                string sg = (string)m[1];
                if (string.IsNullOrEmpty(sg)) continue;
                // A profile module is added only if its name passes the engine prefix test.
                if (!LooksLikeEngineSgbd(sg.ToUpper())) continue;
                if (seen.Add(sg)) cand.Add(sg);
            }
        // EngineSgbds then extends the list with the names not already present, so the profile's
        // own modules are tried before it.
        foreach (string fb in EngineSgbds)
            if (seen.Add(fb)) cand.Add(fb);
        return cand;
    }

    // отработавшую SGBD запоминаем, чтобы остальные не дёргать
    // настоящие моторные SGBD профиля (D_*/G_*) опрашивать всегда; чужие двигатели — только ДО первого ответа
    void RememberEngineSgbd(string sg, string variant) {
        // The first SGBD that answers wins; later calls do nothing until ApplyTransport clears
        // engineSgbd.
        if (engineSgbd != null) return;
        if (string.IsNullOrEmpty(sg)) return;
        string up = sg.ToUpper();
        // A specific, non-group SGBD that answered is remembered directly.
        if (!up.StartsWith("D_") && !up.StartsWith("G_")) { engineSgbd = sg; FLog("[ДВИГАТЕЛЬ] отвечает " + sg + " — остальные моторные SGBD профиля опрашивать не буду"); return; }
        // For a group SGBD, the VARIANTE answer must equal a profile module's SGBD. If nothing
        // matches, nothing is remembered and later candidates can still set it.
        if (MODS == null || string.IsNullOrEmpty(variant)) return;
        foreach (object[] mm in MODS) {
            string modSgbd = (string)mm[1];
            if (string.Equals(modSgbd, variant, StringComparison.OrdinalIgnoreCase)) {
                engineSgbd = modSgbd;
                FLog("[ДВИГАТЕЛЬ] группа " + sg + " -> " + modSgbd + " (по VARIANTE) — остальные моторные SGBD профиля опрашивать не буду");
                return;
            }
        }
    }

    // подпись блока по справочнику текущего профиля
    string LabelOfSgbd(string sgbd) {
        // Returns the label column of the first MODS row whose SGBD matches case-insensitively, or
        // null.
        if (MODS == null || string.IsNullOrEmpty(sgbd)) return null;
        foreach (object[] m in MODS)
            if (string.Equals((string)m[1], sgbd, StringComparison.OrdinalIgnoreCase)) return (string)m[0];
        return null;
    }

    /// <summary>
    /// Looks up the label in MODS, then runs the full check.
    /// </summary>
    bool SkipAltEngine(string sgbd) { return SkipAltEngine(sgbd, LabelOfSgbd(sgbd)); }
    bool SkipAltEngine(string sgbd, string label) {
        // Nothing is skipped until an engine SGBD is known, and the one that answered is never
        // skipped.
        if (engineSgbd == null || string.IsNullOrEmpty(sgbd)) return false;
        if (string.Equals(sgbd, engineSgbd, StringComparison.OrdinalIgnoreCase)) return false;
        string up = sgbd.ToUpper();
        // Group SGBDs (D_* and G_*) are always polled.
        if (up.StartsWith("D_") || up.StartsWith("G_")) return false;
        if (!LooksLikeEngineSgbd(up) || !LooksLikeEngineSgbd(engineSgbd.ToUpper())) return false;
        // A module is skipped only when both names look like engine SGBDs and its label contains
        // "двигател". For example, with engineSgbd "DME…", an SGBD "DDE…" labelled as an engine
        // gives true.
        return label != null && label.IndexOf("двигател", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    // определение двигателя по VARIANTE моторных SGBD
    void DetectEngine() {
        ModelInfo ml = CurModel();
        // Skipped when no model is selected or when the model code is Авто.
        if (ml == null || string.Equals(ml.code, "Авто", StringComparison.OrdinalIgnoreCase)) return;
        foreach (string sg in BuildEngineCandidates()) {
            try {
                // Group SGBDs get a longer ident timeout than specific ones.
                if (!JobOkMs(sg, "ident", sg.StartsWith("D_") || sg.StartsWith("G_") ? 10000 : 6000)) continue;
                // Set0Text reads from the ident that was just run.
                string variant = Set0Text("VARIANTE");
                FLog("двигатель проба " + sg + ": VARIANTE=" + (string.IsNullOrEmpty(variant) ? "(пусто)" : variant));
                if (string.IsNullOrEmpty(variant)) continue;
                // The SGBD is remembered even when MatchEngine finds nothing, so SkipAltEngine can
                // still prune later polls.
                RememberEngineSgbd(sg, variant);
                string det = MatchEngine(ml, variant);
                // The first match ends the search; otherwise the next candidate is tried.
                if (det != null) { detectedEngine = det; FLog("двигатель определён: " + sg + " / " + variant + " -> " + det); return; }
            } catch { }
        }
        FLog("двигатель: не распознан по справочнику (см. пробы выше — пришлите лог для точной настройки).");
    }

    string TryReadVin() {
        // Each distinct SGBD from MODS is tried once with every job in VinJobs.
        HashSet<string> seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        string frag7 = null;
        if (MODS != null) {
            foreach (object[] m in MODS) {
                string sg = (string)m[1];
                if (string.IsNullOrEmpty(sg) || !seen.Add(sg)) continue;
                foreach (string j in VinJobs) {
                    try {
                        if (JobOk(sg, j, 400)) {
                            string v = ScanVin();
                            if (v != null) {
                                // A full 17-character VIN ends the whole search at once.
                                if (v.Length >= 17) { FLog("VIN(17) найден: " + sg + "/" + j + " -> " + v); return v; }
                                // Only the first 7-character fragment is kept, and the search goes
                                // on in case a full VIN turns up.
                                if (frag7 == null) frag7 = v;
                            }
                        }
                    } catch { }
                }
            }
        }
        if (frag7 != null) { FLog("VIN(7, полный 17-значный блоками не отдан) -> " + frag7); return frag7; }
        FLog("VIN не найден ни по одному модулю профиля.");
        return null;
    }

    string ScanVin() {
        ushort sets;
        if (!Ediabas.API.apiResultSets(out sets)) return null;
        string best7 = null;
        for (ushort s = 0; s <= sets; s++) {
            ushort cnt;
            if (!Ediabas.API.apiResultNumber(out cnt, s)) continue;
            for (ushort i = 1; i <= cnt; i++) {
                string n;
                if (!Ediabas.API.apiResultName(out n, i, s)) continue;
                string tx;
                if (!Ediabas.API.apiResultText(out tx, n, s, "")) continue;
                tx = (tx ?? "").Trim();
                // Within one job's results, a 17-character value is returned at once. Otherwise
                // the first 7-character value from a field with a VIN-like name is kept.
                if (IsVin17(tx)) return tx;
                if (best7 == null && IsVin7(tx, n)) best7 = tx;
            }
        }
        return best7;
    }

    static bool IsVin17(string v) {
        // Exactly 17 characters, all letters or digits.
        if (v == null || v.Length != 17) return false;
        foreach (char c in v) if (!char.IsLetterOrDigit(c)) return false;
        return true;
    }

    /// <summary>
    /// Exactly 7 letters or digits, and the result name must contain FG, VIN or FAHRGE; this keeps
    /// unrelated 7-character values out.
    /// </summary>
    static bool IsVin7(string v, string field) {
        if (v == null || v.Length != 7) return false;
        foreach (char c in v) if (!char.IsLetterOrDigit(c)) return false;
        string up = (field ?? "").ToUpper();
        return up.Contains("FG") || up.Contains("VIN") || up.Contains("FAHRGE");
    }

    // === КОДИРОВКА ===
    byte[] CaptureCoding(out string field) {
        field = null;
        ushort sets;
        if (!Ediabas.API.apiResultSets(out sets)) return null;
        StringBuilder sb = new StringBuilder("C_C_LESEN результаты: ");
        // самый длинный бинарный результат (формат 9) — приоритетнее остальных
        byte[] bestBin = null; string binField = null;
        byte[] bestAny = null; string anyField = null;
        for (ushort s = 0; s <= sets; s++) {
            ushort cnt;
            if (!Ediabas.API.apiResultNumber(out cnt, s)) continue;
            for (ushort i = 1; i <= cnt; i++) {
                string n;
                if (!Ediabas.API.apiResultName(out n, i, s)) continue;
                int fmt = -1;
                // If the format lookup fails, fmt stays -1, so that result can only become a
                // bestAny candidate.
                try { Ediabas.API.apiResultFormat(out fmt, n, s); } catch { }
                int blen = 0;
                byte[] bytes = null;
                try {
                    byte[] data; ushort len;
                    // Only results with at least one binary byte are candidates. Only the first
                    // len bytes are copied into a new array.
                    if (Ediabas.API.apiResultBinary(out data, out len, n, s) && len > 0) {
                        blen = len;
                        bytes = new byte[len];
                        Array.Copy(data, bytes, len);
                    }
                } catch { }
                // Every result name is logged with its format and binary length, whether or not it
                // is chosen.
                sb.Append(n + "(f" + fmt + (blen > 0 ? ",bin" + blen : "") + ") ");
                if (bytes != null) {
                    // The longest format-9 result across all sets wins. On equal length the
                    // earlier one stays, because the test is a strict >. The field is recorded as
                    // name@set, e.g. "NAME@2".
                    if (fmt == 9) { if (bestBin == null || bytes.Length > bestBin.Length) { bestBin = bytes; binField = n + "@" + s; } }
                    if (bestAny == null || bytes.Length > bestAny.Length) { bestAny = bytes; anyField = n + "@" + s; }
                }
            }
        }
        FLog(sb.ToString());
        // With no format-9 result, the longest binary of any format is returned. If no result had
        // bytes, both the array and field are null.
        if (bestBin != null) { field = binField; return bestBin; }
        field = anyField;
        return bestAny;
    }

    // [ELM327] тест катализатора
    void StartElmCat() {
        // Follows the same busy pattern as Start, but without _busyLock; op 31 is the catalyst
        // test in TitleForOp.
        if (busy) return;
        busy = true;
        // Output goes to the info page: page 0 is shown, _out is set to txtInfo, and its text and
        // ranges are cleared.
        Ui(delegate { ShowPage(0); _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); });
        op = 31;
    }

    // [ELM327] стоп-кадр (условия в момент ошибки)
    void StartElmFreeze() {
        if (busy) return;
        busy = true;
        Ui(delegate { ShowPage(0); _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); });
        // op 32 is the OBD-II freeze-frame read in TitleForOp.
        op = 32;
    }

    // выбираем датчики кислорода: передний — широкополосный 0x24/0x34 или узкополосный 0x14,
    // задний — 0x15, затем 0x25, затем 0x35
    bool PickO2Pids(out byte frontPid, out bool frontWide, out byte rearPid) {
        // A zero PID means no sensor was chosen for that position.
        frontPid = 0; rearPid = 0; frontWide = false;
        // The front sensor prefers wideband PID 0x24, then 0x34, then narrowband 0x14. frontWide
        // tells ReadO2 which formula to use.
        if (elm.PidSupported(0x24)) { frontPid = 0x24; frontWide = true; }
        else if (elm.PidSupported(0x34)) { frontPid = 0x34; frontWide = true; }
        else if (elm.PidSupported(0x14)) { frontPid = 0x14; frontWide = false; }
        if (elm.PidSupported(0x15)) rearPid = 0x15;
        else if (elm.PidSupported(0x25)) rearPid = 0x25;
        else if (elm.PidSupported(0x35)) rearPid = 0x35;
        // The pair is usable only when both a front and a rear sensor were found.
        return frontPid != 0 && rearPid != 0;
    }

    double ReadO2(byte pid, bool wide) {
        byte[] d;
        // NaN marks a failed or null read, so callers can tell it apart from a real value.
        if (!elm.ReadMode01(pid, out d) || d == null) return double.NaN;
        // Wideband: the first two bytes form a ratio, (256*A+B)/32768. For example, A=0x80, B=0x00
        // -> 1.0.
        if (wide) { if (d.Length < 2) return double.NaN; return ((256.0 * d[0]) + d[1]) / 32768.0; }
        // Narrowband: the first byte divided by 200 gives volts, e.g. 0x5A (90) -> 0.45 V.
        return d[0] / 200.0;
    }
}
