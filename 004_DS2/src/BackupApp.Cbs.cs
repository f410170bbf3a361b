/*
 * Reads service-interval data from control units through Ediabas result sets, shows it in the info
 * rich text box, and resets one chosen counter. ReadBbv, ParseCbsSets and ParseSia each walk the
 * current job's result sets into dictionaries keyed by upper-case field name, then pick known
 * fields into BbvInfo or CbsItem records or into display lines. RenderCbs draws from the shared
 * state (lastCbs, siaLines, lastBbv, cbsKind, cbsSgbd) and gives each CBS position a reset link.
 * StartCbsReset only asks for confirmation and records the request in cbsResetCode, busy and op.
 * DoCbsReset then writes CBS_RESET, re-reads the position and the summary, and calls EndBusy on
 * every return path.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

partial class BackupApp : Form {

const int TM_FIRST_DELAY_S = 30;

/// <summary>
/// Set by StartCbsReset and checked both before and after its confirmation dialog, so a second
/// reset cannot start while one is pending.
/// </summary>
volatile bool busy;
/// <summary>
/// StartCbsReset refuses to start while this is nonzero and sets it last, after busy and
/// cbsResetCode are already in place.
/// </summary>
volatile int op;                   // 19 — сброс CBS

string vin;
string cbsSgbd;
/// <summary>
/// RenderCbs treats 2 as SIA, 0 as the old service indicator, and any other value as CBS.
/// </summary>
int cbsKind;
/// <summary>
/// When this list is not empty, CbsSourceLine shows these names joined with " + " instead of
/// cbsSgbd.
/// </summary>
List<string> cbsSgbds;
/// <summary>
/// Positions are looked up here by code, ignoring case; DoCbsReset replaces the whole list after a
/// reset attempt.
/// </summary>
List<CbsItem> lastCbs;
List<string> siaLines;
BbvInfo lastBbv;
/// <summary>
/// Carries the position code from StartCbsReset to DoCbsReset.
/// </summary>
string cbsResetCode;
RichTextBox txtInfo;
/// <summary>
/// Every UI delegate in this code points it at txtInfo before it appends text.
/// </summary>
volatile RichTextBox _out;          // куда писать «с рабочего потока» (порт скана / battgate)
/// <summary>
/// Cleared together with styleRangesInfo each time RenderCbs clears the text box.
/// </summary>
List<LinkRange> linkRangesInfo = new List<LinkRange>();
List<StyleRange> styleRangesInfo = new List<StyleRange>();
TileBtn btnCbs;
Theme th;
#region cbs
    // Толщины накладок, пробег комплекта и счётчики замен — из DSC_EEPROM_LESEN.
    BbvInfo ReadBbv(string sgbd) {
        // Any failure of the job, thrown or returned, makes the method return null.
        bool got = false;
        try { got = JobOk(sgbd, "DSC_EEPROM_LESEN", 3000); } catch { }
        if (!got) return null;
        var d = new Dictionary<string, string>();
        // The result sets read here belong to the DSC_EEPROM_LESEN job run just above, so the job
        // must come first.
        ushort sets; if (!Ediabas.API.apiResultSets(out sets)) return null;
        for (ushort g = 1; g <= sets; g++) {
            ushort fields;
            if (!Ediabas.API.apiResultNumber(out fields, g)) continue;
            for (ushort k = 1; k <= fields; k++) {
                string nm = null; if (!Ediabas.API.apiResultName(out nm, k, g)) continue;
                string v = ResultValueText(nm, g); if (string.IsNullOrEmpty(v)) continue;
                // If several sets carry the same field name, the value from the later set wins.
                d[nm.ToUpper()] = v;
            }
        }
        var bi = new BbvInfo { sgbd = sgbd };
        // RealOf returns -1 for a missing or unreadable field, so -1 means no reading throughout
        // BbvInfo.
        bi.vaThick1 = RealOf(Pick(d, "STAT_BBV_DICKE_VA_1"));
        bi.vaThick2 = RealOf(Pick(d, "STAT_BBV_DICKE_VA_2"));
        bi.haThick1 = RealOf(Pick(d, "STAT_BBV_DICKE_HA_1"));
        bi.haThick2 = RealOf(Pick(d, "STAT_BBV_DICKE_HA_2"));
        // Either of two field names is accepted, and the -1 marker survives the casts to long and
        // int.
        bi.vaKm     = (long)RealOf(Pick(d, "GESAMT_LL_BB_VA", "STAT_TOTAL_MILAGE_VA_1"));
        bi.haKm     = (long)RealOf(Pick(d, "GESAMT_LL_BB_HA", "STAT_TOTAL_MILAGE_HA_1"));
        bi.vaSvc    = (int)RealOf(Pick(d, "SERVICE_ZAEHLER_BB_VA"));
        bi.haSvc    = (int)RealOf(Pick(d, "SERVICE_ZAEHLER_BB_HA"));
        bi.vaReq    = (int)RealOf(Pick(d, "STAT_ANFORD_SERVICE_INFO_VA"));
        bi.haReq    = (int)RealOf(Pick(d, "STAT_ANFORD_SERVICE_INFO_HA"));
        FLog("[CBS] BBV " + sgbd + " VA=" + FmtTh(bi.vaThick1) + "/" + FmtTh(bi.vaThick2) + " мм" +
            " req=" + bi.vaReq + " svc=" + bi.vaSvc + " · HA=" + FmtTh(bi.haThick1) + "/" + FmtTh(bi.haThick2) + " мм" +
            " req=" + bi.haReq + " svc=" + bi.haSvc);
        // A record with no usable values is reported as null, so RenderBbv draws nothing.
        return bi.Any ? bi : null;
    }
    /// <summary>
    /// Negative values are the no-reading marker and are shown as a dash.
    /// </summary>
    static string FmtTh(double t) { return t < 0 ? "—" : t.ToString("0.0"); }
    /// <summary>
    /// Spaces are removed and a decimal comma becomes a point before invariant parsing, so " 1
    /// 234,5" gives 1234.5; an empty or unreadable value gives -1.
    /// </summary>
    static double RealOf(string s) {
        if (string.IsNullOrEmpty(s)) return -1;
        s = s.Trim().Replace(" ", "").Replace(",", ".");
        double r;
        if (!double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out r)) return -1;
        return r;
    }

    /// <summary>
    /// Treats each result set of the current job as one CBS position, and skips any set in which no
    /// positive identifier can be found.
    /// </summary>
    List<CbsItem> ParseCbsSets(CbsTable tbl) {
        var list = new List<CbsItem>();
        ushort sets; if (!Ediabas.API.apiResultSets(out sets)) return list;
        for (ushort g = 1; g <= sets; g++) {
            ushort fields;
            if (!Ediabas.API.apiResultNumber(out fields, g)) continue;
            var d = new Dictionary<string, string>();
            for (ushort k = 1; k <= fields; k++) {
                string nm = null; if (!Ediabas.API.apiResultName(out nm, k, g)) continue;
                string v = ResultValueText(nm, g); if (string.IsNullOrEmpty(v)) continue;
                // Renaming _BOS_ to _CBS_ lets the same field names below match both spellings.
                d[nm.ToUpper().Replace("_BOS_", "_CBS_")] = v;
            }
            int id = IntOf(Pick(d, "ID_FN_CBS_MESS_WERT", "ID_FN_CBS_MESS_HEX", "CBS_KENNUNG", "CBSKENNUNG", "KENNUNG"));
            if (id <= 0) {
                // Другие блоки могут назвать поле иначе.
                foreach (var kv in d) {
                    string kn = kv.Key;
                    if (kn.Contains("KENNUNG") ||
                        (kn.Contains("CBS") && (kn.Contains("MESS") || kn.Contains("_ID") || kn.StartsWith("ID_"))))
                        if (!kn.Contains("TEXT") && !kn.Contains("EINH")) {
                        int v = ParseHexId(kv.Value); if (v <= 0) v = IntOf(kv.Value);
                        if (v > 0) { id = v; break; }
                    }
                }
            }
            if (id <= 0) continue;
            string code;
            // When the table has no code for the identifier, a synthetic one is made, for example
            // id 26 gives "0x1A"; StartCbsReset refuses to reset such codes.
            if (tbl == null || !tbl.code.TryGetValue(id, out code)) code = "0x" + id.ToString("X2");
            string raw = null;
            // The display name comes from the table's German text, then from the set's own text
            // field, then "CBS " plus the identifier.
            string ru = RuName(tbl != null && tbl.de.TryGetValue(id, out raw) ? raw : null);
            if (ru == null) ru = RuName(CleanDe(Pick(d, "ID_FN_CBS_MESS_TEXT")));
            if (ru == null) ru = "CBS " + id;
            var it = new CbsItem { id = id, code = code, ru = ru };
            string km = Pick(d, "RMMI_CBS_WERT");  // остаток ДО СЛЕДУЮЩЕГО ТО
            // When the field is missing or not an integer, hasKm is false and remKm is left at 0.
            it.hasKm = int.TryParse((km ?? "").Trim().Replace(" ", ""), out it.remKm);
            // RMMI_CBS_EINH с «x10 km»: остаток приходит в десятках км.
            string kmUnit = Pick(d, "RMMI_CBS_EINH");
            // For example, remKm 150 with a "x10 km" unit gives kmScale 10, which RenderCbs turns
            // into 1500 km.
            if (it.hasKm && kmUnit != null && kmUnit.Replace(" ", "").ToLowerInvariant().Contains("x10")) it.kmScale = 10;
            it.zielMM  = IntOf(Pick(d, "ZIEL_MM_WERT"));
            it.zielYY  = IntOf(Pick(d, "ZIEL_YY_WERT"));
            // месяц > 12 и год 255 — срок не задан
            if (it.zielMM > 12) it.zielMM = 0;
            if (it.zielYY == 255) it.zielYY = 0;
            it.avai    = IntOf(Pick(d, "AVAI_CBS_WERT"));
            // BuildResetParam writes this count plus one as the new reset count.
            it.count   = IntOf(Pick(d, "COU_RSTG_CBS_MESS_WERT"));   // сбросов на этой позиции
            it.frcWay  = IntOf(Pick(d, "FRC_INTM_WAY_CBS_MESS"));
            it.frcT    = IntOf(Pick(d, "FRC_INTM_T_CBS_MESS"));
            it.statusText = Pick(d, "ST_UN_CBS_TEXT");
            list.Add(it);
        }
        return list;
    }

    // Старый SIA: счёт по топливу и/или времени — какой сервис и когда ждать. Сброс ниже не делаем:
    // у младших сброс SIA требует аргумент выполненного сервиса (RT «SERVICEABR»),
    // иначе int2str по несуществующей колонке — самый опасный из кандидатов. Пока чтение.
    List<string> ParseSia() {
        var list = new List<string>();
        ushort sets; if (!Ediabas.API.apiResultSets(out sets)) return list;
        for (ushort g = 1; g <= sets; g++) {
            ushort fields; if (!Ediabas.API.apiResultNumber(out fields, g)) continue;
            var d = new Dictionary<string, string>();
            for (ushort k = 1; k <= fields; k++) {
                string nm = null; if (!Ediabas.API.apiResultName(out nm, k, g)) continue;
                string v = ResultValueText(nm, g); if (string.IsNullOrEmpty(v)) continue;
                d[nm.ToUpper()] = v;
            }
            string act   = Pick(d, "STAT_SERVICE_TEXT", "STAT_SERVICE_ART");
            string fLm   = Pick(d, "STAT_INSPEKTIONSGRENZE_WERT");   // лимит по топливу
            string fLmU  = Pick(d, "STAT_INSPEKTIONSGRENZE_EINH");
            string tLm   = Pick(d, "STAT_ZEITGRENZE_WERT");          // лимит по времени
            string tLmU  = Pick(d, "STAT_ZEITGRENZE_EINH");
            string fSp   = Pick(d, "STAT_KRAFTSTOFFMENGE_WERT");     // израсходовано топлива
            string fSpU  = Pick(d, "STAT_KRAFTSTOFFMENGE_EINH");
            string tSp   = Pick(d, "STAT_ZEIT_INSP_ZAEHLER_WERT");   // прошло по времени
            string tSpU  = Pick(d, "STAT_ZEIT_INSP_ZAEHLER_EINH");
            if (!string.IsNullOrEmpty(act)) list.Add("Последний сервис: " + act);
            string fLine = SiaLine("По топливу", fLm, fLmU, fSp, fSpU);
            if (fLine != null) list.Add(fLine);
            string tLine = SiaLine("По времени", tLm, tLmU, tSp, tSpU);
            if (tLine != null) list.Add(tLine);
        }
        return list;
    }
    /// <summary>
    /// When both numbers parse, the remainder is limit minus used, for example limit 8000 and used
    /// 5500 in LITER give "осталось 2500 л"; otherwise it falls back to the limit alone, then to
    /// the used amount alone, and returns null so the caller skips the line.
    /// </summary>
    string SiaLine(string title, string limit, string limitUnit, string used, string usedUnit) {
        // The limit's unit is preferred; the used amount's unit is taken only when the limit has
        // none.
        string unit = SiaUnit(string.IsNullOrEmpty(limitUnit) ? usedUnit : limitUnit);
        double lim = ParseNum(limit), sp = ParseNum(used);
        if (!double.IsNaN(lim) && !double.IsNaN(sp))
            return title + ": осталось " + FmtNum((lim - sp).ToString(CultureInfo.InvariantCulture), 0) + unit + "   (израсходовано " + FmtNum(used, 0) + unit + " из " + FmtNum(limit, 0) + unit + ")";
        if (!string.IsNullOrEmpty(limit)) return title + ": интервал " + FmtNum(limit, 0) + unit;
        if (!string.IsNullOrEmpty(used))  return title + ": израсходовано " + FmtNum(used, 0) + unit;
        return null;
    }
    // SIA-Einheiten приходят как LITER/TAG/KILOMETER — приборка SIA и так показывает литры/дни.
    static string SiaUnit(string u) {
        // Known units map to short Russian forms, any other unit is kept as it came with a leading
        // space, and an empty unit adds nothing.
        string U = (u ?? "").Trim();
        if (U.Length == 0) return "";
        string A = U.ToUpperInvariant();
        if (A.StartsWith("LITER") || A == "L") return " л";
        if (A.StartsWith("TAG")) return " дн.";
        if (A.StartsWith("KILOMETER") || A == "KM") return " км";
        return " " + U;
    }

    /// <summary>
    /// Falls back to the code itself when the position is not in lastCbs.
    /// </summary>
    string CbsRuOf(string code) {
        foreach (var it in lastCbs) if (string.Equals(it.code, code, StringComparison.OrdinalIgnoreCase)) return it.ru;
        return code;
    }
    /// <summary>
    /// Returns null when no position has this code.
    /// </summary>
    CbsItem CbsItemOf(string code) {
        foreach (var it in lastCbs) if (string.Equals(it.code, code, StringComparison.OrdinalIgnoreCase)) return it;
        return null;
    }
    string CbsSourceLine() {
        if (cbsSgbds.Count > 0) return string.Join(" + ", cbsSgbds.ToArray());
        return cbsSgbd;
    }

    void RenderCbs() {
        // The whole report is built inside Ui, so the text box and the link and style lists are
        // changed only there.
        Ui(delegate {
            _out = txtInfo;
            txtInfo.Clear();
            linkRangesInfo.Clear(); styleRangesInfo.Clear();
            AppendStyled("СЕРВИС / ТО · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") +
                (vin != null ? " · VIN " + vin : "") + (cbsSgbd != null ? " · " + CbsSourceLine() : "") + "\r\n",
                th.FieldText, FontStyle.Bold);
            // A null cbsSgbd means no service data was read, and only a hint is shown.
            if (cbsSgbd == null) {
                AppendStyled("\r\nСервисные данные не прочитаны.\r\n", CErrRed(), FontStyle.Bold);
                AppendStyled("Подключите кабель и включите зажигание — сервисные счётчики ведут приборка и блоки (DSC, DDE).\r\n", CErrGray(), FontStyle.Regular);
                return;
            }
            if (cbsKind == 2) {
                AppendStyled("Тип сервиса: SIA — счёт по израсходованному топливу и по времени (до-CBS кузова и F-серия)\r\n\r\n", CErrGray(), FontStyle.Regular);
                if (siaLines.Count == 0) AppendStyled("(данных нет — включите зажигание)\r\n", CErrGray(), FontStyle.Italic);
                else foreach (string ln in siaLines) AppendStyled("   " + ln + "\r\n", th.FieldText, FontStyle.Regular);
                AppendStyled("\r\nСброс SIA (SIA_RESET / STEUERN_SIA_RESET) будет включён после проверки на машине —\r\nформат аргумента пока не подтверждён, чтобы не записать вслепую.\r\n", CErrGray(), FontStyle.Italic);
                return;
            }
            if (cbsKind == 0) {
                AppendStyled("Тип сервиса: старый Service-Indicator (этот кузов).\r\n\r\n", CErrGray(), FontStyle.Regular);
                AppendStyled("Чтение/сброс на этой приборке требует проверки на машине — стандартных CBS/SIA-job-ов нет.\r\n", CErrGray(), FontStyle.Italic);
                return;
            }
            AppendStyled("Тип сервиса: CBS (Condition Based Service) · позиций у этого авто: " + lastCbs.Count + "\r\n", CErrGray(), FontStyle.Regular);
            AppendStyled("Показано столько позиций, сколько ВЕДЁТ эта машина — набор зависит от комплектации (у разных авто разный).\r\n", CErrGray(), FontStyle.Italic);
            AppendStyled("«по дате» = позиция считается по времени, не по км. [Сбросить] обнуляет счётчик на полный интервал (нужен кабель и >=13 В).\r\n\r\n", CErrGray(), FontStyle.Italic);
            if (lastCbs.Count == 0) {
                AppendStyled("(позиций не вернулось — включите зажигание или все уже сброшены)\r\n", CErrGray(), FontStyle.Italic);
                return;
            }
            foreach (var it in lastCbs) {
                // Kilometres are used only when hasKm is set and the raw value lies strictly
                // between -30000 and 2000000; any other position is shown as date-based.
                bool isKm = it.hasKm && it.remKm > -30000 && it.remKm < 2000000;
                int kmRem = it.remKm * it.kmScale;
                // Colour by scaled remainder: 0 or less is red, under 2000 is orange, otherwise
                // green; for example 150 with scale 10 gives 1500, which is orange.
                Color c = isKm ? (kmRem <= 0 ? CErrRed() : kmRem < 2000 ? Color.DarkOrange : CErrGreen()) : th.FieldText;
                // Years below 100 get a "20" prefix, so 7 becomes "2007"; years of 100 and above
                // are shown as they are, and 0 shows no date.
                string yyTxt = it.zielYY <= 0 ? "" : it.zielYY < 100 ? "20" + it.zielYY.ToString("00") : it.zielYY.ToString();
                AppendStyled("  " + it.ru.PadRight(32), c, FontStyle.Bold);
                // The thousands separator is replaced by a space, so 12345 becomes "12 345".
                AppendStyled((isKm ? "ост. " + kmRem.ToString("#,##0").Replace(",", " ") + " км" : "по дате").PadRight(18), c, FontStyle.Regular);
                AppendStyled((yyTxt.Length > 0 ? "до " + it.zielMM.ToString("00") + "." + yyTxt : "").PadRight(14), c, FontStyle.Regular);
                // Availability is shown only in the range 1 to 100.
                AppendStyled(it.avai > 0 && it.avai <= 100 ? "ресурс " + it.avai + "%  " : "  ", c, FontStyle.Regular);
                // The link target ends with the position code, which identifies the position to
                // reset.
                AppendLink("[Сбросить]", "http://diagnost/cbsreset/" + it.code);
                // The owning unit is named only when it is set and IsKombi does not match it.
                if (it.sgbd != null && !IsKombi(it.sgbd)) AppendStyled("  ← ведёт " + it.sgbd, CErrGray(), FontStyle.Regular);
                AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
            }
            RenderBbv();
            // Scrolls back to the top of the report; any error from this is ignored.
            try { txtInfo.SelectionStart = 0; txtInfo.ScrollToCaret(); } catch { }
        });
    }
    void RenderBbv() {
        BbvInfo b = lastBbv;
        if (b == null) return;
        AppendStyled("\r\nТОРМОЗНЫЕ НАКЛАДКИ — что видит " + b.sgbd + " (датчики износа)\r\n", th.FieldText, FontStyle.Bold);
        AppendBbvAxle("Передняя ось", b.vaThick1, b.vaThick2, b.vaKm, b.vaSvc, b.vaReq);
        AppendBbvAxle("Задняя ось",   b.haThick1, b.haThick2, b.haKm, b.haSvc, b.haReq);
        bool svcReq = b.vaReq > 0 || b.haReq > 0;
        // A pad under 3 mm counts as thin; negative values mean no reading and never count.
        bool thinPad = (b.vaThick1 >= 0 && b.vaThick1 < 3) || (b.vaThick2 >= 0 && b.vaThick2 < 3) ||
                       (b.haThick1 >= 0 && b.haThick1 < 3) || (b.haThick2 >= 0 && b.haThick2 < 3);
        if (svcReq || thinPad) {
            AppendStyled("\r\nБлок требует замены накладок. Если колодки и датчик уже новые — сбросьте позицию накладок кнопкой выше\r\n", Color.DarkOrange, FontStyle.Regular);
            AppendStyled("(сброс уйдёт именно в " + b.sgbd + ", а не в приборку). Если после сброса требование вернулось — цепь датчика\r\n", CErrGray(), FontStyle.Regular);
            AppendStyled("разомкнута: для блока обрыв провода и стёртая накладка неотличимы. Проверять разъём датчика, провод, сам датчик.\r\n", CErrGray(), FontStyle.Regular);
        }
    }
    /// <summary>
    /// The axle is skipped only when both thicknesses, the request flag and the replacement count
    /// all have no reading; mileage is not part of that check.
    /// </summary>
    void AppendBbvAxle(string name, double t1, double t2, long km, int svc, int req) {
        if (t1 < 0 && t2 < 0 && req < 0 && svc < 0) return;
        string th1 = t1 >= 0 ? t1.ToString("0.0") + " мм" : "—";
        string th2 = t2 >= 0 ? t2.ToString("0.0") + " мм" : "—";
        // Orange marks a thin pad or a service request, using the same 3 mm rule as RenderBbv.
        Color c = (t1 >= 0 && t1 < 3) || (t2 >= 0 && t2 < 3) || req > 0 ? Color.DarkOrange : th.FieldText;
        AppendStyled("  " + name.PadRight(16), c, FontStyle.Bold);
        AppendStyled(("толщина " + th1 + " / " + th2).PadRight(26), c, FontStyle.Regular);
        // Mileage is printed only when positive; otherwise the column is padded blank.
        AppendStyled((km > 0 ? "пробег комплекта " + km.ToString("#,##0").Replace(",", " ") + " км" : "").PadRight(30), c, FontStyle.Regular);
        AppendStyled((svc >= 0 ? "замен: " + svc + "  " : "") + (req >= 0 ? "требование сервиса: " + (req > 0 ? "ДА" : "нет") : ""), c, FontStyle.Regular);
        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
    }
    /// <summary>
    /// Only confirms and queues the reset; the write itself is done in DoCbsReset.
    /// </summary>
    void StartCbsReset(string code) {
        if (busy) return;
        string ru = CbsRuOf(code);
        // счётчик может жить в своём блоке, а не в главном — запись идёт туда
        CbsItem cur = CbsItemOf(code);
        string where = (cur != null && cur.sgbd != null)
            ? "\nЗапись пойдёт в блок " + cur.sgbd + (cur.altSgbd != null ? " (запасной адрес " + cur.altSgbd + ")" : "") + "."
            : "";
        if (Ask("Сбросить сервисный счётчик «" + ru + "»?\n\n" +
            "Счётчик будет переустановлен на полный интервал." + where + "\n" +
            "Нужен подключённый кабель и напряжение >=13 В (зарядное или заведённый двигатель).\n" +
            "После сброса программа перечитает CBS и покажет, выросли ли остаток/дата.",
            "Сброс CBS") != DialogResult.Yes) return;
        // Checked again after the modal question, because another operation may have started while
        // the dialog was open.
        if (busy || op != 0) { Ui(delegate { _out = txtInfo; AppendStyled("\r\nЗанято другой операцией — повторите сброс после её окончания.\r\n", Color.DarkOrange, FontStyle.Regular); }); return; }
        // Синтетический код (0x.. при неразобранной таблице) НИЧЕГО не означает блоку.
        if (code != null && code.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) {
            Ui(delegate { _out = txtInfo; AppendStyled("\r\n✕ Для этой позиции не удалось прочитать настоящий код CBSKENNUNG из блока — сброс с синтетическим кодом небезопасен и отменён.\r\n", CErrRed(), FontStyle.Bold); });
            return;
        }
        cbsResetCode = code;
        // busy is set before op, so the request is fully recorded before op reports it.
        busy = true;
        Ui(delegate { _out = txtInfo; if (btnCbs != null) btnCbs.Enabled = false; });
        op = 19;
    }
    // Значения для CBS_RESET по списку _ARGUMENTS блока, через «;».
    string BuildResetParam(string[] args, CbsItem cur, string code) {
        DateTime n = DateTime.Now;
        int mo = n.Month, yy = n.Year;
        // Moves the target date forward by the interval in months, for example month 11 of year Y
        // with frcT 3 gives total Y*12+13, so month 2 of year Y+1.
        if (cur.frcT > 0) {                     // ресет по тому же интервалу: следующий срок = сейчас + интервал
            int total = yy * 12 + (mo - 1) + cur.frcT; yy = total / 12; mo = (total % 12) + 1;
        }
        // The mileage interval falls back to the current remainder when the unit gave none.
        int way = cur.frcWay > 0 ? cur.frcWay : cur.remKm;   // интервал по пробегу; иначе текущий остаток
        // A position counts as timed if it has a target year or month or a time interval; untimed
        // positions get 255 for both date fields.
        bool timed = cur.zielYY > 0 || cur.zielMM > 0 || cur.frcT > 0;
        var vals = new List<string>();
        foreach (string an in args) {
            string A = an.ToUpperInvariant(), v;
            // A target year is written with two digits when the position stored a two-digit year;
            // an RMM field with no positive mileage aborts the whole parameter.
            if (A.Contains("KENNUNG"))                   v = code;
            else if (A.Contains("VERFUEG"))               v = "100";
            else if (A.Contains("ANZAHL"))                { v = (cur.count + 1).ToString(); }
            else if (A.Contains("ZIEL") && A.Contains("MONAT")) v = timed ? mo.ToString() : "255";
            else if (A.Contains("ZIEL") && A.Contains("JAHR"))  v = timed ? (cur.zielYY > 0 && cur.zielYY < 100 ? yy % 100 : yy).ToString() : "255";
            else if (A.StartsWith("RMM")) { if (way <= 0) return null; v = way.ToString(); }
            else if (A.Contains("ST_UN"))                 v = "0";
            else if (A.Contains("FRC") && A.Contains("WAY")) v = cur.frcWay.ToString();
            else if (A.Contains("FRC") && A.Contains("_T"))  v = cur.frcT.ToString();
            else v = "0";
            vals.Add(v);
        }
        return string.Join(";", vals.ToArray());
    }
    void DoCbsReset() {
        string code = cbsResetCode, ru = CbsRuOf(code);
        FLog("[CBS] === RESET " + code + " (" + ru + ") ===");
        // A negative voltage means no measurement: below 13 V the reset is blocked, and an unknown
        // voltage needs the user's confirmation.
        double volt = CurrentVolt();
        string vTxt = volt < 0 ? "?" : volt.ToString("0.0");
        if (volt >= 0 && volt < 13) {
            Ui(delegate { _out = txtInfo; AppendStyled("\r\n(!)Сброс «" + ru + "»: напряжение " + vTxt + " В < 13 — ЗАБЛОКИРОВАНО. Подключите зарядное.\r\n", CErrRed(), FontStyle.Bold); });
            EndBusy(); return;
        }
        if (volt < 0) {
            // Нет измерения. Не считаем это блокировкой, но и не обещаем безопасность.
            if (Ask("Не удалось измерить напряжение этим кабелем.\n" +
                "Подключено ЗАРЯДНОЕ (>=13 В)? Продолжить сброс «" + ru + "»?",
                "Напряжение неизвестно") != DialogResult.Yes) { EndBusy(); return; }
        }
        // адреса в порядке предпочтения: блок позиции, затем запасной адрес.
        var tried = new List<string>();
        // Target units in order: the position's own unit, then its alternate address, and the main
        // unit only when neither is known.
        CbsItem cur0 = CbsItemOf(code);
        if (cur0 != null && cur0.sgbd != null) tried.Add(cur0.sgbd);
        if (cur0 != null && cur0.altSgbd != null) tried.Add(cur0.altSgbd);
        if (tried.Count == 0 && cbsSgbd != null) tried.Add(cbsSgbd);  // таблицы нет — главный блок
        if (tried.Count == 0) {
            Ui(delegate { _out = txtInfo; AppendStyled("\r\n✕ Сброс «" + ru + "»: неизвестно, какой блок ведёт позицию — сначала прочитайте СЕРВИС.\r\n", CErrRed(), FontStyle.Bold); });
            EndBusy(); return;
        }
        bool wok = false, imp = false; string used = null, why = null;
        // Each target is re-read live; a missing position, a missing argument list, an unusable
        // parameter or a rejected write records a reason in why and moves on to the next target.
        foreach (string target in tried) {
            CbsItem cur = ReadOneCbsIn(target, code);
            if (cur == null) { why = "блок " + target + " не отдал позицию"; continue; }
            string[] args = GetJobArgs(target, "CBS_RESET");
            if (args.Length == 0) { why = "не прочитана сигнатура CBS_RESET (_ARGUMENTS) у " + target; continue; }
            string param = BuildResetParam(args, cur, code);
            if (param == null) { why = "блок " + target + " не отдал полный интервал (FRC), а остаток нулевой/отрицательный — писать такое небезопасно"; continue; }
            FLog("[CBS] RESET " + target + " args=" + args.Length + " param=" + param);
            // Exceptions from the write are logged and count as a failed write.
            bool ok = false; try { ok = JobWriteP(target, "CBS_RESET", param); } catch (Exception e) { FLog("[CBS] RESET exc " + e.Message); }
            if (!ok) { FLog("[CBS] RESET не подтверждён (" + target + "): " + SafeErr()); why = SafeErr(); continue; }
            wok = true; used = target;
            // A short pause before re-reading the position from the same unit.
            Thread.Sleep(400);
            CbsItem after = ReadOneCbsIn(target, code);
            // The reset counts as effective if remaining km or availability grew, the target year
            // moved later, or the year stayed the same and the month moved later.
            imp = after != null && ((after.hasKm && after.remKm > cur.remKm) || after.avai > cur.avai || after.zielYY > cur.zielYY || (after.zielYY == cur.zielYY && after.zielMM > cur.zielMM));
            // Stops after the first accepted write, so at most one unit is written.
            break;
        }
        // перечитать сводку
        string aAddr;
        int aKind;
        // A full re-read replaces lastCbs; the main unit and kind are updated only when an address
        // came back.
        lastCbs = ReadCbs(out aAddr, out aKind);
        if (aAddr != null) { cbsSgbd = aAddr; cbsKind = aKind; }
        // RenderCbs clears the text box, and the outcome message is then appended after the fresh
        // report.
        RenderCbs();
        Ui(delegate {
            _out = txtInfo;
            if (wok && imp) AppendStyled("\r\n✓ Сброс «" + ru + "» выполнен в " + used + " — остаток/дата выросли.\r\n", CErrGreen(), FontStyle.Bold);
            else if (wok) {
                AppendStyled("\r\n(!)CBS_RESET принят блоком " + used + ", но счётчик не изменился.\r\n", Color.DarkOrange, FontStyle.Bold);
                // Самый частый случай для накладок: цепь датчика разомкнута — блок игнорирует сброс.
                if (code != null && code.StartsWith("Br_", StringComparison.OrdinalIgnoreCase)) {
                    AppendStyled("Для накладок это типично при РАЗОМКНУТОЙ ЦЕПИ датчика износа: блок не применяет сброс, пока видит обрыв.\r\n" +
                        "Смотрите толщину в секции накладок (0,0 мм = обрыв). Чинить разъём/провод/датчик, затем стереть ошибки и перечитать —\r\n" +
                        "с целой цепью блок переинициализирует накладки сам.\r\n", CErrGray(), FontStyle.Regular);
                } else {
                    AppendStyled("Проверьте на приборке; при необходимости скорректируем алгоритм значений.\r\n", CErrGray(), FontStyle.Regular);
                }
            } else AppendStyled("\r\n✕ CBS_RESET не выполнен: " + (why ?? SafeErr()) + ". Блок ничего не записал.\r\n", CErrRed(), FontStyle.Bold);
        });
        // The history entry records the code, the unit used, and OK, "принят?" or FAIL.
        HistoryAdd("cbsreset", code + (used != null ? " · " + used : "") + (wok ? (imp ? " · OK" : " · принят?") : " · FAIL"));
        EndBusy();
    }
    // Позиция конкретного блока (главного или своего блока позиции) — для записи сброса.
    CbsItem ReadOneCbsIn(string sgbd, string code) {
        if (sgbd == null) return null;
        CbsTable tbl = LoadCbsTable(sgbd);
        if (!JobOk(sgbd, "CBS_DATEN_LESEN", 2500)) return null;
        foreach (var it in ParseCbsSets(tbl))
            if (string.Equals(it.code, code, StringComparison.OrdinalIgnoreCase)) { it.sgbd = sgbd; return it; }
        return null;
    }
#endregion cbs
}
