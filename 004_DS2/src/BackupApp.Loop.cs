using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using DS2;

// ---- Цикл операций: допуск операции, снимок адаптеров, кабель, кузов, справочник KMM ----
partial class BackupApp
{
    // EDIABAS стоит — цикл выбрал EdiabasLoopReal. Проверка та же, что в EdiabasLoop, и делается при
    // создании окна: под Mono WRAP — относительное имя, а цикл потом меняет текущую папку на BIN.
    readonly bool ediabasUsed = File.Exists(WRAP);
    static volatile string tmVin;              // VIN текущей машины для телеметрии (TmEv)
    const int WEB_IDLE_MS = 120000;            // веб-страница молчит дольше — опрос шины на паузе

    // ---------- допуск операции ----------

    /// <summary>
    /// Lets an operation run only with an adapter that can do it: an ELM327 for the OBD-II
    /// operations (and for 2/5/24 while the ELM is the active adapter), a K-line cable for 36/37,
    /// otherwise EDIABAS with a K+DCAN/ENET cable. A refusal prints why and ends the busy state that
    /// the Start* method set. Without EDIABAS the ELM-only loop refuses BMW operations itself.
    /// </summary>
    bool AdapterGateOk(int o, bool elmOp)
    {
        if (!OpNeedsAdapter(o)) return true;
        string why = null;
        if (o == 36 || o == 37) { if (KlPort(out why) != null) return true; }
        else if (elmOp || (o >= 28 && o <= 38 && o != 30) || ((o == 2 || o == 5 || o == 24) && elmMode))
        {
            if (elm != null && elm.Ready) return true;
            why = "OBD-адаптер (ELM327) не подключён — подключите его (USB, Bluetooth или Wi-Fi) и повторите.";
        }
        else if (!ediabasUsed) return true;
        else if (!lastEdiabas) { string e = SafeErr(); why = "EDIABAS не запустился" + (string.IsNullOrEmpty(e) ? "" : " (" + e + ")") + " — BMW-операции недоступны."; }
        else if (!lastCable) why = transport == TransportMode.ENET
            ? "ENET-кабель не найден — подключите его к OBD-разъёму и сетевой карте и повторите."
            : "Кабель K+DCAN не найден — подключите его к OBD-разъёму и USB и повторите.";
        else return true;
        Log("Операция " + o + " отклонена: " + why);
        if (_out != null) AppendStyled("\r\n" + why + "\r\n", CErrRed(), FontStyle.Bold);
        liveMonRun = false;                    // живой режим, отмеченный StartMonitor, не начался
        EndBusy();
        return false;
    }

    // ---------- снимок адаптеров ----------

    /// <summary>
    /// Once per idle tick: lists the present adapters (FTDI cables, ENET, the ELM327 engine, the KKL
    /// port) with the link result of this tick, picks the active one (AdapterHub.PickActive) and
    /// stores the snapshot. From it come elmMode (the active adapter is an ELM/STN/J2534 engine)
    /// and the status fields lastEdiabas/lastCable/lastComm/lastVolt/lastIgn.
    /// </summary>
    void AdapterTick()
    {
        var items = new List<AdapterInfo>();
        string elmSlot = elm == null ? null : (ElmSlotId() ?? "elm:" + elmComPort);
        // BMW-кабель: связь — по пробе EDIABAS этого тика (bmwProbe*)
        foreach (string[] f in FtdiPorts())
        {
            string slot = "ftdi:" + f[0];
            if (string.Equals(slot, elmSlot, StringComparison.OrdinalIgnoreCase)) continue;  // это ELM на FTDI — ниже
            AdapterKind k = FtdiKind(slot, f[1]);
            bool bmw = k == AdapterKind.Kdcan;
            items.Add(SlotInfo(slot, k, f[0], null, bmw && ediabasUsed && transport == TransportMode.KDCAN, bmw && ediabasInit, bmw ? BmwProbeResult(slot) : 0));
        }
        if (transport == TransportMode.ENET && enetAdapterIp != null)
        {
            string slot = "net:" + enetAdapterIp;
            items.Add(SlotInfo(slot, AdapterKind.Enet, enetAdapterIp, null, ediabasUsed, ediabasInit, BmwProbeResult(slot)));
        }
        // ELM327 / OBDLink / J2534: ответ машины — ElmProbe; во время операции адаптер не трогаем
        double ev = -1, ei = -1;
        int elmRes = 0;
        if (elm != null)
        {
            if (!busy) elmRes = ElmProbe(out ev, out ei) ? 1 : 2;
            items.Add(SlotInfo(elmSlot, SlotKind(elmSlot, elm.IsStn ? AdapterKind.Stn : AdapterKind.Elm), elmComPort, elmVer, true, elm.Ready, elmRes));
        }
        if (kklPort != null && Array.Exists(SerialPortNames(), p => string.Equals(p, kklPort, StringComparison.OrdinalIgnoreCase)))
            items.Add(SlotInfo("com:" + kklPort, AdapterKind.Kkl, kklPort, null, true, false, 0));

        AdapterInfo[] arr = items.ToArray();
        AdapterSnapshot prev = lastSnapshot;
        string act = AdapterHub.PickActive(arr, prev == null ? null : prev.ActiveId, pinnedId, busy);
        AdapterInfo a = Array.Find(arr, x => string.Equals(x.Id, act, StringComparison.OrdinalIgnoreCase));
        lastSnapshot = new AdapterSnapshot(arr, act, pinnedId, a == null ? null : a.Name + (a.Port == null ? "" : " · " + a.Port));

        lastEdiabas = ediabasUsed && ediabasInit;
        lastCable = items.Exists(x => x.Kind == AdapterKind.Kdcan || x.Kind == AdapterKind.Enet);
        lastComm = a != null && a.Comm == CommState.Yes;
        if (a == null) { lastVolt = -1; lastIgn = -1; }
        else if (string.Equals(a.Id, bmwProbeId, StringComparison.OrdinalIgnoreCase) && bmwProbeComm != 0)
        { lastVolt = bmwProbeComm == 1 ? bmwProbeVolt : -1; lastIgn = bmwProbeComm == 1 ? bmwProbeIgn : -1; }
        else if (a.Id == elmSlot && elmRes != 0) { lastVolt = ev; lastIgn = ei; }

        bool em = a != null && (a.Kind == AdapterKind.Elm || a.Kind == AdapterKind.Stn || a.Kind == AdapterKind.J2534);
        if (em != elmMode)
        {
            elmMode = em;
            FLog("[АДАПТЕР] " + (em ? "режим OBD-II: " : "режим BMW: ") + (lastSnapshot.ActiveName ?? "адаптера нет"));
            ResetCarState();
            ApplyElmUiMode(em);
            UpdateVehicleLine();
        }
        // в режиме OBD-II VIN читаем у ЭБУ через адаптер — один раз, когда машина ответила
        if (em && elmRes == 1 && vin == null && !vinTried)
        {
            vinTried = true;
            vin = ElmReadVinTm();
            if (vin != null) { FLog("[ELM] VIN " + vin); UpdateVehicleLine(); }
        }
        adapterTick++;
    }

    // результат пробы BMW-кабеля этого тика для слота: 0 — не пробовали, 1 — ответил, 2 — молчит
    int BmwProbeResult(string slot)
    {
        return string.Equals(bmwProbeId, slot, StringComparison.OrdinalIgnoreCase) ? bmwProbeComm : 0;
    }

    /// <summary>
    /// One adapter of the snapshot. A probe result (1 answered, 2 silent, 0 none this tick) moves
    /// the slot's counters in ProbeState: CommYes and CommNo count the current run of answers or
    /// silences, and the link state follows the run.
    /// </summary>
    AdapterInfo SlotInfo(string slot, AdapterKind kind, string port, string model, bool supported, bool opened, int result)
    {
        AdapterProbeState ps = ProbeState(slot);
        if (result == 1) { ps.CommYes++; ps.CommNo = 0; ps.EverComm = true; }
        else if (result == 2) { ps.CommNo++; ps.CommYes = 0; }
        CommState c = ps.CommYes > 0 ? CommState.Yes : ps.CommNo > 0 ? CommState.No : CommState.Unknown;
        return new AdapterInfo(slot, kind, port, AdapterHub.KindName(kind), model ?? ps.Model, supported, opened, c, ps.CommYes, ps.CommNo, ps.EverComm, null);
    }

    static string[] SerialPortNames()
    {
        try { return SerialPort.GetPortNames(); } catch { return new string[0]; }
    }

    AdapterInfo ActiveItem()
    {
        AdapterSnapshot s = lastSnapshot;
        if (s == null || s.ActiveId == null) return null;
        return Array.Find(s.Items, x => string.Equals(x.Id, s.ActiveId, StringComparison.OrdinalIgnoreCase));
    }

    AdapterKind ActiveKind()
    {
        AdapterInfo a = ActiveItem();
        return a == null ? AdapterKind.Unknown : a.Kind;
    }

    // COM-порт активного кабеля (K+DCAN или KKL), иначе null
    string ActiveCablePort()
    {
        AdapterInfo a = ActiveItem();
        return a != null && (a.Kind == AdapterKind.Kdcan || a.Kind == AdapterKind.Kkl) ? a.Port : null;
    }

    // отвечает ли сейчас хоть один адаптер снимка
    bool AnyAdapterComm()
    {
        AdapterSnapshot s = lastSnapshot;
        return s != null && Array.Exists(s.Items, x => x.Comm == CommState.Yes);
    }

    bool KdcanIsActive(string port)
    {
        AdapterSnapshot s = lastSnapshot;
        return port != null && s != null && string.Equals(s.ActiveId, "ftdi:" + port, StringComparison.OrdinalIgnoreCase);
    }

    bool EnetIsActive()
    {
        AdapterSnapshot s = lastSnapshot;
        return enetAdapterIp != null && s != null && string.Equals(s.ActiveId, "net:" + enetAdapterIp, StringComparison.OrdinalIgnoreCase);
    }

    // ---------- FTDI-кабели (драйвер FTDIBUS, реестр Windows) ----------

    // {COM-порт, экземпляр устройства} каждого живого устройства FTDI с COM-портом
    List<string[]> FtdiPorts()
    {
        var r = new List<string[]>();
        foreach (string id in LiveDevices("FTDIBUS"))
        {
            string p = PortNameOfInstance(id);
            if (p != null) r.Add(new[] { p, id });
        }
        return r;
    }

    /// <summary>
    /// Kind of the FTDI adapter in the slot: the recorded one, else classified once by the USB bus
    /// description (OP-COM, HEX-CAN, otherwise K+DCAN) and recorded. The USB instance id holds the
    /// FTDI serial without the port letter: FTDIBUS\VID_0403+PID_6001+A50285BIA\0000 → A50285BI.
    /// </summary>
    AdapterKind FtdiKind(string slot, string instanceId)
    {
        AdapterKind k = SlotKind(slot, AdapterKind.Unknown);
        if (k != AdapterKind.Unknown) return k;
        string[] seg = instanceId.Split('\\');
        string serial = seg.Length > 1 && seg[1].LastIndexOf('+') >= 0 ? seg[1].Substring(seg[1].LastIndexOf('+') + 1) : null;
        if (serial != null && serial.Length > 1 && serial.EndsWith("A")) serial = serial.Substring(0, serial.Length - 1);
        k = PnpInfo.ClassifyFtdi(PnpInfo.BusReportedDescription(serial));
        SetSlotKind(slot, k);
        FLog("[FTDI] " + slot + ": " + AdapterHub.KindName(k));
        return k;
    }

    // опрос FTDI-портов: каждый новый порт классифицируется в слот "ftdi:COMx"
    void TickFtdi()
    {
        foreach (string[] f in FtdiPorts()) FtdiKind("ftdi:" + f[0], f[1]);
    }

    bool IsFtdiPort(string portUpper)
    {
        return FtdiPorts().Exists(f => string.Equals(f[0], portUpper, StringComparison.OrdinalIgnoreCase));
    }

    // COM-порт подключённого кабеля K+DCAN, иначе null
    string FtdiComLive()
    {
        foreach (string[] f in FtdiPorts())
            if (FtdiKind("ftdi:" + f[0], f[1]) == AdapterKind.Kdcan) return f[0];
        return null;
    }

    bool KdcanPortPresent(out string port)
    {
        port = FtdiComLive();
        return port != null;
    }

    // ---------- EDIABAS и состояние машины ----------

    void EdiabasRestart(string reason)
    {
        FLog("[EDIABAS] перезапуск: " + reason);
        TransportApiRestart();
        FLog("[EDIABAS] apiInitExt = " + ediabasInit + (ediabasInit ? "" : "   ошибка: " + SafeErr()));
    }

    // всё, что узнали о машине: VIN, кузов, источник напряжения, двигатель — определяется заново
    void ResetCarState()
    {
        vin = null; vinTried = false; chassisChecked = false; mismatchCode = null;
        voltSrcTried = false; voltSgbd = null; voltJob = null; voltRes = null;
        engineTried = false; detectedEngine = null; engineSgbd = null;
    }

    // кнопка «Обновить»: цикл определит машину заново на следующем тике
    void DetectNow()
    {
        if (busy || op != 0) { FLog("[ОБНОВИТЬ] идёт операция — определение машины после её окончания"); return; }
        ResetCarState();
        lastGoodProbe = null; noCommTicks = 0; reinitTries = 0;
        FLog("[ОБНОВИТЬ] машина определяется заново");
        UpdateVehicleLine();
    }

    static void TmSetVin(string vin)
    {
        if (string.Equals(tmVin, vin, StringComparison.Ordinal)) return;
        tmVin = vin;
    }

    // окно спрятано, веб-сервер работает, но страница давно не спрашивала /api — опрос шины не нужен
    bool WebIdlePause()
    {
        return webRun && !Visible && unchecked(Environment.TickCount - lastWebPoll) > WEB_IDLE_MS;
    }

    // ---------- профиль и кузов ----------

    // BMW-режим: работает EDIABAS (или его заменитель), и активный адаптер — не OBD-II (ELM327)
    bool BmwMode() { return ediabasUsed && !elmMode; }

    static readonly Regex ChassisRx = new Regex(@"(?<![A-Z0-9])[EFGIRU][0-9]{2}(?![0-9])");

    /// <summary>
    /// Chassis code of a profile name: the first code such as E70, F15, G30, I01 or R56 in it
    /// ("E70 — BMW X5" → E70). A name starting with «Авто» gives "Авто"; no code gives null.
    /// </summary>
    string ChassisCodeOf(string profile)
    {
        if (string.IsNullOrEmpty(profile)) return null;
        if (profile.StartsWith("Авто", StringComparison.OrdinalIgnoreCase)) return "Авто";
        Match m = ChassisRx.Match(profile.ToUpperInvariant());
        return m.Success ? m.Value : null;
    }

    Dictionary<string, string[]> ChassisAnchorMap() { return ChassisAnchorsBase; }

    /// <summary>
    /// Idents an anchor block: 0 — no reply; 1 — a reply whose part number is not in the KMM
    /// reference; 2 — the part number is a KMM variant of this block. why names the part (and the
    /// KMM variant with its chassis); the caller names the block.
    /// </summary>
    int AnchorProbe(string sgbd, int timeoutMs, out string why)
    {
        why = null;
        if (!JobOkMs(sgbd, "ident", timeoutMs)) return 0;
        string hw = IdentTextAny("SACHNR_HW", "BMW_HW_NR", "HW_NR", "BMW_SACHNR", "SACHNR", "ID_BMW_NR", "ID_HW_NR");
        KmmVariant kv = KmmLookup(sgbd, hw);
        if (kv != null) { why = "деталь " + hw + " — KMM-вариант " + kv.name + " (кузов " + kv.chassis + ")"; return 2; }
        IdentConfirmed(out why);
        return 1;
    }

    // ---------- справочник KMM: варианты блоков по номерам деталей ----------

    volatile Dictionary<string, List<KmmVariant>> kmm;   // SGBD → варианты; null до KmmLoad

    /// <summary>
    /// Loads the KMM reference: the user file %LOCALAPPDATA%\Diagnost\kmm.txt first, then the packed
    /// kmm.txt. Plain UTF-8 text, '#' starts a comment, one part number per line:
    ///   SGBD;вариант;кузов;BMW ID;номер детали;дата выпуска
    ///   JBBF70;JBBF70_E70;E70;3417;9147229;200703
    /// Lines with the same SGBD and variant make one variant. The part number is compared by its
    /// digits without leading zeros; the date is ГГГГММ or ГГГГММДД. The first line of a part wins.
    /// kmmReady is set when the load is over, with or without data.
    /// </summary>
    void KmmLoad()
    {
        var map = new Dictionary<string, List<KmmVariant>>(StringComparer.OrdinalIgnoreCase);
        int n = 0;
        string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost", "kmm.txt");
        if (File.Exists(user))
        {
            try { n += ParseKmmLines(File.ReadAllLines(user, Encoding.UTF8), map); }
            catch (Exception ex) { FLog("KmmLoad польз.файл: " + ex.Message); }
        }
        string[] packed = PackLines("kmm.txt");
        if (packed != null) n += ParseKmmLines(packed, map);
        kmm = map;
        kmmReady = true;
        FLog(n > 0 ? "[KMM] загружено: " + n + " деталей, блоков " + map.Count : "[KMM] справочник пуст — чужой кузов по якорям не объявляется");
    }

    int ParseKmmLines(string[] lines, Dictionary<string, List<KmmVariant>> map)
    {
        int n = 0;
        foreach (string line in lines)
        {
            string l = line.Trim();
            if (l.Length == 0 || l.StartsWith("#")) continue;
            string[] f = l.Split(';');
            int id;
            if (f.Length < 6 || !int.TryParse(f[3].Trim(), out id)) continue;
            string sgbd = f[0].Trim(), name = f[1].Trim(), part = KmmPart(f[4]), date = f[5].Trim();
            if (sgbd.Length == 0 || part.Length == 0) continue;
            List<KmmVariant> vs;
            if (!map.TryGetValue(sgbd, out vs)) map[sgbd] = vs = new List<KmmVariant>();
            KmmVariant kv = vs.Find(x => string.Equals(x.name, name, StringComparison.OrdinalIgnoreCase));
            if (kv == null) { kv = new KmmVariant { sgbd = sgbd, name = name, chassis = f[2].Trim(), bmwId = id }; vs.Add(kv); }
            if (kv.partToDate.ContainsKey(part)) continue;
            kv.partToDate[part] = date;
            if (date.Length > 0 && (kv.firstDate == null || string.CompareOrdinal(date, kv.firstDate) < 0)) kv.firstDate = date;
            n++;
        }
        return n;
    }

    static string KmmPart(string s) { return DigitsOf(s).TrimStart('0'); }

    bool KmmHasSgbd(string sgbd)
    {
        var m = kmm; List<KmmVariant> vs;
        return m != null && sgbd != null && m.TryGetValue(sgbd, out vs) && vs.Count > 0;
    }

    // вариант KMM блока, к которому относится номер детали; null — не известен
    KmmVariant KmmLookup(string sgbd, string hwNr)
    {
        var m = kmm; List<KmmVariant> vs;
        string part = KmmPart(hwNr);
        if (m == null || sgbd == null || part.Length == 0 || !m.TryGetValue(sgbd, out vs)) return null;
        return vs.Find(x => x.partToDate.ContainsKey(part));
    }

    // дата выпуска детали, иначе первая дата варианта
    string KmmDate(KmmVariant kv, string hwNr)
    {
        string d;
        if (kv == null) return null;
        return kv.partToDate.TryGetValue(KmmPart(hwNr), out d) && d.Length > 0 ? d : kv.firstDate;
    }

    // ГГГГММ → ММ.ГГГГ, ГГГГММДД → ДД.ММ.ГГГГ; иное — как есть
    string FormatKmmDate(string raw)
    {
        string d = DigitsOf(raw);
        if (d.Length == 8) return d.Substring(6, 2) + "." + d.Substring(4, 2) + "." + d.Substring(0, 4);
        if (d.Length == 6) return d.Substring(4, 2) + "." + d.Substring(0, 4);
        return raw;
    }
}
