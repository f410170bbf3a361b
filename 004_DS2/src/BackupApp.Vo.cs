/*
 * Loads trip logs into the scope and reads vehicle data through the Ediabas API for display in the
 * form. A semicolon-separated trip log feeds every numeric cell into the scope and lists each
 * channel once in the trip checklist. The factory-order path starts in StartVo, which marks the
 * form busy and sets op, and continues in DoVo. DoVo tries order jobs module by module,
 * ScanFaResult collects car fields and option codes into shared collections, and RenderVo prints
 * them with names from saCodes. The faPacked flag links the text parser to the renderer. The
 * sleep/wake path follows the same busy pattern through DoWakeup and AnalyzeWakeOf, which run only
 * read jobs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Windows.Devices.Enumeration;
using Windows.Storage;

internal partial class BackupApp : Form
{
    /// <summary>
    /// The header is searched for only in the first ten lines. Column 0 holds the time and columns
    /// from 2 hold channels, so column 1 is never plotted.
    /// </summary>
    private void LoadTripCsv(string file)
    {
        string[] lines = File.ReadAllLines(file, Encoding.UTF8);
        int hi = -1;
        for (int i = 0; i < lines.Length && i < 10; i++) if (lines[i].StartsWith("t_сек;")) { hi = i; break; }
        // Throws before anything is cleared, so the current plot and trip list stay as they were
        // when the file is not a log.
        if (hi < 0) throw new Exception("это не лог Diagnost (нет заголовка «t_сек;…»)");
        string[] hdr = lines[hi].Split(';');

        string[] keys = new string[hdr.Length], units = new string[hdr.Length];
        for (int h = 2; h < hdr.Length; h++)
        {
            string k = hdr[h].Trim(), un = "";
            // Splits a trailing " [unit]" off the header text. For "RPM [1/min]", lb is 3, so the
            // unit is Substring(5, 5) = "1/min" and the key is "RPM". A header without brackets
            // keeps its full text and gets an empty unit.
            int lb = k.LastIndexOf(" ["); if (lb > 0 && k.EndsWith("]")) { un = k.Substring(lb + 2, k.Length - lb - 3); k = k.Substring(0, lb); }
            keys[h] = k; units[h] = un;
        }

        // Old data is dropped only after the header is found. The trip dictionaries are cleared
        // under tripLock, the same lock used when keys are added below.
        scope.ClearAll();
        clbTrip.Items.Clear();
        lock (tripLock) { tripKeyJob.Clear(); tripKeyPrio.Clear(); tripKeyUnit.Clear(); tripChecked.Clear(); }

        int pts = 0; double maxT = 0;
        HashSet<string> seen = new HashSet<string>();
        // Rows with fewer than three fields, comment rows starting with '#' and rows whose time
        // does not parse are skipped. maxT is the largest time seen, not the time of the last row.
        for (int li = hi + 1; li < lines.Length; li++)
        {
            string[] f = lines[li].Split(';');
            if (f.Length < 3 || f[0].StartsWith("#")) continue;
            double t = ParseNum(f[0]);
            if (double.IsNaN(t)) continue;
            if (t > maxT) maxT = t;
            // The bound on keys.Length ignores extra cells in rows that are longer than the
            // header.
            for (int c = 2; c < f.Length && c < keys.Length; c++)
            {
                // Empty or unparsable cells are skipped, so a channel may have gaps; pts counts
                // only values actually fed to the scope.
                if (f[c].Length == 0) continue;
                double v = ParseNum(f[c]);
                if (double.IsNaN(v)) continue;
                scope.Feed(keys[c], units[c], t, v); pts++;
                // seen ensures each channel is registered once, checked by default, with its
                // priority and unit, no matter how many rows it appears in.
                if (seen.Add(keys[c]))
                {
                    lock (tripLock) { tripChecked.Add(keys[c]); tripKeyPrio[keys[c]] = PrioOfLabel(keys[c]); tripKeyUnit[keys[c]] = units[c]; }
                    clbTrip.Items.Add(keys[c], true);
                }
            }
        }
        lblTripStat.Text = "лог: " + Path.GetFileName(file) + " · " + TripFmtT(maxT) + " · точек " + pts;
        HistoryAdd("graph", "открыт лог " + Path.GetFileName(file));
        scope.Invalidate();
    }

    // база расшифровки SA: сначала файл пользователя, затем встроенный список
    private void EnsureSaCodes()
    {
        // Runs once: later calls return at once, even when the database came out empty, because
        // saCodes is then an empty dictionary rather than null. The user file is parsed first and
        // ParseSaLines keeps the first entry for a code, so user lines override the packed list.
        if (saCodes != null) return;
        saCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost", "sa_codes.txt");
        if (File.Exists(user))
        {
            // A failure reading the user file is only logged; the packed list is still loaded.
            try { ParseSaLines(File.ReadAllLines(user, Encoding.UTF8), saCodes); }
            catch (Exception ex) { FLog("EnsureSaCodes польз.файл: " + ex.Message); }
        }
        string[] packed = PackLines("sa_codes.txt");
        if (packed != null) ParseSaLines(packed, saCodes);
        if (saCodes.Count > 0) { FLog("[VO/FA] sa_codes загружено: " + saCodes.Count + " кодов"); return; }
        FLog("[VO/FA] база SA-кодов пуста — коды без расшифровки");
    }

    // Строки «КОД=текст» (sa_codes.txt, obd_codes.txt) в словарь.
    internal static void ParseSaLines(string[] lines, Dictionary<string, string> saCodes)
    {
        // A line like "1ca = roof" becomes key "1CA" with value "roof". Blank lines and lines
        // starting with '#' are ignored.
        foreach (string line in lines)
        {
            string l = line.Trim();
            if (l.Length == 0 || l.StartsWith("#")) continue;
            int eq = l.IndexOf('=');
            // eq < 1 skips lines without '=' and lines that start with '='.
            if (eq < 1) continue;
            string code = l.Substring(0, eq).Trim().ToUpperInvariant();
            string name = l.Substring(eq + 1).Trim();
            // The first definition of a code wins; a duplicate later line is ignored.
            if (code.Length > 0 && name.Length > 0 && !saCodes.ContainsKey(code)) saCodes[code] = name;
        }
    }

    private string SaName(string code)
    {
        string name;
        // Returns null both when the database was never loaded and when the code is unknown;
        // RenderVo prints such codes as missing from the database.
        if (saCodes == null || !saCodes.TryGetValue(code, out name)) return null;
        return name;
    }

    // ==================================================================
    //  КОМПЛЕКТАЦИЯ: заводской заказ (FA) и опции SA
    // ==================================================================
    private void StartVo()
    {
        // Returns silently when another operation holds busy. The text box and its link and style
        // ranges are reset on the UI thread.
        if (busy) return;
        busy = true;
        Ui(delegate {
            _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear();
            if (btnVo != null) { btnVo.Enabled = false; btnVo.Text = "ЧИТАЮ..."; }
        });
        // op records which operation was requested; 15 stands for the factory-order read.
        op = 15;
    }

    private void DoVo()
    {
        FLog("[VO/FA] === " + DateTime.Now + " ===");
        EnsureSaCodes();
        // Reset so a packed flag from an earlier run does not change this run's message.
        faPacked = false;
        // Modules from the hint list come first, then every other profile module, each sgbd once.
        List<object[]> cands = OrderedByHints(VoModHints);
        AppendRemainingMods(cands);    // пробуем и остальные модули — найдём тот, что хранит заказ
        Ui(delegate { bar.Maximum = cands.Count; bar.Value = 0; });
        string hit = null, jobHit = null;
        List<string> sas = new List<string>();
        Dictionary<string, string> meta = new Dictionary<string, string>();
        int done = 0;
        foreach (object[] mo in cands)
        {
            string sgbd = (string)mo[1];
            BusyTick(done, cands.Count, "Комплектация: " + (string)mo[0]);
            foreach (string job in VoJobs)
            {
                bool ok = false;
                // An exception from the job is treated like a failed job.
                try { ok = JobOk(sgbd, job, 1500); } catch { }
                // The first job whose results ScanFaResult accepts ends the search for this
                // module, and the outer loop then stops as well.
                if (ok && ScanFaResult(sas, meta)) { hit = sgbd; jobHit = job; break; }
            }
            done++;
            BusyTick(done, cands.Count, "Комплектация: " + (string)mo[0]);
            if (hit != null) break;
        }
        // Rendered even when nothing was found; a null hit shows the not-read explanation.
        RenderVo(hit, jobHit, sas, meta);
        HistoryAdd("vo", hit == null ? "не прочитан" : hit + " · SA " + sas.Count);
        EndBusy();
    }

    // остальные модули профиля — дедупликация по sgbd, без дублей
    private void AppendRemainingMods(List<object[]> cands)
    {
        // Appends profile modules in MODS order, skipping any sgbd already present, compared
        // ignoring case. With A already in cands and MODS holding A, B, a, only B is added.
        if (cands == null || MODS == null) return;
        HashSet<string> hit = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (object[] o in cands) hit.Add((string)o[1]);
        foreach (object[] mo in MODS)
        {
            string sgbd = (string)mo[1];
            if (hit.Add(sgbd)) cands.Add(mo);
        }
    }

    /// <summary>
    /// Walks result sets 0 to sets inclusive and results 1 to n by index. Each named result with a
    /// non-empty text value goes through three independent checks: car fields for meta, option
    /// lists, and the raw factory order. The return value tells DoVo whether this job counts as a
    /// hit.
    /// </summary>
    private bool ScanFaResult(List<string> sas, Dictionary<string, string> meta)
    {
        ushort sets; if (!Ediabas.API.apiResultSets(out sets)) return false;
        bool any = false;
        for (ushort s = 0; s <= sets; s++)
        {
            ushort n; if (!Ediabas.API.apiResultNumber(out n, s)) continue;
            for (ushort k = 1; k <= n; k++)
            {
                string nm;
                if (!Ediabas.API.apiResultName(out nm, k, s)) continue;
                string u = nm.ToUpper();
                string sv = ResultValueText(nm, s);
                if (string.IsNullOrEmpty(sv)) continue;
                // краткие данные авто (серия, выпуск, тип и т.п.)
                if (u.Contains("BAUREIHE") || u.Contains("FG_NR") || u.Contains("TYP_SCHL") || u.Contains("TYPSCHL") ||
                    u.Contains("MODELL") || u.Contains("WERK") || u.Contains("PROD_MONAT") || u.Contains("PROD_JAHR") || u.Contains("PROD_DATUM") || u.Contains("PRODUKTIONSDATUM") ||
                    u.Contains("AUSLIEFER") || u.Contains("BAUMONAT") || u.Contains("BAUJAHR") || u.Contains("KAROSSERIE") ||
                    u.Contains("LACK") || u.Contains("FARBE") || u.Contains("POLSTER") || u.Contains("MOTOR") ||
                    u.Contains("FA_STRING") || u == "FA")
                {  // FAHRZEUGAUFTRAG в сводку не попадает
                    // Keeps the first value per result name, skipping values containing '?',
                    // values longer than 40 characters and FAHRZEUGAUFTRAG names. POLSTER names
                    // still reach meta here, because the noise filter applies only to option
                    // parsing.
                    if (!u.Contains("FAHRZEUGAUFTRAG") && sv.IndexOf('?') < 0 && sv.Length <= 40 && !meta.ContainsKey(nm))
                    { meta[nm] = sv; any = true; }
                }
                // опции (SA)
                bool isSa = (u == "SA" || u.Contains("SA_LISTE") || u.Contains("_SA") || u.StartsWith("SA_") ||
                             u.Contains("STAT_SA") || u.Contains("AUSSTATT") ||
                             (u.Contains("FA_STRING") || u == "FA"));
                // номера деталей, штрихкоды, кодирование, ошибки — не заводской заказ
                bool isCodeNoise = u.Contains("SACHNR") || u.Contains("BARCODE") || u.Contains("LACKCODE") || u.Contains("POLSTER") ||
                                   u.Contains("CODIER") || u.Contains("FEHLER") || u.Contains("VERSAND");
                if (isSa && !isCodeNoise)
                {
                    // "$1CA $248,2TB" splits into "1CA", "248" and "2TB". Only tokens of 2 to 4
                    // characters that pass IsSaCode are added, each once.
                    foreach (string sa in sv.Replace("$", " ").Split(new char[] { ' ', ',', ';', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string s0 = sa.Trim().ToUpperInvariant();
                        if (s0.Length >= 2 && s0.Length <= 4 && IsSaCode(s0) && !sas.Contains(s0)) { sas.Add(s0); any = true; }
                    }
                }
                // сам заводской заказ по имени результата: FAHRZEUGAUFTRAG, FA_DATEN, SALAPA*, FA*DATEN/ROH/BLOB —
                // разбираем и как текст, и как двоичные данные
                bool isFa = (u == "FAHRZEUGAUFTRAG" || u.Contains("FAHRZEUGAUFTRAG") ||
                             u == "FA_DATEN" || u.Contains("FA_DATEN") ||
                             u.Contains("SALAPA") ||
                             (u.Contains("FA") && (u.Contains("DATEN") || u.Contains("ROH") || u.Contains("BLOB"))));
                if (isFa && !isCodeNoise)
                {
                    // Text and binary forms are read separately, each in its own try, so a failure
                    // in one does not block the other. A text read counts as found when it added
                    // codes or marked the order as packed.
                    try { string fa; if (Ediabas.API.apiResultText(out fa, nm, s, "") && !string.IsNullOrEmpty(fa)) { int countBefore = sas.Count; ParseFaTextInto(fa, sas); if (sas.Count > countBefore || faPacked) any = true; } } catch { }
                    try { byte[] fb; ushort fl; if (Ediabas.API.apiResultBinary(out fb, out fl, nm, s) && fl > 0) { int countBefore = sas.Count; ParseFaBinaryInto(fb, fl, sas); if (sas.Count > countBefore) any = true; } } catch { }
                }
            }
        }
        // Also true when codes were already in sas before this call.
        return any || sas.Count > 0;
    }

    /// <summary>
    /// Builds runs of printable ASCII, excluding space, comma, semicolon and '$'; any other byte
    /// ends a run. The loop runs one step past len so the sentinel flushes the last run. Bytes
    /// "1CA", 0, "2TB" give tokens "1CA" and "2TB".
    /// </summary>
    private void ParseFaBinaryInto(byte[] b, int len, List<string> sas)
    {
        if (b == null || len <= 0) return;
        StringBuilder run = new StringBuilder();
        const char SEP = char.MaxValue;   // граница слова = не-печатный байт или конец данных
        for (int i = 0; i <= len; i++)
        {
            char c = i < len ? (char)b[i] : SEP;
            bool keep = i < len && c >= 0x20 && c <= 0x7E && c != ' ' && c != ',' && c != ';' && c != '$';
            if (keep) run.Append(char.ToUpperInvariant(c));
            else if (run.Length > 0) { AddSaTokens(run.ToString(), sas); run.Length = 0; }
        }
    }

    private void ParseFaTextInto(string raw, List<string> sas)
    {
        if (string.IsNullOrEmpty(raw)) return;
        // если не меньше четверти символов непечатные или '?' — заказ упакован, текстом не разбираем
        int sym = 0;
        // Counts '?', control characters and anything outside printable ASCII.
        foreach (char c in raw) if (c == '?' || c < 32 || c > 126) sym++;
        // With 20 characters of which 5 are counted, 5*4 = 20 >= 20, so the order is marked packed
        // and not parsed. Strings shorter than 8 characters are always parsed.
        if (raw.Length >= 8 && sym * 4 >= raw.Length) { faPacked = true; return; }
        string[] toks = raw.Split(new char[] { ' ', '$', ',', ';', '\r', '\n', '\t', '?', '\0' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (string tok in toks) AddSaTokens(tok.Trim(), sas);
    }

    private void AddSaTokens(string tok, List<string> sas)
    {
        if (string.IsNullOrEmpty(tok)) return;
        tok = tok.ToUpperInvariant();
        // Short tokens are accepted on shape alone, without needing the database.
        if (tok.Length >= 2 && tok.Length <= 4 && IsSaCode(tok))
        {
            if (!sas.Contains(tok)) sas.Add(tok);
            return;
        }
        // Longer tokens are cut into 3-character pieces from the start. "1CA248ZZ9" gives "1CA",
        // "248" and "ZZ9", and a tail shorter than 3 is dropped, so "1CA24" yields only "1CA".
        // Pieces are kept only if the loaded database knows them, so without a database long
        // tokens add nothing.
        if (tok.Length > 4)
        {
            // коды слипаются без разделителя — режем по 3, берём только известные по базе
            for (int i = 0; i + 3 <= tok.Length; i += 3)
            {
                string seg = tok.Substring(i, 3);
                if (IsSaCode(seg) && saCodes != null && saCodes.Count > 0 && saCodes.ContainsKey(seg) && !sas.Contains(seg)) sas.Add(seg);
            }
        }
    }

    /// <summary>
    /// Accepts only digits and uppercase A to Z and requires at least one digit: "1CA" passes,
    /// while "ABC" and "1ca" fail. char.IsDigit also accepts other Unicode decimal digits.
    /// </summary>
    private static bool IsSaCode(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char c in s) if (!(char.IsDigit(c) || (c >= 'A' && c <= 'Z'))) return false;
        foreach (char c in s) if (char.IsDigit(c)) return true;
        return false;
    }

    /// <summary>
    /// The first matching rule wins, so a name containing both LACK and POLSTER maps to the body
    /// colour. Unknown names are returned unchanged. RenderVo also uses this label to merge
    /// synonyms such as TYP_SCHL and TYPSCHL.
    /// </summary>
    private static string FaFieldRu(string nm)
    {
        string u = (nm ?? "").ToUpper();
        if (u.Contains("BAUREIHE")) return "Серия кузова";
        if (u.Contains("TYPSCHL") || u.Contains("TYP_SCHL")) return "Тип";
        if (u.Contains("LACK") || u.Contains("FARBE")) return "Цвет кузова";
        if (u.Contains("POLSTER")) return "Обивка салона";
        if (u.Contains("AUSLIEFER") || u.Contains("PROD_DATUM") || u.Contains("PRODUKTIONSDATUM") || u.Contains("BAUMONAT") || u.Contains("BAUJAHR") || u.Contains("PROD_MONAT") || u.Contains("PROD_JAHR")) return "Дата выпуска";
        if (u.Contains("MODELL")) return "Модель";
        if (u.Contains("WERK")) return "Завод";
        if (u.Contains("KAROSSERIE")) return "Кузов";
        if (u.Contains("MOTOR")) return "Двигатель (код)";
        if (u.Contains("FG_NR") || u.Contains("VIN")) return "VIN";
        return nm;
    }

    /// <summary>
    /// Shortcut that renders into a cleared text box.
    /// </summary>
    private void RenderVo(string sgbd, string job, List<string> sas, Dictionary<string, string> meta) { RenderVo(sgbd, job, sas, meta, true); }
    /// <summary>
    /// With clear false, the section is appended under a divider instead of replacing the text.
    /// Output order is the header, then either the not-read message or the source, the car fields,
    /// and finally the options or the reason none are shown.
    /// </summary>
    private void RenderVo(string sgbd, string job, List<string> sas, Dictionary<string, string> meta, bool clear)
    {
        Ui(delegate
        {
            if (clear) {
                _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear();
                AppendStyled("КОМПЛЕКТАЦИЯ (заводской заказ) · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + (vin != null ? " · VIN " + vin : "") + "\r\n", th.FieldText, FontStyle.Bold);
                AppendStyled("(полный список опций, с которыми авто сошло с конвейера)\r\n", CErrGray(), FontStyle.Italic);
            } else {
                AppendStyled("\r\n─── КОМПЛЕКТАЦИЯ (заводской заказ) ───\r\n", CErrGreen(), FontStyle.Bold);
            }
            if (sgbd == null)
            {
                AppendStyled("\r\nКомплектация не прочитана.\r\n", CErrRed(), FontStyle.Bold);
                AppendStyled("Возможные причины: модули спят (включите зажигание / откройте дверь), либо в данной\r\n", CErrGray(), FontStyle.Regular);
                AppendStyled("конфигурации FA хранится в ZGW/CIC (вне списка профиля). Попробуйте «Обновить» в шапке.\r\n", CErrGray(), FontStyle.Regular);
                return;
            }
            AppendStyled("источник: " + sgbd + " / " + job + "\r\n\r\n", CErrGray(), FontStyle.Regular);
            // шапка авто — только непустая, без дублей разных имён-синонимов поля (TYP_SCHL / TYPSCHL)
            List<string> shown = new List<string>();
            StringBuilder metaText = new StringBuilder();
            // Entries that map to an already shown label are skipped, so only the first entry
            // enumerated for each label appears.
            foreach (KeyValuePair<string, string> kv in meta)
            {
                string h = FaFieldRu(kv.Key);
                if (shown.Contains(h)) continue;
                shown.Add(h);
                metaText.Append("   " + h.PadRight(20) + " : " + kv.Value + "\r\n");
            }
            if (metaText.Length > 0)
            {
                AppendStyled("─── АВТОМОБИЛЬ ───\r\n", CErrGreen(), FontStyle.Bold);
                AppendStyled(metaText.ToString(), th.FieldText, FontStyle.Regular);
                AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
            }
            else if (sas.Count > 0)
                AppendStyled("Краткие данные авто недоступны на этом блоке — показаны только опции.\r\n\r\n", CErrGray(), FontStyle.Italic);
            // With no codes, faPacked chooses between the packed-order explanation and the generic
            // empty-list hint.
            if (sas.Count == 0)
            {
                if (faPacked)
                {
                    // FA хранится в упакованном (бинарном) виде — текстом список опций не отдаётся.
                    AppendStyled("Заводской заказ (FA) прочитан, но на этом кузове список опций хранится в УПАКОВАННОМ (бинарном)\r\nвиде — расшифровка отдельных опций требует декодера структуры FA и пока недоступна.\r\n", Color.DarkOrange, FontStyle.Regular);
                    AppendStyled("(Особенность E-серии: FA не отдаётся текстом. Идентификация авто — в «Паспорте». На F/G список опций читается.)\r\n", CErrGray(), FontStyle.Italic);
                    return;
                }
                AppendStyled("Заводской заказ прочитан, но список опций пуст — возможно, опции хранятся в другом блоке (ZGW/CIC).\r\nПопробуйте «Обновить» в шапке или выберите другой профиль кузова.\r\n", CErrGray(), FontStyle.Italic);
                return;
            }
            AppendStyled("─── ЗАВОДСКИЕ ОПЦИИ (" + sas.Count + ") ───\r\n", CErrGreen(), FontStyle.Bold);
            int known = 0, unknown = 0;
            // Sorts a copy, so the caller's sas keeps its collection order.
            List<string> sorted = new List<string>(sas); sorted.Sort();
            foreach (string sa in sorted)
            {
                // Codes the database names count as known; the rest are printed in grey and
                // counted as unknown.
                string nm = SaName(sa);
                if (nm != null)
                {
                    AppendStyled("   $" + sa.PadRight(4) + "  " + nm + "\r\n", th.FieldText, FontStyle.Regular);
                    known++;
                }
                else
                {
                    AppendStyled("   $" + sa.PadRight(4) + "  (нет в базе)\r\n", CErrGray(), FontStyle.Italic);
                    unknown++;
                }
            }
            AppendStyled("\r\nИтого: " + known + " опознано, " + unknown + " без расшифровки.\r\n", CErrGray(), FontStyle.Regular);
            // The path to the user's own code file is shown only when some codes had no name.
            if (unknown > 0)
                AppendStyled("Добавить расшифровку: " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost", "sa_codes.txt") + " (формат: 1CA=панорамная крыша)\r\n", CErrGray(), FontStyle.Italic);
            // Scrolls back to the top; errors here are ignored.
            try { txtInfo.SelectionStart = 0; txtInfo.ScrollToCaret(); } catch { }
        });
    }

    /// <summary>
    /// Falls back to the raw field name when no friendly name is defined.
    /// </summary>
    private static string WakeFriendly(string field) { string f; return WAKE_FRIENDLY.TryGetValue(field, out f) ? f : field; }

    private static bool AllSignalsBusOnly(List<string> sigs)
    {
        // An empty or null list gives false, so a module without active signals is never judged
        // bus-only by this check.
        if (sigs == null || sigs.Count == 0) return false;
        foreach (string s in sigs) if (!WAKE_BUS_ONLY.Contains(s)) return false;
        return true;
    }

    /// <summary>
    /// Checks run in order and the first match wins: "STATUS_WACHHALTER_HISTORY" is ActiveSignals,
    /// not History.
    /// </summary>
    private static WakeKind ClassifyWakeJob(string job)
    {
        string u = job.ToUpper();
        if (u.Contains("AWAKE_REASON") || u.Contains("WACHHALTER") || u.Contains("WACHGEHALT") || u.Contains("KEEP_AWAKE")) return WakeKind.ActiveSignals;
        if (u.Contains("SLEEPSPEICHER") || u.Contains("SLEEPMEM") || u.Contains("SLEEP_MEM") || u.Contains("WACH_SPEICHER") || u.Contains("WAKEUP_SPEICHER")) return WakeKind.SleepMemory;
        if (u.Contains("HISTORY") || u.Contains("HISTORIE")) return WakeKind.History;
        if (u.Contains("BETRIEB") || u.Contains("LEBENS") || u.Contains("LIFETIME") || u.Contains("ZAEHLER") || u.Contains("ZYKLUS")) return WakeKind.Counters;
        return WakeKind.Generic;
    }

    private static ElvEvent ParseElvLine(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        string[] p = s.Split(new char[] { '|' });
        // Needs at least four '|'-separated fields; field 0 is ignored. "x|100|A1|KL_15" gives
        // timer "100", code "A1" and desc "KL_15".
        if (p.Length < 4) return null;
        return new ElvEvent { timer = (p.Length > 1 ? p[1] : "").Trim(), code = (p.Length > 2 ? p[2] : "").Trim(), desc = (p.Length > 3 ? p[3] : "").Trim() };
    }

    private static string ClassifyElv(ElvEvent e)
    {
        // Events without a description get the "skip" tag. The other tags come from the first
        // match on the uppercase description, so "KL_15 ERROR" is "ERROR" because that check
        // precedes the KL prefixes.
        if (e == null || string.IsNullOrEmpty(e.desc)) return "skip";
        string d = e.desc.ToUpper();
        if (d.Contains("ELV_INIT_REASON_WUP") || d.Contains("WAKEUP") || d.Contains("WUP")) return "WUP";
        if (d.Contains("SAFESTATE") || d.Contains("SAFE_STATE")) return "SAFE";
        if (d.Contains("ERROR")) return "ERROR";
        if (d.Contains("SEQUENCE TERMINATED")) return "SEQTERM";
        if (d.StartsWith("KL_") || d.StartsWith("KL3KMH") || d.StartsWith("KL30")) return "KL";
        if (d.Contains("ELV_CLEAR_CCM") || d.Contains("CCM ")) return "CCM";
        if (d.Contains("HSCV=")) return "HSCV";
        return "OTHER";
    }

    // ==================================================================
    //  СОН / ПРОБУЖДЕНИЕ — пассивный анализ (только чтение)
    // ==================================================================
    private void StartWakeup()
    {
        // Same busy pattern as StartVo; op 10 stands for the sleep/wake analysis.
        if (busy) return;
        busy = true;
        Ui(delegate {
            _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear();
            if (btnWakeup != null) { btnWakeup.Enabled = false; btnWakeup.Text = "АНАЛИЗИРУЮ..."; }
        });
        op = 10;
    }

    /// <summary>
    /// Polls each profile module until scanStop is set. Modules for another engine and repeated ECU
    /// variants are skipped and left out of the report. Modules that do not answer "ident" are
    /// still reported, with responded false. done grows on every path, so the bar reaches
    /// MODS.Length unless the scan is stopped.
    /// </summary>
    private void DoWakeup()
    {
        FLog("[СОН] === Анализ сна/пробуждения " + DateTime.Now + (vin != null ? "  VIN " + vin : "") + " ===");
        Ui(delegate { bar.Maximum = MODS.Length; bar.Value = 0; });

        List<ModReport> reps = new List<ModReport>();
        int done = 0;
        HashSet<string> seenVars = new HashSet<string>();   // дедуп: один вариант ЭБУ — один опрос
        foreach (object[] mo in MODS)
        {
            if (scanStop) break;
            ModReport r = new ModReport { label = (string)mo[0], sgbd = (string)mo[1] };
            if (SkipAltEngine(r.sgbd, r.label))
            {
                FLog("[СОН]   " + r.label + ": другой двигатель — не опрашиваю");
                done++;
                BusyTick(done, MODS.Length, "Анализ сна: " + r.label);
                continue;
            }
            BusyTick(done, MODS.Length, "Анализ сна: " + r.label);
            bool resp = false;
            try { resp = JobRead(r.sgbd, "ident"); } catch { }
            r.responded = resp;
            if (resp)
            {
                string vk = CurVariante();
                // A null variant is never treated as a duplicate.
                if (vk != null && !seenVars.Add(vk))
                {
                    FLog("[СОН]   " + r.label + " (" + r.sgbd + "): дубль " + vk + " — пропущен");
                    done++;
                    BusyTick(done, MODS.Length, "Анализ сна: " + r.label);
                    continue;
                }
            }
            if (resp) AnalyzeWakeOf(r);
            FLog("[СОН]   " + r.label + ": " + (resp
                ? (r.isAwake ? (r.sessionAwake ? "АКТИВЕН(сессия)" : "АКТИВЕН") : "СПИТ") + " · сигналов " + r.activeSignals.Count + " · sleepmem " + r.sleepHistoryUsed + "/" + (r.sleepHistoryUsed + r.sleepHistoryEmpty) + " · history " + r.eventHistoryUsed + "/" + (r.eventHistoryUsed + r.eventHistoryEmpty) + " · counters " + r.counters.Count
                : "нет ответа"));
            reps.Add(r);
            done++;
            BusyTick(done, MODS.Length, "Анализ сна: " + r.label);
        }
        RenderWakeReports(reps);
        // Counts modules that answered and modules judged awake for the history line, noting when
        // the scan was stopped.
        int ans = 0, awake = 0;
        foreach (ModReport q in reps) { if (q.responded) ans++; if (q.isAwake) awake++; }
        HistoryAdd("wakeup", "ответили " + ans + "/" + reps.Count + " · активных " + awake + (scanStop ? " · ОСТАНОВЛЕН" : ""));
        EndBusy();
    }

    private void AnalyzeWakeOf(ModReport rep)
    {
        // Jobs named in WAKE_JOB_SKIP, ignoring case, are dropped first. Control, write, reset,
        // learning and sleep-mode jobs are then dropped by name pattern. Of the rest, only jobs
        // containing a WAKE_JOB_KEYS fragment are run.
        List<string> jobs = ListJobsOf(rep.sgbd);
        List<string> toRead = new List<string>();
        foreach (string job in jobs)
        {
            string U = job.ToUpper();
            bool skip = false;
            foreach (string sk in WAKE_JOB_SKIP) if (string.Equals(job, sk, StringComparison.OrdinalIgnoreCase)) { skip = true; break; }
            if (skip) continue;
            if (U.StartsWith("STEUERN") || U.StartsWith("STELL") || U.StartsWith("ANSTEU") || U.StartsWith("AKTIV") || U.Contains("LOESCH") || U.Contains("RESET") || U.Contains("SCHREIB") || U.StartsWith("C_") || U.Contains("INIT") || U.Contains("KALIB") || U.Contains("ADAPT") || U.Contains("LERN") || U.Contains("TAUSCH") ||
                U.Contains("SLEEP_MODE") || U.Contains("SLEEPMODE") || U.Contains("POWER_DOWN") || U.Contains("POWERDOWN")) skip = true;   // управляющие, записывающие и режимы сна не запускаем — только чтение
            if (skip) continue;
            foreach (string key in WAKE_JOB_KEYS) if (U.Contains(key)) { toRead.Add(job); break; }
        }
        // jobsTried counts the selected jobs, not those that succeeded.
        rep.jobsTried = toRead.Count;
        foreach (string job in toRead)
        {
            bool ok = false;
            try { ok = JobOk(rep.sgbd, job, 1500); } catch { }
            if (!ok) continue;
            ushort snum;
            // Jobs that fail or return no result sets are skipped. Sets 1 to snum are each
            // processed according to the job's kind.
            if (!Ediabas.API.apiResultSets(out snum) || snum == 0) continue;
            WakeKind kind = ClassifyWakeJob(job);
            bool hasData = false;
            for (ushort s = 1; s <= snum; s++) if (ProcessWakeSet(rep, job, kind, s)) hasData = true;
            // A job counts once toward jobsWithData, however many of its sets held data.
            if (hasData) rep.jobsWithData++;
        }
        // Any collected active signal marks the module awake; this line never clears isAwake.
        if (rep.activeSignals.Count > 0) rep.isAwake = true;
        // все сигналы только шинные — модуль держит активным диагностическая сессия
        if (rep.isAwake)
        {
            // An awake module counts as held awake only by the session when every signal is
            // bus-only or wakeBusOnly was set.
            bool envBus = AllSignalsBusOnly(rep.activeSignals) || rep.wakeBusOnly;
            if (envBus) rep.sessionAwake = true;
        }
    }
}
