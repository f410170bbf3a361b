/*
 * Checks the adapter link once per tick, and when no adapter is held, opens one candidate per tick
 * in rotation. If the held adapter stops answering, it is closed, its fields and J2534 slot are
 * released, and a Wi-Fi adapter gets a network reconnect scheduled. Candidates are BLE, Wi-Fi, the
 * sorted COM ports and J2534 devices. A successful open stores the adapter and resets the voltage
 * state that ElmProbe keeps. WifiPowerCheck runs on both the loss path and the Wi-Fi success path,
 * and asks its question on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using Windows.Devices.Enumeration;
using System.Threading;
using System.Windows.Forms;

// Поиск ELM327: пропажа текущего адаптера и проба кандидатов по одному за тик.
partial class BackupApp
{
    void ElmDetectTick()
    {
        if (elm != null)
        {
            bool hasLink = false;
            // Any exception from Ready or LinkPresent leaves hasLink false, so a failing check
            // counts the same as a vanished adapter.
            try { hasLink = elm.Ready && elm.LinkPresent(); }
            catch { }
            if (!hasLink)
            {
                FLog("[ELM] адаптер " + elmComPort + " пропал" + (elm.Ready ? "" : " (соединение умерло)"));
                TmEv("elm_lost", elmComPort);
                bool wasWifi = elmComPort != null && elmComPort.StartsWith("WiFi", StringComparison.OrdinalIgnoreCase);
                // This is read before elm and elmComPort are cleared below, while they still
                // describe the adapter that vanished.
                string lostSlot = ElmSlotId();
                try { elm.Close(); } catch { }
                elm = null;
                elmComPort = null;
                elmVer = null;
                // Освобождаем J2534-слот пропавшего адаптера.
                J2534Release(lostSlot);
                if (wasWifi)
                {
                    // Starting at 8, the counter in the no-adapter branch reaches 10 after two
                    // more ticks (9, then 10) and TryReconnect runs then. That needs a remembered
                    // SSID and no visible Wi-Fi candidate. After that the counter waits a full ten
                    // ticks.
                    elmWifiReconTick = 8; // переподключение сети — через пару тиков
                    WifiPowerCheck();
                }
            }
            // While an adapter is held, the tick does only this link check; probing happens only
            // when elm is null.
            return;
        }

        // Сеть адаптера запомнена, но адаптер не виден — время от времени пробуем вернуть сеть.
        if (WifiHealth.LastSsid != null && !Elm327.WifiCandidate())
        {
            if (++elmWifiReconTick >= 10)
            {
                elmWifiReconTick = 0;
                if (WifiHealth.TryReconnect())
                    FLog("[ELM] WiFi: пробую вернуть сеть «" + WifiHealth.LastSsid + "»");
            }
        }

        // В режиме K+DCAN чужие адаптеры пробуем реже.
        if (ActiveKind() == AdapterKind.Kdcan)
        {
            // In K+DCAN mode nine ticks out of ten return here, so the FTDI polling and probing
            // below run only on every tenth tick.
            if ((++foreignProbeTick % 10) != 0)
                return; // только каждый 10-й тик
        }

        TickFtdi(); // опрос FTDI — до любого return ниже

        // Кандидатов пробуем по одному за тик, по кругу.
        var cand = new List<string[]>();
        if (Elm327.BleSupported()) cand.Add(new[] { "ble", "" });
        bool wifiC = false;
        try { wifiC = Elm327.WifiCandidate(); }
        catch { }
        if (wifiC) cand.Add(new[] { "wifi", "" });
        string[] coms;
        try { coms = SerialPort.GetPortNames(); } catch { coms = null; }
        if (coms == null) coms = new string[0];
        Array.Sort(coms);
        for (int i = 0; i < coms.Length; i++)
        {
            string up = coms[i].ToUpperInvariant();
            bool ftdiPort = IsFtdiPort(up);
            string slot = (ftdiPort ? "ftdi:" : "com:") + up;
            var slotKind = SlotKind(slot, AdapterKind.Unknown);
            // Ports classed as OpCom or HEX-CAN, slots that forbid probing and FTDI ports not
            // currently allowed an ELM probe never become candidates.
            if (slotKind == AdapterKind.OpCom) continue;
            if (slotKind == AdapterKind.HexCan) continue; // HEX-CAN слот детектор ELM не трогает.
            if (!SlotProbeAllowed(slot)) continue;
            if (ftdiPort && !FtdiElmProbeAllowed(up)) continue;
            cand.Add(new[] { "com", up });
        }
        // J2534-устройства.
        List<string> jnames = J2534Candidates();
        for (int i = 0; i < jnames.Count; i++)
            cand.Add(new[] { "j2534", jnames[i] });
        if (cand.Count == 0) return;
        // Masking with int.MaxValue keeps the index non-negative after overflow. Once the counter
        // wraps to int.MinValue, the masked value is 0 and the rotation restarts at the first
        // candidate.
        string[] pick = cand[(elmProbeTick++ & int.MaxValue) % cand.Count];

        Elm327 found = null;
        if (pick[0] == "ble")
        {
            try { found = Elm327.TryOpenBle(); }
            catch (Exception ex) { FLog("[ELM] BLE-проба: " + ex.Message); }
        }
        else if (pick[0] == "wifi")
        {
            try { found = Elm327.TryOpenWifi(); }
            catch (Exception ex) { FLog("[ELM] WiFi-проба: " + ex.Message); }
        }
        else if (pick[0] == "j2534")
        {
            try { found = J2534ProbeSlot(pick[1]); }
            catch (Exception ex) { FLog("[J2534] проба: " + ex.Message); SlotProbeFailed("j2534:" + pick[1]); }
        }
        else
        {
            bool ftdiPort = IsFtdiPort(pick[1]);
            string slot = (ftdiPort ? "ftdi:" : "com:") + pick[1];
            if (ftdiPort) ftdiElmProbeTick = adapterTick; // отметка последней FTDI-пробы
            // A throwing TryOpen counts as a failed probe of the slot, the same as a null result;
            // BLE and Wi-Fi failures are only logged.
            try { found = Elm327.TryOpen(pick[1]); } catch { }
            if (found == null) SlotProbeFailed(slot);
            else SlotProbeOk(slot);
        }
        if (found != null)
        {
            elm = found;
            elmComPort = found.PortTag;
            elmVer = found.Version;
            // Новый адаптер = чистая сессия: приветствие показать заново, способ
            // чтения напряжения пересогласовать.
            elmWelcomedTag = null;
            // These resets restart ElmProbe for the new adapter. ecuVoltState 0 lets PID 42 be
            // tried again. atrvOffsetKnown false marks ATRV voltage as approximate until PID 42
            // gives an offset. elmNoCarTicks 0 restarts the ten-tick count.
            ecuVoltState = 0;
            ecuVoltFails = 0;
            atrvOffsetKnown = false;
            elmNoCarTicks = 0;
            elmIdleNoCar = 0;
            elmVoltApprox = false;
            string slotId = ElmSlotId();
            // J2534 slots keep their own probe state; any other slot records the result as STN or
            // ELM, with the version as the model.
            if (slotId != null && SlotKind(slotId, AdapterKind.Unknown) != AdapterKind.J2534)
            {
                AdapterProbeState state = ProbeState(slotId);
                state.Kind = found.IsStn ? AdapterKind.Stn : AdapterKind.Elm;
                state.Model = found.Version;
                SlotProbeOk(slotId);
            }
            FLog("[ELM] найден '" + found.Version + "' на " + elmComPort);
            TmEv("elm_found", found.Version);
            if (elmComPort != null && elmComPort.StartsWith("WiFi", StringComparison.OrdinalIgnoreCase))
            {
                // Сеть, на которой адаптер ответил, запоминаем и включаем для неё автоподключение.
                WifiHealth.RememberCurrentSsid();
                WifiHealth.EnableAutoConnect();
                WifiPowerCheck(); // на батарее энергосбережение Wi-Fi рвёт связь
            }
        }
    }

    // На батарее Windows переводит Wi-Fi в энергосбережение — предлагаем включить
    // «Максимальную производительность», отказ запоминаем.
    void WifiPowerCheck()
    {
        const string warn = "Ноутбук от батареи, и Windows экономит Wi-Fi — связь с Wi-Fi-адаптером может рваться. Включите для Wi-Fi «Максимальная производительность» при питании от батареи (схема электропитания), либо подключите ноутбук к розетке.";
        // wifiPowerBusy blocks a second dialog while one is pending, and wifiPowerFixed stops all
        // further checks.
        if (wifiPowerBusy || wifiPowerFixed) return;
        try
        {
            // On mains power it returns without setting a flag, so a later call on battery checks
            // again.
            if (SystemInformation.PowerStatus.PowerLineStatus == PowerLineStatus.Online) return;
            // A non-positive index means nothing needs changing, so the check is switched off for
            // good.
            if (WifiHealth.WifiDcSaveIndex() <= 0)
            {
                wifiPowerFixed = true;
                return;
            }
        }
        catch { return; }
        if (SetGet("wifimaxperf", "") == "no")
        {
            localWarn = warn;
            return;
        }
        // This is set before queueing so calls during the dialog return at the first guard; the
        // finally block clears it whatever happens.
        wifiPowerBusy = true;
        // The question runs on a thread-pool thread, so the calling tick does not wait for the
        // answer.
        ThreadPool.QueueUserWorkItem(delegate
        {
            try
            {
                DialogResult res = MessageBox.Show("Ноутбук работает от батареи, и Windows переводит Wi-Fi в энергосбережение —\nиз-за этого связь с Wi-Fi-адаптером OBD обрывается каждые ~30–60 секунд.\n\nВключить для Wi-Fi режим «Максимальная производительность» при питании от батареи?\n(меняется текущая схема электропитания Windows; вернуть можно там же)",
                    "Wi-Fi-адаптер OBD — связь будет рваться", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                if (res == DialogResult.Yes)
                {
                    bool ok = WifiHealth.FixDcPowerSave();
                    FLog("[ELM] WiFi-энергосбережение на батарее: " + (ok ? "включена «Максимальная производительность»" : "исправить не удалось"));
                    TmEv("wifi_powersave_fix", ok ? "ok" : "fail");
                    // A failed change keeps the warning and leaves wifiPowerFixed false, so the
                    // question can be asked again later.
                    localWarn = ok ? null : warn;
                    wifiPowerFixed = ok;
                }
                else
                {
                    // The refusal is persisted, and later calls set only the warning without
                    // asking.
                    SetPut("wifimaxperf", "no");
                    localWarn = warn;
                    TmEv("wifi_powersave_fix", "declined");
                }
            }
            catch { }
            finally { wifiPowerBusy = false; }
        });
    }

}
