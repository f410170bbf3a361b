/*
 * Builds the reports for the «ИНФО» and error consoles from diagnostic job results: a vehicle
 * passport (module identification, mileage, equipment codes), a three-step plan (passport,
 * mileage, fault memory) and an OBD readiness summary, plus a text viewer, HTML/text export and
 * the history file path. StartPlan and StartReadiness only claim the busy flag, prepare the
 * console and set op. DoPassportFull, DoPlan and DoReadiness do the bus reads, route every control
 * update through Ui, and finish with HistoryAdd and EndBusy. Each module loop checks scanStop
 * between modules, and blocks answering under a second SGBD are dropped via IsDupModule or the
 * variante/hwSig sets.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Ediabas;

internal partial class BackupApp : Form
{
    #region ПАСПОРТ+ — полный паспорт + пробег + комплектация одной кнопкой

    // passport section of the «ИНФО» console
    private void RenderPassport(List<ModId> list)
    {
        // The whole render runs inside Ui and starts by clearing the console together with its
        // link and style ranges, so ranges left from an earlier report are not kept alongside the
        // new text.
        Ui(() =>
        {
            _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear();
            string head = "ПАСПОРТ АВТО · ";
            head += DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            if (vin != null) head += " · VIN " + vin;
            AppendStyled(head + "\r\n", th.FieldText, FontStyle.Bold);
            ModelInfo mi = CurModel();
            // A null model or the code "Авто" (any case) prints no body line; a missing make falls
            // back to "BMW".
            if (mi != null && !string.Equals(mi.code, "Авто", StringComparison.OrdinalIgnoreCase))
                AppendStyled("Кузов: " + (mi.make ?? "BMW") + " " + (mi.model ?? "") + " (" + mi.code + ")" + (string.IsNullOrEmpty(mi.body) ? "" : " · " + mi.body) + (string.IsNullOrEmpty(mi.years) ? "" : " · " + mi.years) + "\r\n", th.FieldText, FontStyle.Regular);
            if (!string.IsNullOrEmpty(detectedEngine)) AppendStyled("Двигатель: " + detectedEngine + "\r\n", th.FieldText, FontStyle.Regular);
            // Only status "ok" counts as answered; with 12 modules of which 9 are ok this prints
            // "Ответили: 9 из 12".
            int found = 0; foreach (var m in list) if (m.status == "ok") found++;
            AppendStyled("Ответили: " + found + " из " + list.Count + "\r\n\r\n", CErrGray(), FontStyle.Regular);
            AppendStyled("─── ИДЕНТИФИКАЦИЯ МОДУЛЕЙ ───\r\n", CErrGreen(), FontStyle.Bold);
            foreach (var m in list)
            {
                // Modules that did not answer get no identification block here; they are listed
                // further down.
                if (m.status != "ok") continue;
                AppendStyled("\r\n  " + m.label + " (" + m.sgbd + ")\r\n", th.FieldText, FontStyle.Bold);
                if (!string.IsNullOrEmpty(m.variante)) AppendStyled("       вариант:   " + m.variante + "\r\n", th.FieldText, FontStyle.Regular);
                // The hardware number is printed as-is only when PartOk accepts it; otherwise its
                // Readable form appears inside the parenthesised note.
                if (!string.IsNullOrEmpty(m.hwNr)) AppendStyled("       SACHNR HW: " + (PartOk(m.hwNr) ? m.hwNr : "(блок вернул нечитаемое значение: " + Readable(m.hwNr) + ")") + "\r\n", th.FieldText, FontStyle.Regular);
                if (!string.IsNullOrEmpty(m.swNr)) AppendStyled("       SACHNR SW: " + m.swNr + "\r\n", th.FieldText, FontStyle.Regular);
                if (!string.IsNullOrEmpty(m.made)) AppendStyled("       произведён: " + m.made + "\r\n", th.FieldText, FontStyle.Regular);
                // A KMM variant is looked up by SGBD and hardware number; when one matches, its
                // line also carries a release date if KmmDate returns one.
                KmmVariant kv = KmmLookup(m.sgbd, m.hwNr);
                if (kv != null)
                {
                    string kd = KmmDate(kv, m.hwNr);
                    string kl = "       KMM-вариант: " + kv.name + "  (BMW ID " + kv.bmwId + ", кузов " + kv.chassis + ")";
                    if (!string.IsNullOrEmpty(kd)) kl += "  · выпуск " + FormatKmmDate(kd);
                    AppendStyled(kl + "\r\n", CErrGreen(), FontStyle.Regular);
                }
                // Answered but with variant, both SACHNR and production date all empty, so a note
                // replaces the missing fields.
                if (string.IsNullOrEmpty(m.variante) && string.IsNullOrEmpty(m.hwNr) && string.IsNullOrEmpty(m.swNr) && string.IsNullOrEmpty(m.made))
                    AppendStyled("       (ident ответил, но стандартные поля идентификации не пришли)\r\n", CErrGray(), FontStyle.Italic);
            }
            // Non-ok modules are split in two: status "другой двигатель" counts as skipped, any
            // other non-ok status counts as no answer. Statuses ok, "другой двигатель" and "нет"
            // give skipped 1 and bad 1.
            int bad = 0, skipped = 0;
            foreach (var m in list)
            {
                if (m.status == "ok") continue;
                if (m.status == "другой двигатель") skipped++; else bad++;
            }
            if (bad > 0)
            {
                AppendStyled("\r\n─── НЕТ ОТВЕТА (" + bad + ") ───\r\n", CErrGray(), FontStyle.Bold);
                foreach (var m in list) if (m.status != "ok" && m.status != "другой двигатель")
                    AppendStyled("   •  " + m.label + " (" + m.sgbd + ")\r\n", CErrGray(), FontStyle.Regular);
            }
            if (skipped > 0)
            {
                // When engineSgbd is null the header shows the word "определён" in place of an
                // SGBD name.
                AppendStyled("\r\n─── НЕ ОПРАШИВАЛИСЬ (" + skipped + ") — двигатель этой машины " + (engineSgbd ?? "определён") + " ───\r\n", CErrGray(), FontStyle.Bold);
                foreach (var m in list) if (m.status == "другой двигатель")
                    AppendStyled("   •  " + m.label + " (" + m.sgbd + ")\r\n", CErrGray(), FontStyle.Regular);
            }
            // Scrolls back to the top of the report; any failure here is ignored.
            try { txtInfo.SelectionStart = 0; txtInfo.ScrollToCaret(); } catch { }
        });
    }

    /// <summary>
    /// Runs the passport, mileage and equipment reads in sequence into one report in the «ИНФО»
    /// console.
    /// </summary>
    private void DoPassportFull()
    {
        FLog("[ПАСПОРТ+] === " + DateTime.Now + " ===");
        // ---- progress per module ----
        Ui(() => { bar.Maximum = MODS.Length; bar.Value = 0; });
        // idList keeps only modules not judged duplicates; the set and dictionary are the memory
        // IsDupModule uses across the whole loop.
        List<ModId> idList = new List<ModId>();
        int total = 0;
        HashSet<string> identSgbdSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> identSigSeen = new Dictionary<string, string>();
        foreach (object[] m in MODS)
        {
            if (scanStop) break;                 // user stopped — stop at the module boundary
            // Progress is ticked before the read with the done count and after it with the count
            // plus one.
            BusyTick(total, MODS.Length, "Паспорт: " + (string)m[0]);
            ModId mid = IdentifyOne(m);
            if (!IsDupModule(mid, identSgbdSeen, identSigSeen, "ПАСПОРТ")) idList.Add(mid);
            total++;
            BusyTick(total, MODS.Length, "Паспорт: " + (string)m[0]);
        }
        // RenderPassport clears the console, so it has to run before the mileage and equipment
        // sections are appended; called later it would wipe them.
        RenderPassport(idList);
        // ---- mileage: always from the car, never cached ----
        List<object[]> mods = OrderedMileageMods();
        Ui(() => { bar.Maximum = mods.Count; bar.Value = 0; });
        List<MileRow> mileRows = new List<MileRow>();
        int mi = 0;
        // mileSeen is keyed by variante and mileSigSeen by hardware signature, both to drop a
        // block already read through another SGBD.
        HashSet<string> mileSeen = new HashSet<string>();
        HashSet<string> mileSigSeen = new HashSet<string>();
        foreach (object[] m in mods)
        {
            if (scanStop) break;
            MileRow r = new MileRow { label = (string)m[0], sgbd = (string)m[1] };
            BusyTick(mi, mods.Count, "Пробег: " + r.label);
            // A failing mileage read is swallowed; the row keeps whatever ReadMileageOf set before
            // the failure.
            try { ReadMileageOf(r); } catch { }
            // HashSet.Add returns false when the key is present, so a found row whose variante was
            // already added is a duplicate. The signature test runs only when the first test
            // passes, so a row with a new variante still registers its hwSig. Two rows with
            // variante "X": the first is kept, the second dropped.
            bool mileDupDiffSgbd = r.found && r.variante != null && !mileSeen.Add(r.variante);
            bool mileDupDiffBlock = !mileDupDiffSgbd && r.hwSig != null && !mileSigSeen.Add(r.hwSig);
            if (!mileDupDiffSgbd && !mileDupDiffBlock) mileRows.Add(r);
            mi++;
            BusyTick(mi, mods.Count, "Пробег: " + r.label);
        }
        // With no found rows a single message is printed in place of the list.
        int mfound = CountFound(mileRows);
        Ui(() =>
        {
            AppendStyled("\r\n─── ПРОБЕГ ───\r\n", CErrGreen(), FontStyle.Bold);
            if (mfound == 0)
            {
                AppendStyled("   ни один модуль не вернул читаемый пробег\r\n", CErrGray(), FontStyle.Regular);
            }
            else
            {
                // "#,##0" uses the current culture's group separator, so 123456 shows as "123,456"
                // or "123 456", right-aligned in 10 characters.
                foreach (MileRow pr in mileRows)
                    if (pr.found) AppendStyled("   " + pr.km.ToString("#,##0").PadLeft(10) + " км   ·  " + pr.label + "  (" + pr.source + ")\r\n", th.FieldText, FontStyle.Regular);
            }
        });
        // ---- VO: append the «Комплектация» section into the same report ----
        EnsureSaCodes();
        faPacked = false;
        // Candidates start with the modules named in VoModHints.
        List<object[]> cands = OrderedByHints(VoModHints);
        AppendRemainingMods(cands);                     // every module, so PASSPORT+ covers the whole car
        Ui(() => { bar.Maximum = cands.Count; bar.Value = 0; });
        string foundSgbd = null; string foundJob = null;
        List<string> saCodes = new List<string>();
        Dictionary<string, string> saKnown = new Dictionary<string, string>();
        int vi = 0;
        foreach (object[] m in cands)
        {
            if (scanStop) break;
            string sgbd = (string)m[1];
            BusyTick(vi, cands.Count, "Комплектация: " + (string)m[0]);
            // Each equipment job is tried in turn; the first job whose results ScanFaResult
            // accepts ends both loops, recording its SGBD and job.
            foreach (string job in VoJobs)
            {
                bool go = false;
                try { go = JobOk(sgbd, job, 1500); } catch { }
                if (go && ScanFaResult(saCodes, saKnown)) { foundSgbd = sgbd; foundJob = job; break; }
            }
            vi++;
            BusyTick(vi, cands.Count, "Комплектация: " + (string)m[0]);
            // Once a source is found no further modules are asked.
            if (foundSgbd != null) break;
        }
        RenderVo(foundSgbd, foundJob, saCodes, saKnown, false);
        // RenderVo appended to the report; the view is scrolled back to its top.
        Ui(() => { try { txtInfo.SelectionStart = 0; txtInfo.ScrollToCaret(); } catch { } });
        // The history line records the counts of identified modules, found mileage rows and SA
        // codes.
        HistoryAdd("passport", "полный · ident=" + idList.Count + " · пробег=" + mfound + " · SA=" + saCodes.Count);
        EndBusy();
    }

    #endregion

    #region ПЛАН — кнопка «ПЛАН» — это и есть диагностика одной кнопкой (паспорт+ошибки+пробег в одном отчёте)

    /// <summary>
    /// Returns at once if an operation is already running, so a second click cannot start a
    /// parallel run.
    /// </summary>
    private void StartPlan()
    {
        if (busy) return; busy = true;
        // The console is cleared here as well, and the button is disabled with a progress caption.
        Ui(() => { _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); if (btnPlan != null) { btnPlan.Enabled = false; btnPlan.Text = "ВЫПОЛНЯЮ ПЛАН..."; } });
        op = 14;
    }

    /// <summary>
    /// Produces the one-button report: passport, mileage, then fault memory, each step printed
    /// under its own header in the «ИНФО» console.
    /// </summary>
    private void DoPlan()
    {
        FLog("[ПЛАН] === " + DateTime.Now + " ===");
        HistoryAdd("plan", "начало");
        // Clears the console with its link and style ranges before the step headers are written.
        Ui(() => { _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); });
        StringBuilder part = new StringBuilder();

        // STEP 1/3 — PASSPORT: skip an SGBD sharing a block with an already-asked module — don't identify the same block twice.
        Ui(() => { AppendStyled("• ШАГ 1/3 — ПАСПОРТ\r\n\r\n", CAccent, FontStyle.Bold); });
        Ui(() => { bar.Maximum = MODS.Length; bar.Value = 0; });
        List<ModId> idList = new List<ModId>();
        int ti = 0;
        HashSet<string> pSgbdSeen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> pSigSeen = new Dictionary<string, string>();
        // dupBlocked holds SGBDs judged to be a second name for an already identified block; steps
        // 2 and 3 skip them. dupMentions carries the matching explanation lines to RenderErrors.
        HashSet<string> dupBlocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        List<string> dupMentions = new List<string>();
        // confirmedSgbds holds modules whose identification came back confirmed; step 3 uses it to
        // tell a clean module from one of unknown state.
        HashSet<string> confirmedSgbds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object[] m in MODS)
        {
            if (scanStop) break;
            BusyTick(ti, MODS.Length, "План · паспорт: " + (string)m[0]);
            ModId mid = IdentifyOne(m);
            if (IsDupModule(mid, pSgbdSeen, pSigSeen, "ПЛАН"))
            {
                dupBlocked.Add(mid.sgbd);
                dupMentions.Add(mid.label + " (" + mid.sgbd + ") — тот же блок, прочитанный вторым SGBD");
            }
            else { idList.Add(mid); if (mid.confirmed) confirmedSgbds.Add(mid.sgbd); }
            ti++;
            BusyTick(ti, MODS.Length, "План · паспорт: " + (string)m[0]);
        }
        // part collects the passport and mileage text of the report; each step prints its part
        // under its header, the errors come from RenderErrors.
        part.AppendLine("─── ПАСПОРТ (" + idList.Count + " модулей) ───");
        // identOk counts only status "ok"; it is reused later in the history line.
        int identOk = 0; foreach (ModId m in idList) if (m.status == "ok") identOk++;
        part.AppendLine("Ответили: " + identOk + " из " + idList.Count);
        foreach (ModId m in idList)
        {
            if (m.status != "ok") continue;
            part.AppendLine(); part.AppendLine("  " + m.label + " (" + m.sgbd + ")");
            if (!string.IsNullOrEmpty(m.variante)) part.AppendLine("       вариант:   " + m.variante);
            if (!string.IsNullOrEmpty(m.hwNr)) part.AppendLine("       SACHNR HW: " + (PartOk(m.hwNr) ? m.hwNr : "(нечитаемо: " + Readable(m.hwNr) + ")"));
            if (!string.IsNullOrEmpty(m.swNr)) part.AppendLine("       SACHNR SW: " + m.swNr);
            if (!string.IsNullOrEmpty(m.made)) part.AppendLine("       произведён: " + m.made);
        }
        // The text is captured into a string before the builder is reset, so the mileage section
        // starts from an empty builder.
        string partId = part.ToString(); part.Length = 0;
        Ui(() => { AppendStyled(partId, th.FieldText, FontStyle.Regular); });

        // STEP 2/3 — MILEAGE: always from the car, never cached
        Ui(() => { AppendStyled("\r\n• ШАГ 2/3 — ПРОБЕГ\r\n", CAccent, FontStyle.Bold); bar.Value = 0; });
        List<object[]> mods = OrderedMileageMods();
        Ui(() => { bar.Maximum = mods.Count; bar.Value = 0; });
        List<MileRow> mileRows = new List<MileRow>();
        int mtot = 0;
        HashSet<string> mileSeen = new HashSet<string>();
        HashSet<string> mileSigSeen = new HashSet<string>();
        foreach (object[] m in mods)
        {
            if (scanStop) break;
            MileRow r = new MileRow { label = (string)m[0], sgbd = (string)m[1] };
            // A duplicate block is not read for mileage but still advances the progress counter.
            if (dupBlocked.Contains(r.sgbd))
            {
                mtot++; BusyTick(mtot, mods.Count, "План · пробег: " + r.label);   // excluded
                continue;
            }
            BusyTick(mtot, mods.Count, "План · пробег: " + r.label);
            try { ReadMileageOf(r); } catch { }
            // Same duplicate test as in DoPassportFull: a repeated variante among found rows, else
            // a repeated hardware signature.
            bool mileDupDiffSgbd = r.found && r.variante != null && !mileSeen.Add(r.variante);
            bool mileDupDiffBlock = !mileDupDiffSgbd && r.hwSig != null && !mileSigSeen.Add(r.hwSig);
            if (!mileDupDiffSgbd && !mileDupDiffBlock) mileRows.Add(r);
            mtot++;
            BusyTick(mtot, mods.Count, "План · пробег: " + r.label);
        }
        part.AppendLine(); part.AppendLine("─── ПРОБЕГ ───");
        int mfound = CountFound(mileRows);
        if (mfound == 0) part.AppendLine("   ни один модуль не вернул читаемый пробег");
        else foreach (MileRow pr in mileRows) if (pr.found) part.AppendLine("   " + pr.km.ToString("#,##0").PadLeft(10) + " км   ·  " + pr.label + "  (" + pr.source + ")");
        string partMi = part.ToString();
        Ui(() => { AppendStyled(partMi, th.FieldText, FontStyle.Regular); });

        // STEP 3/3 — ERRORS: every module that answers, as a structured list (no duplicate read from another SGBD)
        Ui(() => { AppendStyled("\r\n• ШАГ 3/3 — ОШИБКИ\r\n", CAccent, FontStyle.Bold); bar.Value = 0; });
        // EnsureFaultDb is called before any fault memory is read.
        EnsureFaultDb();
        Ui(() => { bar.Maximum = MODS.Length; });
        List<ScanRow> rows = new List<ScanRow>();
        int bi = 0;
        foreach (object[] m in MODS)
        {
            if (scanStop) break;
            ScanRow row = new ScanRow { moduleLabel = (string)m[0], sgbd = (string)m[1] };
            // Modules of the other engine and duplicate blocks are logged, counted for progress
            // and left out of rows entirely.
            if (SkipAltEngine(row.sgbd, row.moduleLabel)) { FLog("[ПЛАН] " + row.sgbd + ": другой двигатель — не опрашиваю"); bi++; BusyTick(bi, MODS.Length, "План · ошибки: " + row.moduleLabel); continue; }
            if (dupBlocked.Contains(row.sgbd)) { FLog("[ПЛАН] " + row.sgbd + ": тот же блок другим SGBD — не опрашиваю"); bi++; BusyTick(bi, MODS.Length, "План · ошибки: " + row.moduleLabel); continue; }
            BusyTick(bi, MODS.Length, "План · ошибки: " + row.moduleLabel);
            // Fault records are read only after fs_lesen succeeded; otherwise the row keeps an
            // empty list, so later code can read faults.Count without a null check.
            bool ok = false; try { ok = JobRead(row.sgbd, "fs_lesen"); } catch { }
            row.responded = ok;
            row.faults = ok ? ReadFaultsStructured() : new List<FaultRec>();
            // Confirmation is taken from the passport step, not from the fault read.
            row.confirmed = confirmedSgbds.Contains(row.sgbd);
            rows.Add(row);
            bi++;
            BusyTick(bi, MODS.Length, "План · ошибки: " + row.moduleLabel);
        }
        // The previous snapshot is loaded before the new rows are saved, so it is read before
        // SaveErrSnapshot stores the current rows.
        lastScan = rows; lastDupes = dupMentions; LoadPrevErrSnapshot(); SaveErrSnapshot(rows);

        int totFaults = 0, mWithFaults = 0, clean = 0, unkn = 0;
        // Only responding modules are classified: with faults, else clean if confirmed, else
        // unknown. One module with 2 faults, one confirmed clean and one unconfirmed clean give
        // totFaults 2, mWithFaults 1, clean 1, unkn 1.
        foreach (ScanRow r in rows) if (r.responded) { if (r.faults.Count > 0) { mWithFaults++; totFaults += r.faults.Count; } else if (r.confirmed) clean++; else unkn++; }

        Ui(() => RenderErrors(rows, dupMentions));
        // The identification figure is divided by the full module table size, duplicates and
        // skipped modules included.
        HistoryAdd("plan", "ok · ident=" + identOk + "/" + MODS.Length + " · пробег=" + mfound + " · ошибок=" + totFaults);
        EndBusy();
    }

    // current contents of the «ИНФО» console — used by the history to save the last report
    private string SnapshotText()
    {
        // Reading the control's text can fail, in which case an empty string is returned.
        try { return txtInfo.Text; } catch { return ""; }
    }

    #endregion

    #region ГОТОВНОСТЬ — readiness monitors for the state inspection (OBD), on the DIAGNOSE screen

    /// <summary>
    /// Unmatched values count as not ready. The negative markers are tested first, so "nicht
    /// bereit" is false although it contains "bereit", and "not ready" is false. Exactly "0" or
    /// "nein" is false, while any value containing "1", such as "10", is true.
    /// </summary>
    private static bool IsReady(string v)
    {
        string t = (v ?? "").ToLowerInvariant();
        if (t.Contains("nicht") || t.Contains("not ") || t.Contains("unvoll") || t == "0" || t == "nein") return false;
        return t.Contains("1") || t.Contains("ja") || t.Contains("ready") || t.Contains("complete") || t.Contains("abgeschl") || t.Contains("vorhanden") || t.Contains("durchgef") || t.Contains("vollst") || t.Contains("bereit");
    }

    /// <summary>
    /// Switches to page 1 and points output at the error console before recording the operation in
    /// op.
    /// </summary>
    private void StartReadiness()
    {
        if (busy) return; busy = true;
        Ui(() => { ShowPage(1); _out = txtErrors; txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear(); if (btnObd != null) { btnObd.Enabled = false; btnObd.Text = "ЧИТАЮ OBD…"; } });
        op = 23;
    }

    /// <summary>
    /// Reads OBD readiness from the engine SGBD and renders it on the errors console.
    /// </summary>
    private void DoReadiness()
    {
        FLog("[OBD] === " + DateTime.Now + " ===");
        // The candidate list holds D_MOTOR only.
        List<string> cands = new List<string>();
        cands.Add("D_MOTOR");
        Dictionary<string, string> mons = new Dictionary<string, string>();
        string mil = null; string foundSgbd = null; string foundJob = null;
        int bi = 0;
        Ui(() => { bar.Maximum = cands.Count; bar.Value = 0; });
        foreach (string sgbd in cands)
        {
            BusyTick(bi, cands.Count, "OBD: " + sgbd);
            // Every readiness job is tried without stopping at the first success, so results from
            // several jobs merge into mons. foundSgbd keeps the first SGBD that gave data,
            // foundJob the last job that added something.
            foreach (string job in ReadinessJobs)
            {
                bool ok = false; try { ok = JobOk(sgbd, job, 1500); } catch { }
                if (!ok) continue;
                // while the DPF is busy, skip this job's results
                if (DpfBusy()) { Thread.Sleep(200); continue; }
                if (ScanReadiness(mons, ref mil)) { if (foundSgbd == null) foundSgbd = sgbd; foundJob = job; }
            }
            bi++;
            BusyTick(bi, cands.Count, "OBD: " + sgbd);
            // After an SGBD that produced data, no further candidate is asked.
            if (foundSgbd != null) break;
        }
        RenderReadiness(foundSgbd, foundJob, mons, mil);
        HistoryAdd("obd", foundSgbd == null ? "не прочитан" : foundSgbd + " · мониторов " + mons.Count);
        EndBusy();
    }

    /// <summary>
    /// Walks every result set from 0 to sets inclusive and every result from 1 to cnt, skipping
    /// JOB_STATUS, names starting with "_" and empty values. Returns true only when it stored a new
    /// lamp value or monitor.
    /// </summary>
    private bool ScanReadiness(Dictionary<string, string> mons, ref string mil)
    {
        ushort sets;
        if (!Ediabas.API.apiResultSets(out sets)) return false;
        bool any = false;
        string nm = null;
        for (ushort s = 0; s <= sets; s++)
        {
            ushort cnt;
            if (!Ediabas.API.apiResultNumber(out cnt, s)) continue;
            for (ushort i = 1; i <= cnt; i++)
            {
                if (!Ediabas.API.apiResultName(out nm, i, s)) continue;
                if (nm.ToUpper() == "JOB_STATUS" || nm.StartsWith("_")) continue;
                string val = ResultValueText(nm, s);
                if (string.IsNullOrEmpty(val)) continue;
                string nmu = nm.ToUpper();
                // The lamp test comes first, so a name containing both MIL and READY is taken as
                // the lamp. Only the first lamp value found is kept.
                if (nmu.Contains("MIL") || nmu.Contains("FEHLERLAMPE") || nmu.Contains("WARNLAMPE"))
                { if (mil == null) { mil = val; any = true; } }
                else if (nmu.Contains("READY") || nmu.Contains("BEREIT") || nmu.Contains("READINESS"))
                {
                    string nice = nm;
                    // ReadyMon maps a contained upper-case key to a display name; the first
                    // matching entry wins, and with no match the raw result name is used.
                    foreach (string[] rm in ReadyMon) if (nmu.Contains(rm[0])) { nice = rm[1]; break; }
                    // The first value per display name is kept; later jobs cannot overwrite it.
                    if (!mons.ContainsKey(nice)) { mons[nice] = val; any = true; }
                }
            }
        }
        return any;
    }

    /// <summary>
    /// Writes the readiness report into the error console, or a not-read message when nothing came
    /// back.
    /// </summary>
    private void RenderReadiness(string sgbd, string job, Dictionary<string, string> mons, string mil)
    {
        Ui(() =>
        {
            _out = txtErrors; txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear();
            string head = "OBD · ГОТОВНОСТЬ К ТЕХОСМОТРУ · ";
            head += DateTime.Now.ToString("yyyy-MM-dd HH:mm");
            if (vin != null) head += " · VIN " + vin;
            AppendStyled(head + "\r\n\r\n", th.FieldText, FontStyle.Bold);
            // No source SGBD, or no monitors and no lamp, ends the report with the explanation
            // only.
            if (sgbd == null || (mons.Count == 0 && mil == null))
            {
                AppendStyled("Данные готовности не прочитаны.\r\n", CErrRed(), FontStyle.Bold);
                AppendStyled("Этот двигатель может не отдавать OBD-Readiness штатными job-ами, либо нужен ЗАВЕДЁННЫЙ мотор.\r\n" +
                             "Готовность мониторов нужна для прохождения инструментального контроля (техосмотра).\r\n", CErrGray(), FontStyle.Regular);
                return;
            }
            if (mil != null)
            {
                string mv = mil.ToLowerInvariant();
                // Off markers are tested first because "nein" contains "ein": "nein" and "aus"
                // mean off, while "ein", "1" or any value IsReady accepts mean on.
                bool milOn = !mv.Contains("nein") && !mv.Contains("aus") && !mv.Contains("off") && mv != "0" && (IsReady(mil) || mv.Contains("ein") || mv.Contains("on") || mil == "1");
                AppendStyled("  Лампа Check Engine (MIL): ", th.FieldText, FontStyle.Bold);
                AppendStyled((milOn ? "ГОРИТ" : "не горит") + "\r\n\r\n", milOn ? CErrRed() : CErrGreen(), FontStyle.Bold);
            }
            if (mons.Count > 0)
            {
                AppendStyled("─── МОНИТОРЫ ГОТОВНОСТИ ───\r\n", CErrGreen(), FontStyle.Bold);
                int rdy = 0;
                foreach (KeyValuePair<string, string> kv in mons)
                {
                    bool r = IsReady(kv.Value);
                    if (r) rdy++;
                    // PadRight(28) lines the status words up in one column.
                    AppendStyled("  " + (kv.Key + ":").PadRight(28), th.FieldText, FontStyle.Regular);
                    AppendStyled((r ? "готов" : "НЕ готов") + "\r\n", r ? CErrGreen() : Color.DarkOrange, FontStyle.Bold);
                }
                AppendStyled("\r\nИтог: " + rdy + " из " + mons.Count + " мониторов готовы. ", th.FieldText, FontStyle.Bold);
                // The all-ready verdict needs every monitor ready; 5 of 6 gives "Не все готовы."
                AppendStyled((rdy == mons.Count ? "Все готовы — техосмотр пройдёте." : "Не все готовы.") + "\r\n", rdy == mons.Count ? CErrGreen() : Color.DarkOrange, FontStyle.Regular);
            }
            AppendStyled("\r\nЧто это: после стирания ошибок или снятия клеммы АКБ мониторы сбрасываются в «не готов».\r\n", CErrGray(), FontStyle.Italic);
            AppendStyled("Чтобы они стали «готов» — нужно проехать обычный ездовой цикл (город+трасса, прогрев). Пока не\r\n" +
                         "все «готовы», на инструментальном контроле (техосмотре) могут не принять.\r\n", CErrGray(), FontStyle.Italic);
            // A null job is shown as "—".
            AppendStyled("источник: " + sgbd + " / " + (job ?? "—") + "\r\n", CErrGray(), FontStyle.Italic);
            try { txtErrors.SelectionStart = 0; txtErrors.ScrollToCaret(); } catch { }
        });
    }

    #endregion

    #region SHARED READ/WRITE HELPERS — text viewer, export, history

    // modal text viewer (history reports etc.) — fully themed with the dark/light palette
    private void ShowText(string text, string caption)
    {
        // The using block disposes the form once the modal dialog returns.
        using (Form f = new Form())
        {
            // Dpi scaling against a 96 dpi baseline sizes the 720×520 window for the current
            // display.
            f.AutoScaleMode = AutoScaleMode.Dpi;
            f.AutoScaleDimensions = new SizeF(96f, 96f);
            f.Text = caption;
            f.StartPosition = FormStartPosition.CenterParent;
            f.ClientSize = new Size(720, 520);
            f.BackColor = th.Card; f.ForeColor = th.Text;
            // No word wrap, both scroll bars and the monospaced Consolas font keep the report's
            // padded columns aligned.
            TextBox tb = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, BackColor = th.Field, ForeColor = th.FieldText, Font = new Font("Consolas", 10), Text = text };
            f.Controls.Add(tb);
            f.ShowDialog(this);
        }
    }

    // Export the «ИНФО» console to an .html report (default) or .txt.
    private void ExportReport() { ExportReport(txtInfo); }
    /// <summary>
    /// Shows an information message and opens no dialog when the box is null or empty.
    /// </summary>
    private void ExportReport(RichTextBox box)
    {
        string content = (box != null && box.TextLength > 0) ? box.Text : "";
        if (string.IsNullOrEmpty(content)) { MessageBox.Show(this, "Нет данных для экспорта — сначала выполните операцию (отчёт появится в окне).", "Экспорт", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using (SaveFileDialog sd = new SaveFileDialog())
        {
            sd.Title = "Сохранить отчёт";
            sd.InitialDirectory = DesktopRoot();
            sd.Filter = "HTML отчёт (*.html)|*.html|Текст (*.txt)|*.txt";
            // The default name combines the VIN (or "report") with a timestamp; the dialog adds
            // the extension of the selected filter.
            sd.FileName = "diagnost_" + (vin ?? "report") + "_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm");
            if (sd.ShowDialog(this) != DialogResult.OK) return;
            try {
                // HTML is written when the first filter is selected or the chosen name ends in
                // .html; otherwise plain text. Both are UTF-8.
                if (sd.FilterIndex == 1 || sd.FileName.ToLower().EndsWith(".html"))
                    File.WriteAllText(sd.FileName, BuildHtmlReport(content), Encoding.UTF8);
                else File.WriteAllText(sd.FileName, content, Encoding.UTF8);
                HistoryAdd("export", Path.GetFileName(sd.FileName));
                // The saved file is opened with its default program; failure to open is ignored,
                // while a write failure shows an error.
                try { Process.Start(sd.FileName); } catch { }
            }
            catch (Exception x) { MessageBox.Show(this, "Не сохранилось: " + x.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }
    }

    // The «ИНФО» console text wrapped into a styled dark HTML report.
    private string BuildHtmlReport(string text)
    {
        // "&" is escaped first; done later, it would turn the "&lt;" and "&gt;" just produced into
        // "&amp;lt;" and "&amp;gt;". Quotes are not escaped since the text goes only into <pre>
        // content.
        string esc = (text ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
        // The page is a fixed dark stylesheet, a title, a meta line and the escaped text inside a
        // pre block.
        StringBuilder h = new StringBuilder();
        h.Append("<!doctype html><html><head><meta charset=\"utf-8\"><title>Diagnost отчёт</title>");
        h.Append("<style>body{font-family:Segoe UI,Arial,sans-serif;background:#0F1620;color:#EAEEF3;padding:24px}");
        h.Append("h1{color:#0066B1;border-bottom:1px solid #2C333D;padding-bottom:8px}");
        h.Append("pre{background:#111A25;border:1px solid #2C333D;border-radius:8px;padding:14px;white-space:pre-wrap;word-wrap:break-word;font-size:13px}");
        h.Append(".meta{color:#9AA6B2;font-size:12px;margin-bottom:16px}</style></head><body>");
        h.Append("<h1>Diagnost 3.0 — отчёт</h1>");
        // The meta line always has the date; VIN and profile are added only when not null.
        h.Append("<div class=\"meta\">" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + (vin != null ? "  ·  VIN " + vin : "") + (currentProfile != null ? "  ·  " + currentProfile : "") + "</div>");
        h.Append("<pre>").Append(esc).Append("</pre>");
        h.Append("</body></html>");
        return h.ToString();
    }

    // Operation history — stored in %LOCALAPPDATA%\Diagnost\history.txt.
    private static string HistoryFile()
    {
        // A failure to create the folder is ignored; the path is returned regardless.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost");
        try { Directory.CreateDirectory(dir); } catch { }
        return Path.Combine(dir, "history.txt");
    }

    #endregion
}
