using System;

// ---- Опрос адаптера: напряжение, ответ машины, VIN ----
partial class BackupApp
{
    bool ElmProbe(out double volt, out double ign)
    {
        volt = -1;
        ign = -1;
        if (elm == null || !elm.Ready) return false;

        // ATRV — напряжение на разъёме адаптера; ноль и ниже не берём.
        double atrv = -1;
        double v2;
        try
        {
            v2 = elm.Voltage();
            // Zero or negative ATRV readings are treated as no reading.
            if (v2 > 0) atrv = v2;
        }
        catch { }
        bool carResponds;
        try { carResponds = elm.CarResponds(); }
        catch { carResponds = false; }
        // ATRV отвечает и без зажигания — машину считаем на связи только по её ответу.
        if (carResponds && ecuVoltState != 2)
        {
            // Напряжение от ЭБУ по PID 42; по разнице с ATRV запоминаем смещение адаптера.
            double eb = -1;
            bool eok = false;
            try { eok = elm.TryEcuVoltage(out eb); }
            catch { }
            if (eok)
            {
                if (ecuVoltState != 1) FLog("[ELM] напряжение беру у ЭБУ (PID 42): " + eb.ToString("0.0") + " В (ATRV " + (atrv > 0 ? atrv.ToString("0.0") : "—") + " В)");
                ecuVoltState = 1;
                ecuVoltFails = 0;
                volt = eb;
                // The offset is ECU voltage minus ATRV. For example, 13.9 - 12.9 gives 1.0, which
                // is later added to bare ATRV readings.
                if (atrv > 0) { atrvOffset = eb - atrv; atrvOffsetKnown = true; }
            }
            else if (ecuVoltState == 0)
            {
                // Three failures while still undecided give up PID 42. Once it has worked,
                // failures never give it up.
                if (++ecuVoltFails >= 3)
                {
                    ecuVoltState = 2;
                    FLog("[ELM] PID 42 машина не отдаёт — напряжение только по ATRV адаптера (клоны занижают ~1 В)");
                    TmEv("elm_pid42_no", elmVer);
                }
            }
        }

        // Here volt is still -1 only when PID 42 gave nothing on this tick.
        // Без известного смещения напряжение по ATRV — приблизительное; напряжение ЭБУ — точное.
        elmVoltApprox = volt < 0 && atrv > 0 && !atrvOffsetKnown;
        if (volt < 0)
        {
            if (atrv > 0)
                volt = atrvOffsetKnown ? atrv + atrvOffset : atrv;
        }

        // Машина долго не отвечает — одно событие на 10-м тике.
        if (carResponds) elmNoCarTicks = 0;
        else if (++elmNoCarTicks == 10)
            TmEv("elm_no_car", (elmVer ?? "?") + (volt > 0 ? " · " + volt.ToString("0.0") + " В" : " · напряжения нет"));
        return carResponds;
    }

    // VIN с адаптера; неудача — в телеметрию.
    string ElmReadVinTm()
    {
        string v = null;
        try { v = elm.ReadVin(); }
        catch (Exception ex) { TmEv("vin_read_error", ex.GetType().Name); return null; }
        if (string.IsNullOrEmpty(v)) { TmEv("vin_unread", elmVer); return null; }
        return v;
    }
}
