using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

// ---- Запуск job'ов EDIABAS и разбор их результатов ----
// Job запускается apiJob и опрашивается apiState: 0 — выполняется, 1 — готово, 3 — ошибка
// (как Job() в консольных утилитах). Шину делят цикл, операции и веб: фоновый опрос и веб-job
// берут _apiLock сами, операции идут в потоке цикла при busy — здесь блокировка не берётся.
partial class BackupApp
{
    // ожидание «блок ответил» для читающих job'ов — выбор пользователя (быстро / обычно / терпеливо)
    int WaitRead { get { return WAIT_MS[waitMode]; } }

    // job с аргументом и ожиданием до ms; сбой запуска (исключение обёртки) — false
    bool RunJob(string sgbd, string job, string arg, int ms)
    {
        try { Ediabas.API.apiJob(sgbd, job, arg ?? "", ""); }
        catch (Exception ex) { FLog("[JOB] " + sgbd + "/" + job + ": " + ex.Message); return false; }
        return JobWait(ms, false, null);
    }

    /// <summary>
    /// Waits while apiState is 0, at most ms milliseconds; true when the job ended well (state 1).
    /// untilStop also ends the wait when the program is closing. A failure is logged under what
    /// (null — silently, for the frequent background probes).
    /// </summary>
    bool JobWait(int ms, bool untilStop, string what)
    {
        int t0 = Environment.TickCount;
        while (Ediabas.API.apiState() == 0 && Environment.TickCount - t0 < ms)
        {
            if (untilStop && stop) break;
            Thread.Sleep(5);
        }
        int st = Ediabas.API.apiState();
        if (st == 1) return true;
        if (what != null) FLog("[JOB] " + what + ": " + (st == 0 ? "нет ответа за " + ms + " мс" : SafeErr()));
        return false;
    }

    // читающий job без аргумента: ждём WaitRead
    bool JobOk(string sgbd, string job) { return JobOk(sgbd, job, WaitRead); }
    bool JobOk(string sgbd, string job, int ms) { return RunJob(sgbd, job, "", ms); }
    bool JobOkMs(string sgbd, string job, int timeoutMs) { return RunJob(sgbd, job, "", timeoutMs); }
    bool JobOkArg(string sgbd, string job, string arg, int ms) { return RunJob(sgbd, job, arg, ms); }
    bool JobOkP(string sgbd, string job, string param, int timeoutMs) { return RunJob(sgbd, job, param, timeoutMs); }
    bool RunJobArg(string sgbd, string job, string arg) { return RunJob(sgbd, job, arg, WaitRead); }

    /// <summary>
    /// Patient read (ident, fs_lesen): waits WaitRead and repeats once after a transient ECU
    /// refusal (INCORRECT_RESPONSE, BUSY, REPEAT in JOB_STATUS), as the web job does.
    /// </summary>
    bool JobRead(string sgbd, string job)
    {
        for (int at = 0; ; at++)
        {
            bool ok = JobOk(sgbd, job);
            string st = ok ? (LastJobStatus() ?? "").ToUpperInvariant() : "";
            bool transient = st.Contains("ERROR_ECU") && (st.Contains("INCORRECT_RESPONSE") || st.Contains("BUSY") || st.Contains("REPEAT"));
            if (!transient || at >= 1 || scanStop) return ok;
            FLog("[JOB] " + sgbd + "/" + job + ": переходный отказ (" + st + ") — повторяю");
            Thread.Sleep(150);
        }
    }

    // пишущий job с аргументом: запись ждём до 30 с; успех — только при JOB_STATUS пустом или OKAY
    bool JobWriteP(string sgbd, string job, string param)
    {
        return RunJob(sgbd, job, param, 30000) && JobStatusOk();
    }

    /// <summary>
    /// Text of a result of the last job: set 0 first, then sets 1..n (JOB_STATUS lives in the job's
    /// own sets). Null when absent or blank.
    /// </summary>
    string Set0Text(string result)
    {
        string s = IdentText(result);
        return s.Length == 0 ? null : s;
    }

    string JobStatusText() { return Set0Text("JOB_STATUS"); }
    string LastJobStatus() { return JobStatusText(); }
    string CurVariante() { return Set0Text("VARIANTE"); }

    bool JobStatusOk()
    {
        string st = JobStatusText();
        return st == null || st.Equals("OKAY", StringComparison.OrdinalIgnoreCase);
    }

    // имена job'ов блока (_JOBS); пустой список — блок не ответил
    List<string> ListJobsOf(string sgbd) { return new List<string>(JobNameSet(sgbd)); }

    /// <summary>
    /// Every result of every set of the last job, one "NAME = value" line each, under a header per
    /// set ("[набор 0]" holds the system results). Values come from ResultValueText; results
    /// without a value are left out.
    /// </summary>
    void DumpResults(StringBuilder sb)
    {
        ushort sets;
        if (!Ediabas.API.apiResultSets(out sets)) { sb.Append("  (результатов нет)\r\n"); return; }
        for (ushort s = 0; s <= sets; s++)
        {
            ushort cnt;
            if (!Ediabas.API.apiResultNumber(out cnt, s)) continue;
            sb.Append("  [набор ").Append(s).Append("]\r\n");
            for (ushort i = 1; i <= cnt; i++)
            {
                string nm;
                if (!Ediabas.API.apiResultName(out nm, i, s)) continue;
                string v = ResultValueText(nm, s);
                if (v != null) sb.Append("  ").Append(nm).Append(" = ").Append(v).Append("\r\n");
            }
        }
    }
}
