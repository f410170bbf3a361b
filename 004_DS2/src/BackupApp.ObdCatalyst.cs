/*
 * Runs two OBD diagnostics and appends the results as styled text. Each return path of both
 * reports ends with EndBusy. The catalyst test first requires a warm engine and two usable O2
 * PIDs. It then records rpm and front and rear sensor readings for CatTestSec seconds and splits
 * the points into idle and high-rpm zones, which CatZone scores. After that it reads fuel trims
 * and stored codes and picks one verdict. Finally it saves the raw points to CSV and adds a
 * history entry. The freeze-frame report reads the code that stored the frame, then decodes each
 * row of ObdLivePids from mode 02.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

// ---- OBD: тест катализатора и кадр неисправности ----
partial class BackupApp
{
    void DoElmCat()
    {
        FLog("[OBD] === тест катализатора " + DateTime.Now + " ===");
        AppendStyled("OBD · ТЕСТ КАТАЛИЗАТОРА · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n\r\n", th.FieldText, FontStyle.Bold);
        if (elm == null || !elm.Ready)
        {
            AppendStyled("Адаптер не подключён.\r\n", CErrRed(), FontStyle.Bold);
            EndBusy();
            return;
        }

        double t = double.NaN;
        byte[] d;
        if (elm.ReadMode01(5, out d) && d != null && d.Length >= 1)
            t = d[0] - 40;
        if (double.IsNaN(t))
        {
            AppendStyled("Двигатель не отвечает. Заведите мотор и повторите.\r\n", CErrRed(), FontStyle.Bold);
            EndBusy();
            return;
        }
        AppendStyled("  Температура ОЖ: " + t.ToString("0") + " °C\r\n", th.FieldText, FontStyle.Regular);
        // Below 70 °C the test stops here, because the sensors are not yet in closed loop.
        if (t < 70)
        {
            AppendStyled("\r\nМотор холодный. Пока ОЖ ниже 70 °C зонды не работают в замкнутом контуре\r\nи тест ничего не покажет — прогрейте до рабочей температуры и повторите.\r\n",
                CErrRed(), FontStyle.Bold);
            EndBusy();
            return;
        }

        byte pidFront, pidRear;
        bool wide;
        // PickO2Pids supplies the upstream PID, whether it is wideband, and the downstream PID;
        // without both sensors the test cannot run.
        if (!PickO2Pids(out pidFront, out wide, out pidRear))
        {
            AppendStyled("\r\nМашина не отдаёт по OBD оба лямбда-зонда (нужны банк 1 датчик 1 и датчик 2).\r\n", CErrRed(), FontStyle.Bold);
            AppendStyled("Без сигнала заднего зонда судить о катализаторе нельзя.\r\n", CErrGray(), FontStyle.Regular);
            EndBusy();
            return;
        }
        AppendStyled("  Передний зонд (до катализатора): PID " + pidFront.ToString("X2")
            + (wide ? " — широкополосный (λ)" : " — узкополосный (В)") + "\r\n", th.FieldText, FontStyle.Regular);
        AppendStyled("  Задний зонд (после катализатора): PID " + pidRear.ToString("X2") + "\r\n\r\n", th.FieldText, FontStyle.Regular);
        AppendStyled("Запись " + CatTestSec + " с. Первую минуту — холостые, вторую держите 2000–2500 об/мин.\r\n", th.FieldText, FontStyle.Bold);
        AppendStyled("Остановить досрочно — кнопкой СТОП.\r\n\r\n", CErrGray(), FontStyle.Regular);

        var recs = new List<O2Pt>();
        int w0 = Environment.TickCount;
        // The loop ends at CatTestSec seconds, or earlier when stop or scanStop is set.
        while (!stop && !scanStop)
        {
            int ms = Environment.TickCount - w0;
            if (ms >= CatTestSec * 1000) break;
            var r = new O2Pt();
            r.ms = ms;
            byte[] rr;
            // RPM is (A*256+B)/4; for example, A=12 and B=128 gives 3200/4 = 800 rpm. A failed
            // read leaves NaN.
            r.rpm = elm.ReadMode01(0x0C, out rr) && rr != null && rr.Length >= 2 ? (rr[0] * 256 + rr[1]) / 4.0 : double.NaN;
            r.front = ReadO2(pidFront, wide);
            // The rear sensor's wideband flag comes from its PID: 0x24 and above, the OBD wideband
            // range, are read as lambda.
            r.rear = ReadO2(pidRear, pidRear >= 0x24);
            // Only points where both sensors gave a value are kept. A point with NaN rpm is still
            // kept, but falls into neither zone below.
            if (!double.IsNaN(r.front) && !double.IsNaN(r.rear))
                recs.Add(r);
            BusyTick(ms / 1000, CatTestSec, "запись зондов · " + (double.IsNaN(r.rpm) ? "—" : r.rpm.ToString("0")) + " об/мин");
        }
        // Fewer than 20 kept points ends the test without a verdict.
        if (recs.Count < 20)
        {
            AppendStyled("Данных не хватило (" + recs.Count + " точек) — зонды не отвечают или запись прервана слишком рано.\r\n",
                CErrRed(), FontStyle.Bold);
            EndBusy();
            return;
        }
        AppendStyled("Записано точек: " + recs.Count + " за " + (recs[recs.Count - 1].ms / 1000) + " с\r\n\r\n", th.FieldText, FontStyle.Regular);

        var idle = new List<O2Pt>();
        var wot = new List<O2Pt>();
        for (int i = 0; i < recs.Count; i++)
        {
            // Above 1800 rpm counts as high-rpm and 1–1199 as idle. Points from 1200 to 1800 and
            // NaN rpm go to neither zone; for example, 1500 is dropped.
            if (recs[i].rpm > 1800) wot.Add(recs[i]);
            else if (recs[i].rpm > 0 && recs[i].rpm < 1200) idle.Add(recs[i]);
        }
        double sIdle = CatZone("НА ХОЛОСТЫХ", idle, wide);
        double sWot = CatZone("НА ПОВЫШЕННЫХ (2000+ об/мин)", wot, wide);

        // Топливные коррекции ЭБУ.
        double ltft = double.NaN, stft = double.NaN;
        // Trim is (A-128)*100/128 percent: A=140 gives +9.4 %, and A=100 gives about -21.9 %.
        if (elm.ReadMode01(6, out d) && d != null && d.Length >= 1) stft = (d[0] - 128) * 100.0 / 128;
        if (elm.ReadMode01(7, out d) && d != null && d.Length >= 1) ltft = (d[0] - 128) * 100.0 / 128;
        AppendStyled("─── ТОПЛИВНЫЕ КОРРЕКЦИИ ───\r\n", th.FieldText, FontStyle.Bold);
        AppendStyled("  Кратковременная: " + (double.IsNaN(stft) ? "—" : stft.ToString("+0.0;-0.0") + " %") + "\r\n", th.FieldText, FontStyle.Regular);
        AppendStyled("  Долговременная:  " + (double.IsNaN(ltft) ? "—" : ltft.ToString("+0.0;-0.0") + " %") + "\r\n", th.FieldText, FontStyle.Regular);
        // Only long-term trim beyond ±10 % flags the mixture; short-term trim is shown but not
        // judged.
        bool trimOut = !double.IsNaN(ltft) && Math.Abs(ltft) > 10;
        if (trimOut)
            AppendStyled("  Коррекция ушла больше чем на 10 % — смесь неправильная сама по себе.\r\n", Color.DarkOrange, FontStyle.Bold);
        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);

        // Есть ли пропуски и ошибки по зондам — без этого вывод неверный в обе стороны.
        List<string> codes = null;
        try { codes = elm.ReadDtcs(false); }
        catch { }
        bool misfire = false, catCode = false, o2Code = false;
        if (codes != null) foreach (string c in codes)
        {
            // P030x marks misfires, P0420/P0430 are catalyst codes, and the P013–P015 and P2A
            // prefixes mark O2 sensor faults.
            if (c.StartsWith("P030")) misfire = true;
            if (c == "P0420" || c == "P0430") catCode = true;
            if (c.StartsWith("P013") || c.StartsWith("P014") || c.StartsWith("P015") || c.StartsWith("P2A")) o2Code = true;
        }
        if (codes != null && codes.Count > 0)
        {
            AppendStyled("─── ОШИБКИ В ПАМЯТИ ───\r\n", th.FieldText, FontStyle.Bold);
            foreach (string c in codes)
            {
                AppendStyled("  " + c, CErrRed(), FontStyle.Bold);
                string dtcT = ObdDtcText(c);
                if (!string.IsNullOrEmpty(dtcT)) AppendStyled("  — " + dtcT, th.FieldText, FontStyle.Regular);
                AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
            }
            AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        }

        // The high-rpm score is preferred and idle is the fallback; the score is NaN only when
        // neither zone could be scored.
        double score = !double.IsNaN(sWot) ? sWot : sIdle;
        AppendStyled("═══ ВЫВОД ═══\r\n", th.FieldText, FontStyle.Bold);
        // The verdict branches are checked in order, and only the first match prints. A missing
        // score, then misfires, O2 codes and bad trim each come before any reading of the score.
        // So a score of 0.8 with a misfire code still reports misfires first.
        if (double.IsNaN(score))
        {
            AppendStyled("Данных нужной зоны оборотов не набралось. Повторите тест, подержав 2000–2500 об/мин.\r\n",
                Color.DarkOrange, FontStyle.Bold);
        }
        else if (misfire)
        {
            AppendStyled("Сначала лечить пропуски зажигания.\r\n", Color.DarkOrange, FontStyle.Bold);
            AppendStyled("Несгоревшее топливо дожигается в катализаторе и перегревает его — пока есть пропуски,\r\nсудить о катализаторе рано, а менять его бессмысленно: новый убьёт так же.\r\n", th.FieldText, FontStyle.Regular);
        }
        else if (o2Code)
        {
            AppendStyled("Сначала разобраться с лямбда-зондом.\r\n", Color.DarkOrange, FontStyle.Bold);
            AppendStyled("В памяти есть код по самому зонду — его показаниям верить нельзя, а именно по ним\r\nЭБУ судит о катализаторе.\r\n", th.FieldText, FontStyle.Regular);
        }
        else if (trimOut)
        {
            AppendStyled("Сначала смесь, потом катализатор.\r\n", Color.DarkOrange, FontStyle.Bold);
            AppendStyled("Долговременная коррекция уехала — есть подсос воздуха, слабая подача топлива или врущий\r\nрасходомер. Это и само по себе даёт P0420.\r\n", th.FieldText, FontStyle.Regular);
        }
        else if (score > 0.55)
        {
            AppendStyled("Похоже, катализатор действительно не работает.\r\n", CErrRed(), FontStyle.Bold);
            AppendStyled("Задний зонд повторяет колебания переднего — выхлоп проходит насквозь необработанным.\r\n", th.FieldText, FontStyle.Regular);
        }
        else if (score > 0.25)
        {
            AppendStyled("Катализатор ослаб, но ещё работает.\r\n", Color.DarkOrange, FontStyle.Bold);
            AppendStyled("Задний зонд заметно шевелится. Стоит повторить тест после прогретой поездки —\r\nи проверить выпуск на подсос перед задним зондом.\r\n", th.FieldText, FontStyle.Regular);
        }
        else
        {
            AppendStyled("Катализатор работает нормально.\r\n", CErrGreen(), FontStyle.Bold);
            AppendStyled("Задний зонд держится ровно — значит катализатор дожигает смесь как положено.\r\n", th.FieldText, FontStyle.Regular);
            // Код P0420/P0430 при ровном заднем зонде: причина не в самом катализаторе.
            if (catCode)
                AppendStyled("\r\nПри этом в памяти висит код катализатора. Причину искать не в самом катализаторе:\r\nчаще всего это подсос в выпуске перед задним зондом, состарившийся задний зонд\r\nили ошибка, оставшаяся с прошлой неисправности и не стёртая.\r\n",
                    Color.DarkOrange, FontStyle.Regular);
        }
        AppendStyled("\r\nOBD оценивает катализатор косвенно — по зондам. Точный ответ даёт только замер\r\nпротиводавления в выпуске или снятие катализатора.\r\n", CErrGray(), FontStyle.Italic);

        // Сырые данные — в CSV.
        try
        {
            // The file name carries the test time down to the second. Sensor values use the
            // invariant culture, so the decimal separator is always a point. Any write error is
            // ignored, and the report stays as it is.
            string d0 = LogDir();
            string p = Path.Combine(d0, "cat-test-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".csv");
            var sb = new StringBuilder("ms;rpm;front;rear\r\n");
            foreach (O2Pt r in recs)
                sb.Append(r.ms).Append(';')
                  .Append(r.rpm.ToString("0")).Append(';')
                  .Append(r.front.ToString("0.000", CultureInfo.InvariantCulture)).Append(';')
                  .Append(r.rear.ToString("0.000", CultureInfo.InvariantCulture)).Append("\r\n");
            File.WriteAllText(p, sb.ToString(), Encoding.UTF8);
            AppendStyled("\r\nЗапись сохранена: " + p + "\r\n", CErrGray(), FontStyle.Regular);
        }
        catch { }

        // The history entry holds the final score to two decimals, or the no-data text when the
        // score is NaN.
        HistoryAdd("obd-cat", double.IsNaN(score) ? "нет данных" : score.ToString("0.00"));
        EndBusy();
    }

    // Скор активности заднего зонда относительно переднего по точкам одной зоны оборотов.
    double CatZone(string title, List<O2Pt> pts, bool frontWide)
    {
        AppendStyled("─── " + title + " ───\r\n", th.FieldText, FontStyle.Bold);
        // A zone is scored only with at least 10 points and a front sensor that switches.
        // Otherwise it returns NaN, and the caller then ignores that zone.
        O2Zone z = O2Stats.Zone(pts, frontWide);
        if (z.Count < 10)
        {
            AppendStyled("  точек мало (" + z.Count + ") — зона не оценивается\r\n\r\n", CErrGray(), FontStyle.Regular);
            return double.NaN;
        }
        AppendStyled("  Задний зонд: среднее " + z.RearAvg.ToString("0.00") + " В, размах " + z.RearSpan.ToString("0.00")
            + " В, переходов " + z.RearSwitches + "\r\n", th.FieldText, FontStyle.Regular);
        AppendStyled("  Передний зонд: переходов " + z.FrontSwitches + (frontWide ? " (через λ=1,0)" : " (через 0,45 В)") + "\r\n", th.FieldText, FontStyle.Regular);
        if (z.FrontDead)
        {
            AppendStyled("  Передний зонд почти не колеблется — замкнутый контур не работает, зона не оценивается\r\n\r\n", Color.DarkOrange, FontStyle.Regular);
            return double.NaN;
        }
        // Score 0.37 prints as 37 %. The colour follows the same 0.55 and 0.25 bounds as the
        // verdict.
        AppendStyled("  Активность заднего относительно переднего: " + (z.Score * 100).ToString("0") + " %\r\n\r\n",
            z.Score > 0.55 ? CErrRed() : (z.Score > 0.25 ? Color.DarkOrange : CErrGreen()), FontStyle.Bold);
        return z.Score;
    }

    // Кадр неисправности (PID 02 mode 02): состояние двигателя в момент первой ошибки.
    // Это не текущие данные — машина хранит их на тот момент, когда загорелась лампа.
    void DoElmFreeze()
    {
        AppendStyled("OBD · УСЛОВИЯ В МОМЕНТ ОШИБКИ (freeze frame)\r\n\r\n", th.FieldText, FontStyle.Bold);
        if (elm == null || !elm.Ready)
        {
            AppendStyled("Адаптер не подключён.\r\n", CErrRed(), FontStyle.Bold);
            EndBusy();
            return;
        }
        byte[] dr;
        // Mode 02 PID 02 gives the code that stored the frame. Two zero bytes, or a failed read,
        // mean no frame is stored, and the report ends there.
        if (elm.ReadMode02(0x02, out dr) && dr != null && dr.Length >= 2 && (dr[0] != 0 || dr[1] != 0))
        {
            string dtc = ElmDtcFromBytes(dr[0], dr[1]);
            AppendStyled("  Кадр сохранён по ошибке: ", th.FieldText, FontStyle.Bold);
            AppendStyled(dtc, CErrRed(), FontStyle.Bold);
            string dt = ObdDtcText(dtc);
            if (!string.IsNullOrEmpty(dt)) AppendStyled("  — " + dt, th.FieldText, FontStyle.Regular);
            AppendStyled("\r\n\r\n", th.FieldText, FontStyle.Regular);
        }
        else
        {
            AppendStyled("Сохранённого кадра нет — ошибок в памяти не было или они уже стёрты.\r\n", CErrGray(), FontStyle.Regular);
            EndBusy();
            return;
        }
        int shown = 0;
        int k = 0;
        // Each row holds the PID byte, label, unit and a decode kind. The kind is passed to both
        // ObdDecode and ObdFmt. Rows that fail to read or decode are skipped silently.
        foreach (object[] L in ObdLivePids)
        {
            byte pid = (byte)L[0];
            BusyTick(k++, ObdLivePids.Length, "PID " + pid.ToString("X2"));
            byte[] d = null;
            bool ok = false;
            try { ok = elm.ReadMode02(pid, out d); } catch { }
            double v;
            if (ok && ObdDecode((int)L[3], d, out v))
            {
                AppendStyled("  " + ((string)L[1] + ":").PadRight(30) + v.ToString(ObdFmt((int)L[3], v)) + " " + (string)L[2] + "\r\n", th.FieldText, FontStyle.Regular);
                shown++;
            }
        }
        // If no row decoded, a single note replaces the closing explanation.
        if (shown == 0)
            AppendStyled("Параметры кадра машина не отдала.\r\n", CErrGray(), FontStyle.Regular);
        else
            AppendStyled("\r\nЭто состояние двигателя ровно в тот момент, когда ошибка встала. По нему видно,\r\nна каких оборотах, нагрузке и температуре она появляется.\r\n", CErrGray(), FontStyle.Italic);
        EndBusy();
    }

    // Код ошибки из двух байт OBD.
    static string ElmDtcFromBytes(byte b1, byte b2)
    {
        char[] pre = { 'P', 'C', 'B', 'U' };
        // The top two bits of the first byte pick the letter, the next two give the first digit,
        // and the low nibble gives one hex digit. The second byte gives the last two hex digits.
        // For example, 0x04, 0x20 gives P, 0, 4 and 20, which is P0420.
        return pre[(b1 >> 6) & 3] + ((b1 >> 4) & 3).ToString() + (b1 & 0xF).ToString("X") + b2.ToString("X2");
    }
}
