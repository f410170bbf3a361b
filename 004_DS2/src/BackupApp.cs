/*
 * Runs the background worker of the diagnostic window and the chassis checks it relies on.
 * EdiabasLoop picks one of two loops, depending on whether the EDIABAS wrapper file exists. Each
 * loop takes a numbered request from `op`, clears it, gates it through AdapterGateOk and
 * dispatches it to a Do* method; between requests it polls the adapter and refreshes the status.
 * In the EDIABAS loop, idle ticks probe control units with "ident", read the VIN once, and confirm
 * the chassis through DetectChassisAnchor. A mismatch sets `mismatchCode` and shows a dialog,
 * while an "Авто" profile sets `pendingAutoProfile`, which a later idle tick applies through
 * ApplyProfile on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

partial class BackupApp : Form
{
    /// <summary>
    /// Returns the chassis code confirmed by anchor control units, or null when nothing is
    /// confirmed. AnchorProbe results are read as 0 for no answer, 1 or more for an answer, and 2
    /// or more for an answer identified against the reference data. First the anchors of the
    /// selected chassis are probed with a 1500 ms timeout, and any answer returns the selected
    /// code. Then anchors of other chassis on the same transport are probed with 600 ms, and only
    /// an identified answer names a different chassis.
    /// </summary>
    string DetectChassisAnchor()
    {
        var map = ChassisAnchorMap();
        string cur = ChassisCodeOf(currentProfile);
        // Cleared first so a null result never leaves the reason from an earlier detection for
        // ShowChassisMismatch or the log to show.
        chassisAnchorWhy = null;
        string why;

        // 1) якоря ТЕКУЩЕГО кузова: идеальный случай — блок ответил и подтвердил
        //    кузов выбранного профиля. Каждый блок опрашиваем не более одного раза.
        var tried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // An empty current code, or one missing from the map, skips straight to the second stage.
        if (!string.IsNullOrEmpty(cur) && map.ContainsKey(cur))
            foreach (string anchorSgbd in map[cur])
            {
                // The `tried` set is shared by both stages, so an anchor listed under several
                // chassis is probed at most once per call, even if it failed in the first stage.
                if (!tried.Add(anchorSgbd)) continue;
                // A thrown probe is treated like no answer, and the loop moves on to the next
                // anchor.
                try { if (AnchorProbe(anchorSgbd, 1500, out why) >= 1)
                    { chassisAnchorWhy = why;
                      FLog("[КУЗОВ] якорь выбранного " + cur + " (" + anchorSgbd + ") подтверждён: " + why + " — совпадает");
                      return cur; } } catch { }
            }

        // 2) якоря ДРУГИХ кузовов ТОГО ЖЕ транспорта. Якорь, общий с выбранным кузовом,
        //    подтверждает выбранный кузов; чужой кузов объявляем только когда ответ
        //    опознан по справочнику, иначе — без решения.
        foreach (var kv in map)
        {
            // Skips the selected chassis, which stage one already covered, and any chassis whose
            // transport differs from the active one, since its units can't answer on this bus.
            if (string.Equals(kv.Key, cur, StringComparison.OrdinalIgnoreCase)) continue;
            if (TransportForChassis(kv.Key) != transport) continue;
            foreach (string anchorSgbd in kv.Value)
            {
                if (!tried.Add(anchorSgbd)) continue;
                // Anchors without KMM data are not probed at all, because an answer could not be
                // identified; they stay in `tried`, so they are not retried in this call.
                if (!KmmHasSgbd(anchorSgbd))
                {
                    FLog("[КУЗОВ] якорь " + anchorSgbd + " (" + kv.Key + ") пропущен: нет данных KMM для подтверждения");
                    continue;
                }
                try
                {
                    int r = AnchorProbe(anchorSgbd, 600, out why);
                    if (r == 0) continue;
                    bool isOwn = false;
                    string[] ownAnchors;
                    if (!string.IsNullOrEmpty(cur) && map.TryGetValue(cur, out ownAnchors))
                        foreach (string c in ownAnchors) if (string.Equals(c, anchorSgbd, StringComparison.OrdinalIgnoreCase)) { isOwn = true; break; }
                    if (isOwn)
                    {
                        // якорь принадлежит и выбранному кузову — это НАШ кузов
                        chassisAnchorWhy = why;
                        FLog("[КУЗОВ] общий якорь " + anchorSgbd + " подтверждён и выбранному " + cur + " (" + why + ") — совпадает");
                        return cur;
                    }
                    // Example: r = 1 means the unit answered but its part was not identified, so
                    // the loop moves on; r = 2 returns this map key as the detected chassis.
                    if (r < 2) { FLog("[КУЗОВ] " + anchorSgbd + " (" + kv.Key + ") ответил, но деталь справочнику не известна — чужой кузов НЕ объявляю"); continue; }
                    chassisAnchorWhy = why;
                    FLog("[КУЗОВ] подтверждён якорь " + kv.Key + " (" + anchorSgbd + ": " + why + "), а выбран " + cur);
                    // When several foreign chassis could answer, the first one in map enumeration
                    // order wins.
                    return kv.Key;
                }
                catch { }
            }
        }
        FLog("[КУЗОВ] якоря не подтвердили кузов (нет ответа / ответил чужой блок) — без вердикта");
        return null;
    }

    /// <summary>
    /// Returns the first profile name, in key order, whose chassis code equals `code` ignoring
    /// case. Returns null when there are no profiles, the code is empty, or nothing matches.
    /// </summary>
    string FindProfileByChassis(string code)
    {
        if (profiles == null || string.IsNullOrEmpty(code)) return null;
        foreach (string n in profiles.Keys) if (string.Equals(ChassisCodeOf(n), code, StringComparison.OrdinalIgnoreCase)) return n;
        return null;
    }

    void ShowChassisMismatch(string detectedCode)
    {
        // `match` can be null when no profile exists for the detected chassis; the dialog still
        // appears, but answering Yes then changes nothing.
        string match = FindProfileByChassis(detectedCode);
        string sel = ChassisCodeOf(currentProfile);
        string why = chassisAnchorWhy;
        DialogResult r = MsgBoxFront("Похоже, подключён кузов " + detectedCode + (match != null ? "  (" + match + ")" : "") + ",\n" + "а сейчас выбран " + sel + "  (" + currentProfile + ").\n\n" + (why != null ? "Опознан по: " + why + "\n\n" : "") + "С неправильным кузовом данные и кодирование могут быть НЕВЕРНЫ.\n\n" + "Переключить на " + detectedCode + "?", "Кузов не совпадает с авто", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1);
        if (r == DialogResult.Yes && match != null)
        {
            // Switching is refused while an operation runs, the same rule ApplyProfile enforces,
            // and the user is told to switch from the chassis list afterwards.
            if (busy || op != 0) { MessageBox.Show(this, "Сейчас выполняется операция — переключите кузов после её окончания (список «Кузов» сверху).", "Занято", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The flag is raised only while the combo selection is set, and ApplyProfile is then
            // called explicitly, so the profile is applied once through this path.
            suppressProfile = true;
            try { cmbChassis.SelectedItem = match; } catch { }
            suppressProfile = false;
            ApplyProfile(match);
        }
    }

    /// <summary>
    /// Looks up model data by the chassis code of the current profile. A null code becomes the
    /// empty string, so an unknown code simply yields null.
    /// </summary>
    ModelInfo CurModel()
    {
        if (models == null) return null;
        ModelInfo m;
        if (!models.TryGetValue(ChassisCodeOf(currentProfile) ?? "", out m)) return null;
        return m;
    }

    /// <summary>
    /// Returns the engine name whose key is the longest one found inside `probe`, matched
    /// case-insensitively by uppercasing both. Example: with keys "N57" and "N57D30" and probe
    /// "n57d30o1", both match, and the longer key's name is returned. Equal-length matches keep the
    /// first one, because only a strictly longer key replaces it. An empty key never wins.
    /// </summary>
    string MatchEngine(ModelInfo mi, string probe)
    {
        if (mi == null || string.IsNullOrEmpty(probe)) return null;
        string u = probe.ToUpper();
        string best = null; int blen = 0;
        foreach (EngMap e in mi.engines)
        {
            string k = e.key.ToUpper();
            if (k.Length > blen && u.IndexOf(k, StringComparison.Ordinal) >= 0) { best = e.name; blen = k.Length; }
        }
        return best;
    }

    /// <summary>
    /// Builds the vehicle caption and applies it on the UI thread. The first line comes from the
    /// first case that applies: decoded VIN, manual brand or connection hint in the non-BMW mode,
    /// then the K-line note, the bare profile name, the auto-scan note, or the
    /// make/model/body/years text.
    /// </summary>
    void UpdateVehicleLine()
    {
        if (lblVehicle == null) return;
        ModelInfo mi = CurModel();
        string t;
        bool olderBmw = !BmwMode();
        // VIN decoding is only attempted outside BmwMode; in that mode `decoded` stays null and
        // the chain falls through to the profile-based text.
        string decoded = olderBmw ? CarDb.DecodeVin(vin) : null;
        if (decoded != null) t = decoded;
        else if (olderBmw) t = !string.IsNullOrEmpty(elmBrandManual) ? elmBrandManual + " — марка выбрана вручную" : (elmMode ? "Марка по VIN не определилась — выберите её в шапке (или машина старше ~2008)" : "Подключите — ELM327 (USB, Bluetooth, BLE, WiFi), кабель K+DCAN или ENET (BMW F/G)");
        else if (KlMode) t = "Другая марка по K-line: зажигание ВКЛ → плитка K-LINE в СЕРВИСЕ (BMW-функции скрыты)";
        else if (mi == null) t = currentProfile;
        else if (string.Equals(mi.code, "Авто", StringComparison.OrdinalIgnoreCase)) t = "Авто-скан — выберите кузов в списке для точных данных";
        else { t = (mi.make ?? "BMW") + " " + (mi.model ?? "") + " (" + mi.code + ")"; if (!string.IsNullOrEmpty(mi.body)) t += " · " + mi.body; if (!string.IsNullOrEmpty(mi.years)) t += " · " + mi.years; }
        var bits = new System.Collections.Generic.List<string>();
        // VINs shorter than 17 characters get a different label, so a short body number still
        // shows.
        if (vin != null) bits.Add((vin.Length >= 17 ? "VIN: " : "VIN (№ кузова): ") + vin);
        if (detectedEngine != null) bits.Add("двигатель: " + detectedEngine);
        // The mismatch warning replaces the first line only while `mismatchCode` still differs
        // from the selected chassis, so switching to the detected chassis clears it on the next
        // update.
        bool warn = mismatchCode != null && !string.Equals(mismatchCode, ChassisCodeOf(currentProfile), StringComparison.OrdinalIgnoreCase);
        if (warn) t = "⚠ Похоже, это " + mismatchCode + ", а выбран " + ChassisCodeOf(currentProfile) + " — смените кузов или нажмите «Обновить»";
        string txt = t; if (bits.Count > 0) txt += "\r\n" + string.Join("   ·   ", bits.ToArray());
        // `vehicleLine` keeps only the first line, without the VIN and engine details.
        vehicleLine = t;
        Ui(delegate { lblVehicle.Text = txt; lblVehicle.ForeColor = warn ? CErrRed() : CText(); });
        Ui(delegate { if (btnElmHv != null) btnElmHv.Visible = elmUiOn && ElmHybridFamily(); if (cmbBrand != null) cmbBrand.Enabled = elmUiOn && CarDb.BrandFromVin(vin) == null; });
        TmSetVin(vin);
        // Copied into a local so the delegate uses this call's VIN even if the field changes
        // before the UI thread runs it.
        string v2 = vin;
        if (!string.IsNullOrEmpty(v2)) Ui(delegate { RefreshCarDocs(v2); });
    }

    /// <summary>
    /// Built-in block list. Each row is {display name, SGBD name, flag}; ApplyProfile uses the flag
    /// to decide which blocks enter the coding, option, map and function lists. Every row appears
    /// in the backup checklist and the test list.
    /// </summary>
    List<object[]> DefaultE70()
    {
        return new List<object[]> {
            new object[]{"CAS — доступ / иммобилайзер", "CAS", true},
            new object[]{"FRM — модуль света", "FRM_70", true},
            new object[]{"KOMBI — приборная панель", "KOMB70", true},
            new object[]{"ACSM — airbag / безопасность", "ACSM2", true},
            new object[]{"SZL — рулевая колонка", "SZL", true},
            new object[]{"IHKA — климат-контроль", "IHKA", false},
            new object[]{"DSC — тормоза / стабилизация", "DSC_87", true},
            new object[]{"EGS — АКПП", "EGS", false},
            new object[]{"EHC — пневмоподвеска", "EHC_70", true},
            new object[]{"VGSG — раздатка (xDrive)", "VGSG70", true},
            new object[]{"FZD — центр крыши", "FZD_70", true},
            new object[]{"HKL — дверь багажника", "HKL_70", true},
            new object[]{"CID — центральный дисплей", "CID_E70", false},
        };
    }

    /// <summary>
    /// Switches the active chassis profile and rebuilds everything derived from it: transport,
    /// vehicle line, AI session and every block list. Unknown names, or a running operation, leave
    /// the state unchanged.
    /// </summary>
    void ApplyProfile(string name)
    {
        if (profiles == null || !profiles.ContainsKey(name)) return;
        // профиль кузова НЕ переключаем посреди операции: MODS, VIN, якоря, кабель.
        if (busy || op != 0) { FLog("[ПРОФИЛЬ] операция выполняется — смена профиля отклонена"); return; }
        pendingAutoProfile = null;
        currentProfile = name;
        SaveProfileChoice(name);
        // MODS is replaced by a fresh array rather than edited in place; the worker loop copies
        // the reference once per tick, so a tick keeps using one list.
        MODS = profiles[name].ToArray();
        // Car state and the last block that answered belong to the old chassis, so both are
        // dropped before the new transport is applied.
        ResetCarState(); lastGoodProbe = null;
        TransportMode want = TransportForChassis(ChassisCodeOf(name));
        ApplyTransport(want, false);
        UpdateVehicleLine();
        ApplyKlUi();
        // Профиль кузова меняет текущую AI-сессию, только если она не привязана к другой машине
        // (ключа нет или он помечен профилем); смена машины делается кнопкой «Очистить».
        if (aiKey == null || aiKey.StartsWith("_")) AiSwitchSession("_" + name, "Выбран кузов «" + name + "» — диалог продолжен. Если это другая машина — нажмите «Очистить».", true);
        clb.Items.Clear();
        // All profile blocks start checked for backup; the coding list below takes only rows whose
        // third item is true.
        foreach (object[] m in MODS) clb.Items.Add((string)m[0], true);
        UpdateToggle();
        UpdateBackupEnabled();
        cmbCodeMod.Items.Clear();
        foreach (object[] m in MODS) if ((bool)m[2]) cmbCodeMod.Items.Add((string)m[0]);
        if (cmbCodeMod.Items.Count > 0) cmbCodeMod.SelectedIndex = 0;
        cmbTestMod.Items.Clear();
        foreach (object[] m in MODS) cmbTestMod.Items.Add((string)m[0]);
        // The engine entry is added after the profile blocks, so it is always the last test
        // target.
        cmbTestMod.Items.Add("Двигатель (D_MOTOR)");
        if (cmbTestMod.Items.Count > 0) cmbTestMod.SelectedIndex = 0;
        if (cmbOptMod != null)
        {
            cmbOptMod.Items.Clear();
            foreach (object[] m in MODS) if ((bool)m[2]) cmbOptMod.Items.Add((string)m[0]);
            if (cmbOptMod.Items.Count > 0) cmbOptMod.SelectedIndex = 0;
            ShowOptFuncsOffline();
        }
        if (cmbMapMod != null)
        {
            cmbMapMod.Items.Clear();
            foreach (object[] m in MODS) if ((bool)m[2]) cmbMapMod.Items.Add((string)m[0]);
            if (cmbMapMod.Items.Count > 0) cmbMapMod.SelectedIndex = 0;
            // Map edits and loaded function data refer to the old chassis's blocks, so they are
            // cleared and writing is disabled until a map is read again.
            editBlks = null; editFns = null; editName = null;
            funLoadedSgbd = null; funLoadedChassis = null;
            mapBlockCur.Clear(); mapPending.Clear(); mapFilter = "";
            if (txtMapFilter != null) txtMapFilter.Text = "";
            if (gridMap != null) gridMap.Rows.Clear();
            if (lblMapInfo != null) lblMapInfo.Text = "карта не загружена";
            if (lblMapPending != null) lblMapPending.Text = "изменений: 0";
            if (btnMapWrite != null) btnMapWrite.Enabled = false;
        }
        if (cmbFunMod != null)
        {
            cmbFunMod.Items.Clear();
            foreach (object[] m in MODS) if ((bool)m[2]) cmbFunMod.Items.Add((string)m[0]);
            if (cmbFunMod.Items.Count > 0)
            {
                // Setting SelectedIndex to its current value raises no change event, so
                // LoadFunModule is called directly in that case.
                if (cmbFunMod.SelectedIndex == 0) LoadFunModule();
                else cmbFunMod.SelectedIndex = 0; // индекс не меняется -> строки перечитаем сами
                TryAutoMap(); // карта сама встанет на подходящий блок под авто
            }
            else { if (cmbFunVar != null) { cmbFunVar.Items.Clear(); cmbFunVar.Enabled = false; } RefreshFunList(); }
        }
        Log("Профиль: " + name + " (" + MODS.Length + " блоков)");
    }

    /// <summary>
    /// Returns the SGBD name for a display name by exact, case-sensitive comparison, or null when
    /// no profile block matches.
    /// </summary>
    string SgbdOf(string friendly)
    {
        foreach (object[] m in MODS) if ((string)m[0] == friendly) return (string)m[1];
        return null;
    }

    /// <summary>
    /// Returns profile blocks whose uppercased SGBD name contains a hint, grouped in hint order.
    /// Blocks matching no hint are not included, and a block matching several hints appears once,
    /// under the first. Hints must be uppercase to match. Example: hints {"DSC","CAS"} on the
    /// default list give DSC_87, then CAS.
    /// </summary>
    List<object[]> OrderedByHints(string[] hints)
    {
        // блоки профиля, подходящие под подсказки, в порядке подсказок
        var rest = new List<object[]>();
        if (MODS != null) rest.AddRange(MODS);
        var head = new List<object[]>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (string h in hints)
            foreach (object[] m in rest)
            {
                string s = (string)m[1];
                if (!taken.Contains(s) && s.ToUpper().Contains(h)) { head.Add(m); taken.Add(s); }
            }
        return head;
    }

    void EdiabasLoop()
    {
        // Без EDIABAS — адаптер работает в режиме OBD-II (ELM327),
        // BMW-функции недоступны до установки BMW Standard Tools.
        if (!System.IO.File.Exists(WRAP)) { ElmOnlyLoop(); return; }
        EdiabasLoopReal();
    }

    /// <summary>
    /// Worker loop without EDIABAS. It handles only the requests that have an ELM handler, and
    /// between requests it runs adapter detection and status rendering.
    /// </summary>
    void ElmOnlyLoop()
    {
        FLog("EDIABAS не найден (C:\\EDIABAS\\Bin\\NET\\4.0\\apiNET32.dll) — режим OBD-II (ELM327). BMW-функции недоступны до установки BMW Standard Tools.");
        while (!stop)
        {
            int o = op;
            if (o != 0)
            {
                // The request is cleared before it runs, so a request posted while it runs is
                // taken on the next pass rather than lost.
                op = 0;
                // операции, которые работают через ELM327
                bool elmOp = o == 2 || o == 5 || o == 24 || (o >= 28 && o <= 35 && o != 30) || o == 38;
                if (AdapterGateOk(o, elmOp))
                {
                    lastOp = o;
                    scanStop = false; FLog("--- операция " + o + " (OBD-II) ---"); Ui(delegate { ShowBusy(TitleForOp(o)); });
                    try
                    {
                        if (o == 2) DoErrorsElm();
                        else if (o == 5) DoClearElm();
                        else if (o == 24) DoMonitor();
                        else if (o == 28) DoLiveElm();
                        else if (o == 29) DoReadinessElm();
                        else if (o == 31) DoElmCat();
                        else if (o == 32) DoElmFreeze();
                        else if (o == 33) DoUdsScan();
                        else if (o == 34) DoHvBattery();
                        else if (o == 35) DoUdsClear();
                        else if (o == 36) DoKlineScan();
                        else if (o == 37) DoKlineClear();
                        else if (o == 38) DoElmPassport();
                        else
                        {
                            // Requests with no handler here print a notice and call EndBusy, so
                            // the busy state shown by ShowBusy is cleared.
                            if (_out != null) AppendStyled("\r\nЭта функция требует BMW Standard Tools (EDIABAS) — в режиме OBD-II недоступна.\r\n", CErrRed(), FontStyle.Bold);
                            EndBusy();
                        }
                    }
                    catch (Exception ex)
                    {
                        FLog("[ERR] операция " + o + ": " + ex);
                        TmEv("op_error", o + " · " + CrashSig(ex));
                        if (_out != null) AppendStyled("\r\nОшибка: " + ex.Message + "\r\n", CErrRed(), FontStyle.Bold);
                        // Errors are logged, sent as a telemetry event and printed, then EndBusy
                        // ends the busy state so the loop keeps serving requests.
                        EndBusy();
                    }
                }
            }
            else if (probePaused || WebIdlePause())
            {
                // While paused, the loop waits up to 500 ms in 100 ms steps and wakes early on
                // stop or a new request.
                for (int i = 0; i < 5 && !stop && op == 0; i++)
                    Thread.Sleep(100);
            }
            else
            {
                // Detection runs only when no operation is busy; its errors are logged and never
                // end the loop.
                if (!busy) { try { ElmDetectTick(); } catch (Exception pe) { FLog("[ELM] detect: " + pe.Message); } }
                AdapterTick();
                RenderStatus(lastEdiabas, lastCable, lastComm, lastVolt, lastIgn, PowerNow());
                ApplyKlUi(); ApplyHeaderMode(true);
                // The idle wait is 30 steps of 100 ms each, and it ends early on
                // stop or on a new operation.
                for (int w = 0; w < 30 && !stop && op == 0; w++) Thread.Sleep(100);
            }
        }
    }

    void EdiabasLoopReal()
    {
        // EDIABAS\Bin is put in front of PATH before init, so its native libraries can be loaded
        // from there.
        Environment.SetEnvironmentVariable("PATH", "C:\\EDIABAS\\Bin;" + Environment.GetEnvironmentVariable("PATH"));
        // apiInitExt читает путь данных и OBD.INI из ПЕРЕМЕННОЙ СРЕДЫ, не из ini.
        Environment.SetEnvironmentVariable("EDIABAS", "C:\\EDIABAS");
        try { Directory.SetCurrentDirectory(BIN); } catch { }
        // The start transport comes from the selected profile, and the matching EDIABAS ini is
        // swapped in before apiInitExt reads the configuration.
        transport = TransportForChassis(ChassisCodeOf(currentProfile));
        cablePort = ReadObdPort();
        FLog("OBD.INI Port=" + (cablePort == null ? "(нет)" : cablePort) + ", старт-транспорт=" + transport);
        SwapEdiabasIni(transport);
        if (transport == TransportMode.KDCAN)
        {
            // кабель на ДРУГОМ порту, чем в OBD.INI (Windows переназначила после перезагрузки)
            // — пока OBD.INI не обновлён, связь не оживёт
            try { string p = FtdiComLive(); FLog("FTDI-кабель: " + (p == null ? "(не подключён)" : p)); if (p != null) tmAdapter = "K+DCAN FTDI"; if (p != null && !string.Equals(p, cablePort, StringComparison.OrdinalIgnoreCase) && WriteObdPort(p)) { cablePort = p; FLog("OBD.INI Port обновлён -> " + p); } }
            catch (Exception ex) { FLog("FTDI detect ошибка: " + ex.Message); }
        }
        else { enetAdapterIp = DetectEnetAdapter(); FLog("ENET адаптер: " + (enetAdapterIp ?? "(не найден — подключи ENET-кабель к OBD)")); }
        // A failed or throwing init leaves `ediabasInit` false; the loop still runs, so requests
        // and status keep working, but the probes below are skipped.
        try { ediabasInit = Ediabas.API.apiInitExt("", "", "DIAGNOST", ""); }
        catch (Exception ex) { ediabasInit = false; FLog("apiInitExt исключение: " + ex.Message); }
        FLog("apiInitExt = " + ediabasInit + (ediabasInit ? "" : "   ошибка: " + SafeErr()));
        while (!stop)
        {
            // Same request pattern as the ELM loop, but every code from 1 to 38 has a handler
            // here.
            int o = op;
            if (o != 0)
            {
                op = 0;
                if (AdapterGateOk(o, false))
                {
                    lastOp = o;
                    scanStop = false; FLog("--- операция " + o + " ---"); Ui(delegate { ShowBusy(TitleForOp(o)); });
                    try
                    {
                        if (o == 1) DoBackup();
                        else if (o == 2) DoErrors();
                        else if (o == 3) DoCodeRead();
                        else if (o == 4) DoCodeWrite();
                        else if (o == 5) DoClearErrors();
                        else if (o == 6) DoFindTests();
                        else if (o == 7) DoRunTest();
                        else if (o == 8) DoOptRead();
                        else if (o == 9) DoOptWrite();
                        else if (o == 10) DoWakeup();
                        else if (o == 11) DoPassport();
                        else if (o == 12) DoMileage();
                        else if (o == 13) DoLive();
                        else if (o == 14) DoPlan();
                        else if (o == 15) DoVo();
                        else if (o == 16) DoCbs();
                        else if (o == 17) DoDpf();
                        else if (o == 18) DoStgReset();
                        else if (o == 19) DoCbsReset();
                        else if (o == 20) DoMapWrite();
                        else if (o == 21) DoMapRead();
                        else if (o == 22) DoFreezeFrame();
                        else if (o == 23) DoReadiness();
                        else if (o == 24) DoMonitor();
                        else if (o == 25) DoActFind();
                        else if (o == 26) DoActRun();
                        else if (o == 27) DoPassportFull();
                        else if (o == 28) DoLiveElm();
                        else if (o == 29) DoReadinessElm();
                        else if (o == 30) DoTripLog();
                        else if (o == 31) DoElmCat();
                        else if (o == 32) DoElmFreeze();
                        else if (o == 33) DoUdsScan();
                        else if (o == 34) DoHvBattery();
                        else if (o == 35) DoUdsClear();
                        else if (o == 36) DoKlineScan();
                        else if (o == 37) DoKlineClear();
                        else if (o == 38) DoElmPassport();
                    }
                    catch (Exception ex)
                    {
                        FLog("[ERR] операция " + o + ": " + ex);
                        TmEv("op_error", o + " · " + CrashSig(ex));
                        // Live monitor and trip logging flags are cleared so a failed run doesn't
                        // leave them set; without an output pane, the error goes to the main log.
                        liveMonRun = false; tripRun = false;
                        if (_out != null) AppendStyled("\r\nОшибка: " + ex.Message + "\r\n", CErrRed(), FontStyle.Bold); else Log("Ошибка: " + ex.Message);
                        EndBusy();
                    }
                }
            }
            else
            {
                if (probePaused || WebIdlePause())
                {
                    for (int i = 0; i < 5 && !stop && op == 0; i++)
                        Thread.Sleep(100);
                    // `continue` skips the whole idle tick: no probing, no profile switch and no
                    // status update while paused.
                    continue;
                }
                // pending-смена профиля: шина свободна и никакой операции нет — переключаем по опознанному кузову
                if (pendingAutoProfile != null && !busy && op == 0)
                {
                    // The pending name is captured so the UI delegate can check that it is still
                    // the pending one when it finally runs.
                    string pn = pendingAutoProfile;
                    if (string.Equals(currentProfile, pn)) pendingAutoProfile = null;
                    else Ui(delegate
                    {
                        // Checked again on the UI thread, because a request or another pending
                        // switch may have arrived after the delegate was queued.
                        if (busy || op != 0 || !string.Equals(pendingAutoProfile, pn)) return;
                        FLog("[КУЗОВ] автопереключение профиля: «" + currentProfile + "» -> «" + pn + "»");
                        suppressProfile = true;
                        try { cmbChassis.SelectedItem = pn; } catch { }
                        suppressProfile = false;
                        ApplyProfile(pn);
                    });
                }
                // 1) железо: кабель (ENET — просто есть ли локальный интерфейс) + напряжение/зажигание
                string detectedPort = null;
                bool fPresent = false;
                if (transport == TransportMode.KDCAN)
                {
                    try { fPresent = KdcanPortPresent(out detectedPort); } catch { }
                    // A cable that moved to another COM port is written into OBD.INI and EDIABAS
                    // is restarted; this happens only between operations, and only if the write
                    // succeeds.
                    if (!busy && detectedPort != null && !string.Equals(detectedPort, cablePort, StringComparison.OrdinalIgnoreCase))
                    {
                        FLog("Кабель на другом порту: " + detectedPort + " (был " + (cablePort ?? "—") + ") — переподключаюсь");
                        if (WriteObdPort(detectedPort)) { cablePort = detectedPort; ResetCarState(); EdiabasRestart("порт кабеля сменился на " + detectedPort); }
                    }
                }
                bool present = (transport == TransportMode.KDCAN) ? fPresent : EnetPresent();
                // адаптер есть, а EDIABAS не поднялся при старте — сообщаем один раз
                if (present && !ediabasInit && !tmEdiabasSaid) { tmEdiabasSaid = true; tmAdapter = transport == TransportMode.ENET ? "ENET" : "K+DCAN FTDI"; TmEv("ediabas_init_fail", SafeErr()); }
                bool comm = false; bool acted = false;
                double volt = -1, ignv = -1;
                bool active = transport == TransportMode.ENET ? EnetIsActive() : KdcanIsActive(detectedPort);
                // Probing needs a working init, a present adapter, no operation and no K-line
                // mode. It also needs one of three conditions: the adapter counts as active, no
                // adapter has comms, or `adapterTick` is a multiple of 5 (one tick in five).
                bool precise = ediabasInit && present && !busy && !KlMode && (active || !AnyAdapterComm() || (adapterTick % 5) == 0);
                bool needBmwProbe = precise && !active;

                // For an inactive adapter, a single 2000 ms "ident" is sent to the last block that
                // answered, else the first profile block, else CAS.
                if (needBmwProbe)
                {
                    acted = true;
                    // один sgbd для всего тика: список блоков может смениться из GUI
                    lock (_apiLock)
                    {
                        try
                        {
                            // MODS is read once into a local, so a profile change from the UI
                            // can't swap the list midway through the probe.
                            object[][] mods = MODS;
                            string probe = lastGoodProbe != null ? lastGoodProbe : (mods != null && mods.Length > 0 ? (string)mods[0][1] : "CAS");
                            if (JobOkMs(probe, "ident", 2000)) { comm = true; ReadVolt(out volt, out ignv); }
                        }
                        catch { }
                    }
                }
                if (precise)
                {
                    if (active)
                    {
                        acted = true;
                        lock (_apiLock)
                        {
                            try
                            {
                                object[][] mods = MODS;
                                string sgbd0 = mods != null && mods.Length > 0 ? (string)mods[0][1] : "CAS";
                                // Fallback order: first block (6000 ms), last good block (4500
                                // ms), a rotating other block, CAS, then the engine group every
                                // third tick (12000 ms). A full miss can hold `_apiLock` for about
                                // 31.5 s.
                                bool idOk = JobOkMs(sgbd0, "ident", 6000);
                                // пробуем блок, ответивший в прошлый раз
                                if (!idOk && lastGoodProbe != null && !lastGoodProbe.Equals(sgbd0, StringComparison.OrdinalIgnoreCase))
                                {
                                    if (JobOkMs(lastGoodProbe, "ident", 4500)) idOk = true; else lastGoodProbe = null;
                                }
                                // по очереди пробуем другие блоки профиля
                                if (!idOk && mods != null && mods.Length > 1)
                                {
                                    string alt = null;
                                    // Rotates through indices 1..Length−1 with `commProbeTick`;
                                    // with 4 blocks the candidates run 1, 2, 3, 1… Up to two
                                    // candidates are tried to skip one equal to the first block.
                                    for (int a = 0; a < 2 && alt == null; a++) { string cand = (string)mods[1 + (commProbeTick++) % (mods.Length - 1)][1]; if (!string.Equals(cand, sgbd0, StringComparison.OrdinalIgnoreCase)) alt = cand; }
                                    if (alt != null && JobOkMs(alt, "ident", 4500)) { idOk = true; lastGoodProbe = alt; }
                                }
                                // запасной вариант — CAS, если он ещё не спрошен
                                if (!idOk && !string.Equals(sgbd0, "CAS", StringComparison.OrdinalIgnoreCase) && JobOkMs("CAS", "ident", 4500)) { idOk = true; lastGoodProbe = "CAS"; }
                                // раз в три тика пробуем блок двигателя
                                if (!idOk && (gmProbeTick++) % 3 == 0)
                                {
                                    string grp = GroupMotorSgbd();
                                    if (!string.Equals(sgbd0, grp, StringComparison.OrdinalIgnoreCase) && JobOkMs(grp, "ident", 12000)) { idOk = true; lastGoodProbe = grp; }
                                }
                                if (idOk) { comm = true; ReadVolt(out volt, out ignv); }
                            }
                            catch { }

                            // `vinTried` limits VIN reading to one attempt per connection; a new
                            // VIN is written to history and triggers the automatic backup.
                            if (comm && vin == null && !vinTried)
                            {
                                vinTried = true;
                                try { vin = TryReadVin(); if (vin != null) { HistoryAdd("connect", "VIN " + vin + (cablePort == null ? "" : " · " + cablePort)); AutoBackupOnNewVin(); } }
                                catch { }
                            }
                            // сверка КУЗОВА по якорям: совпал профиль — тишина; другой кузов — предупреждение
                            // и предложение переключить; «Авто» — профиль под кузов ставится без диалога.
                            // Одна попытка на сессию, только при подтверждённой связи.
                            if (comm && !chassisChecked && kmmReady)
                            {
                                chassisChecked = true;
                                string det = null;
                                try { det = DetectChassisAnchor(); } catch { }
                                string cur = ChassisCodeOf(currentProfile);
                                // без подтверждённого ответа якорей (det == null) — без вердикта
                                if (det != null && !string.Equals(det, cur, StringComparison.OrdinalIgnoreCase) && !string.Equals(cur, "Авто", StringComparison.OrdinalIgnoreCase))
                                {
                                    mismatchCode = det;
                                    Ui(delegate { ShowChassisMismatch(det); });
                                }
                                else
                                {
                                    mismatchCode = null;
                                    // With the "Авто" profile, a detected chassis that has a
                                    // profile is queued in `pendingAutoProfile` for a later tick
                                    // instead of being applied under the API lock.
                                    if (det != null && string.Equals(cur, "Авто", StringComparison.OrdinalIgnoreCase))
                                    {
                                        string pn = FindProfileByChassis(det);
                                        if (pn != null) { pendingAutoProfile = pn; FLog("[КУЗОВ] Авто: подтверждён " + det + " (" + chassisAnchorWhy + ") — профиль «" + pn + "» будет применён автоматически"); }
                                    }
                                }
                            }
                            // двигатель определяем, когда смена профиля уже не ожидается
                            if (comm && !engineTried && pendingAutoProfile == null)
                            {
                                engineTried = true;
                                try { DetectEngine(); } catch { }
                            }
                        }
                        if (comm) UpdateVehicleLine();
                        // A failed probe on an active adapter clears car state, so the VIN, engine
                        // and vehicle line are read again when comms return.
                        if (!comm) ResetCarState();
                    }
                }
                // напряжение отвалилось (недоступен источник / мерцание связи) -> время от времени ищем источник заново
                if (comm && voltSgbd == null) { if (++voltRetryTick >= 8) { voltRetryTick = 0; voltSrcTried = false; } }
                else voltRetryTick = 0;

                // связь оборвалась (кабель на месте, блоки не отвечают) или кабель появился -> рестарт EDIABAS
                if (!busy && transport == TransportMode.KDCAN && !KlMode)
                {
                    // `appeared` is true only on the tick the cable goes from absent to present.
                    bool appeared = fPresent && !prevFtdi;
                    prevFtdi = fPresent;
                    if (active)
                    {
                        // Counts active ticks with the cable present but no answer; any answer
                        // resets the restart budget.
                        if (fPresent && !comm) noCommTicks++;
                        else { noCommTicks = 0; if (comm) reinitTries = 0; }
                    }
                    else noCommTicks = 0;
                    if (appeared) reinitTries = 0;            // кабель вынимали/вставляли — новая попытка
                    // Example: four silent ticks trigger restart 1, then the count starts over;
                    // after three restarts, `reinitTries` blocks more until comms return or the
                    // cable is replugged.
                    if (appeared || (noCommTicks >= 4 && reinitTries < 3))
                    {
                        noCommTicks = 0; reinitTries++;
                        EdiabasRestart(appeared ? "кабель появился" : "кабель есть, связи нет");
                        // After a restart, the VIN, voltage source, engine and chassis checks are
                        // armed to run again.
                        vinTried = false; voltSrcTried = false; engineTried = false; chassisChecked = false;
                    }
                }

                // фоновый поиск ELM-адаптера
                if (!busy) { try { ElmDetectTick(); } catch (Exception pe) { FLog("[ELM] detect: " + pe.Message); } }

                // 2) состояние адаптера
                bmwProbeComm = !acted ? 0 : comm ? 1 : 2;
                bmwProbeVolt = volt; bmwProbeIgn = ignv;
                // The adapter id is prefixed "net:" with the ENET IP or "ftdi:" with the COM port,
                // and is null when nothing was probed or nothing was found.
                bmwProbeId = !acted ? null : transport == TransportMode.ENET ? (enetAdapterIp == null ? null : "net:" + enetAdapterIp) : (detectedPort == null ? null : "ftdi:" + detectedPort);
                AdapterTick();
                RenderStatus(lastEdiabas, lastCable, lastComm, lastVolt, lastIgn, PowerNow());
                ApplyKlUi(); ApplyHeaderMode(!BmwMode());
                // The idle wait is up to 3 s and ends early on stop or a new request.
                for (int w = 0; w < 30 && !stop && op == 0; w++) Thread.Sleep(100);
            }
        }
        // EDIABAS is shut down once the loop leaves on `stop`; an error from apiEnd is ignored.
        try { Ediabas.API.apiEnd(); } catch { }
    }
}
