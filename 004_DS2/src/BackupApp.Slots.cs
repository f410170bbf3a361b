using System;
using System.Collections.Generic;
using System.Threading;
using EdiabasLib;

// Слоты адаптеров ("com:COM3", "ftdi:COM5", "j2534:<имя>", "wifi:<хост:порт>", "ble:<имя>"):
// что в слоте стоит, удачи и неудачи проб с нарастающей паузой, J2534-устройства.
partial class BackupApp
{
    // Состояние проб по слотам; пишут цикл адаптеров и веб-поток (SetSlotKind) — под lock.
    readonly Dictionary<string, AdapterProbeState> probeStates = new Dictionary<string, AdapterProbeState>(StringComparer.OrdinalIgnoreCase);

    AdapterProbeState ProbeState(string slot)
    {
        lock (probeStates)
        {
            AdapterProbeState st;
            if (!probeStates.TryGetValue(slot, out st)) { st = new AdapterProbeState(); probeStates[slot] = st; }
            return st;
        }
    }

    AdapterKind SlotKind(string slot, AdapterKind dflt)
    {
        lock (probeStates)
        {
            AdapterProbeState st;
            return probeStates.TryGetValue(slot, out st) && st.Kind != AdapterKind.Unknown ? st.Kind : dflt;
        }
    }

    void SetSlotKind(string slotId, AdapterKind kind) { ProbeState(slotId).Kind = kind; }

    // Пока слот «в отстойке» (BlackUntil впереди), его не пробуем.
    bool SlotProbeAllowed(string slot)
    {
        lock (probeStates)
        {
            AdapterProbeState st;
            return !probeStates.TryGetValue(slot, out st) || st.BlackUntil == 0 || unchecked(st.BlackUntil - Environment.TickCount) <= 0;
        }
    }

    void SlotProbeOk(string slot)
    {
        AdapterProbeState st = ProbeState(slot);
        st.Fails = 0; st.BlackUntil = 0; st.LastProbeTick = Environment.TickCount;
    }

    // Пауза растёт вдвое с каждой неудачей подряд: 10 с, 20 с, 40 с… не больше 5 минут.
    void SlotProbeFailed(string slot)
    {
        AdapterProbeState st = ProbeState(slot);
        st.Fails++;
        int pause = 10000 << Math.Min(st.Fails - 1, 5);
        st.LastProbeTick = Environment.TickCount;
        st.BlackUntil = unchecked(st.LastProbeTick + Math.Min(pause, 300000)) | 1;
    }

    // Слот текущего адаптера по его метке (elm ещё не сброшен).
    string ElmSlotId()
    {
        string tag = elmComPort ?? (elm != null ? elm.PortTag : null);
        if (string.IsNullOrEmpty(tag)) return null;
        if (tag.StartsWith("J2534 ", StringComparison.OrdinalIgnoreCase)) return "j2534:" + tag.Substring(6);
        if (tag.StartsWith("WiFi", StringComparison.OrdinalIgnoreCase)) return "wifi:" + tag.Substring(4).Trim();
        if (tag.StartsWith("BLE", StringComparison.OrdinalIgnoreCase)) return "ble:" + tag.Substring(3).Trim();
        string up = tag.ToUpperInvariant();
        return (IsFtdiPort(up) ? "ftdi:" : "com:") + up;
    }

    // ELM-проба FTDI-порта: не порт кабеля EDIABAS / K-line и не чаще раза в 20 тиков.
    bool FtdiElmProbeAllowed(string portUpper)
    {
        if (string.Equals(portUpper, cablePort, StringComparison.OrdinalIgnoreCase) && System.IO.File.Exists(WRAP)) return false;
        if (string.Equals(portUpper, SetGet("klineport", ""), StringComparison.OrdinalIgnoreCase)) return false;
        if (SlotKind("ftdi:" + portUpper, AdapterKind.Unknown) == AdapterKind.Kkl) return false;
        return ftdiElmProbeTick == 0 || adapterTick - ftdiElmProbeTick >= 20;
    }

    // Установленные J2534-устройства, которые можно пробовать сейчас.
    List<string> J2534Candidates()
    {
        List<string> l = new List<string>();
        List<J2534Entry> all;
        try { all = J2534Registry.Installed(); } catch { return l; }
        foreach (J2534Entry en in all)
        {
            if (string.IsNullOrEmpty(en.Name) || l.Contains(en.Name)) continue;
            string slot = "j2534:" + en.Name;
            AdapterProbeState st;
            lock (probeStates) probeStates.TryGetValue(slot, out st);
            if (st != null && (st.J2534Hung || st.J2534Dev != null)) continue;
            if (!SlotProbeAllowed(slot)) continue;
            l.Add(en.Name);
        }
        return l;
    }

    // Открыть J2534-устройство (на отдельном потоке: драйвер может зависнуть) и поднять на нём ELM.
    Elm327 J2534ProbeSlot(string name)
    {
        string slot = "j2534:" + name;
        AdapterProbeState st = ProbeState(slot);
        st.Kind = AdapterKind.J2534; st.J2534Name = name;
        J2534Entry entry = null;
        foreach (J2534Entry en in J2534Registry.Installed()) if (en.Name == name) { entry = en; break; }
        if (entry == null) { FLog("[J2534] " + name + ": устройство больше не зарегистрировано"); SlotProbeFailed(slot); return null; }
        J2534Device dev = new J2534Device(entry);
        J2534Probe pr = new J2534Probe { Dev = dev };
        Thread t = new Thread(delegate ()
        {
            string err = null; bool ok = false;
            try { ok = dev.Open(out err); } catch (Exception ex) { err = ex.Message; }
            lock (pr)
            {
                pr.Ok = ok; pr.Err = err; pr.Done = true;
                // Ответ пришёл, когда его уже не ждут — устройство закрываем.
                if (pr.Abandoned && ok) { try { dev.Close(); } catch { } }
            }
        }) { IsBackground = true, Name = "J2534 open" };
        t.Start();
        t.Join(6000);
        lock (pr)
        {
            if (!pr.Done)
            {
                pr.Abandoned = true; st.J2534Hung = true;
                FLog("[J2534] " + name + ": драйвер не ответил на PassThruOpen за 6 с — устройство пропускаем");
                SlotProbeFailed(slot);
                return null;
            }
        }
        st.J2534InUse = dev.DeviceInUse;
        if (!pr.Ok)
        {
            FLog("[J2534] " + name + ": " + pr.Err + (st.J2534InUse ? " (занято другой программой)" : ""));
            SlotProbeFailed(slot);
            return null;
        }
        st.J2534Dev = dev;
        Elm327 e = Elm327.Attach(new J2534ElmLink(dev, name));
        if (e == null) { FLog("[J2534] " + name + ": устройство открыто, но связь с ним не пошла"); J2534Release(slot); SlotProbeFailed(slot); return null; }
        st.Model = e.Version;
        SlotProbeOk(slot);
        return e;
    }

    void J2534Release(string slot)
    {
        if (slot == null || !slot.StartsWith("j2534:", StringComparison.OrdinalIgnoreCase)) return;
        AdapterProbeState st;
        lock (probeStates) probeStates.TryGetValue(slot, out st);
        if (st == null) return;
        IPassThru d = st.J2534Dev;
        st.J2534Dev = null; st.J2534InUse = false;
        if (d != null) { try { d.Close(); } catch { } }
    }
}
