/*
 * Drives the OBD-II side of the form through a generic serial adapter: it switches the UI into
 * adapter mode, reads the check-engine lamp and trouble codes, clears codes, decodes live Mode 01
 * sensor values, and shows readiness monitors, a vehicle passport and a hybrid battery readout.
 * The Start methods refuse to run while busy is set, then set busy, clear a text box and store an
 * op number. The Do methods write into _out through AppendStyled and call EndBusy on their normal
 * return paths. Most adapter calls sit in empty catches, so a failed query shows up as missing
 * data rather than an exception.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using Windows.Storage;
using Windows.Devices.Enumeration;
using Windows.Devices.SerialCommunication;
using Windows.Storage.Streams;

internal partial class BackupApp : Form
{
    /// <summary>
    /// Runs inside Ui and is idempotent: it returns early when the mode is unchanged, so the tile
    /// creation, page switch and welcome text below run only on a real transition.
    /// </summary>
    private void ApplyElmUiMode(bool on) {
        Ui(delegate {
            if (elmUiOn == on) return;
            elmUiOn = on;
            // Navigation pages 2 and 3 are hidden in adapter mode, and the next line leaves such a
            // page for page 0 so the user is never stranded on a hidden page.
            if (navBtns[2]!=null) navBtns[2].Visible = !on; if (navBtns[3]!=null) navBtns[3].Visible = !on;
            if (on && (activePageIdx==2 || activePageIdx==3)) ShowPage(0);
            ApplyKlUiCore(); ApplyHeaderMode(on || !lastCable);
            // The tiles are created once, on the first switch into adapter mode, and only if
            // svcTiles exists; btnElmLive being null is the marker that they are not built yet.
            if (on && btnElmLive==null && svcTiles!=null) {
                btnElmScan = Tile(Fx.Ico("🧩","≣"), "СКАН БЛОКОВ", delegate { StartElmScan(false); });
                btnElmLive = Tile(Fx.Ico("📈","≈"), "ДАТЧИКИ OBD", delegate { StartElmLive(); });
                btnElmObd = Tile(Fx.Ico("✅","OBD"), "ГОТОВНОСТЬ OBD", delegate { StartElmReadiness(); });
                btnElmCat = Tile(Fx.Ico("🔥","▲"), "ТЕСТ КАТАЛИЗАТОРА", delegate { StartElmCat(); });
                btnElmFreeze = Tile(Fx.Ico("❄","*"), "УСЛОВИЯ ОШИБКИ", delegate { StartElmFreeze(); });
                btnElmHv = Tile(Fx.Ico("🔋","HV"), "БАТАРЕЯ ГИБРИДА", delegate { StartHvBattery(); });
                svcTiles.Controls.Add(btnElmScan); svcTiles.Controls.Add(btnElmLive); svcTiles.Controls.Add(btnElmObd); svcTiles.Controls.Add(btnElmCat); svcTiles.Controls.Add(btnElmFreeze); svcTiles.Controls.Add(btnElmHv);
                ApplyTheme(btnElmScan); ApplyTheme(btnElmLive); ApplyTheme(btnElmObd); ApplyTheme(btnElmCat); ApplyTheme(btnElmFreeze); ApplyTheme(btnElmHv);
            }
            // Visibility is reapplied on every mode change because the tiles are kept after
            // creation rather than removed when leaving adapter mode.
            if (btnElmScan!=null) btnElmScan.Visible = on;
            if (btnElmLive!=null) btnElmLive.Visible = on; if (btnElmObd!=null) btnElmObd.Visible = on; if (btnElmCat!=null) btnElmCat.Visible = on; if (btnElmFreeze!=null) btnElmFreeze.Visible = on;
            // The hybrid battery tile also needs ElmHybridFamily to be true, so it can stay hidden
            // even in adapter mode.
            if (btnElmHv!=null) btnElmHv.Visible = on && ElmHybridFamily();
            // The welcome text is written once per port: elmWelcomedTag remembers the port it was
            // shown for, so reconnecting on the same port leaves txtInfo untouched. When both
            // values are null they compare equal and nothing is written.
            if (on && txtInfo!=null && !string.Equals(elmWelcomedTag, elmComPort, StringComparison.Ordinal)) {
                elmWelcomedTag = elmComPort; _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear();
                AppendStyled("Подключён OBD-адаптер " + (elmVer ?? "ELM327") + " на " + (elmComPort ?? "") + ".\r\n\r\n", th.FieldText, FontStyle.Bold);
                AppendStyled("Мультимарочный режим — любая марка, определение машины по VIN:\r\n", CErrGray(), FontStyle.Regular);
                AppendStyled("   • ПОЛНАЯ ПРОВЕРКА — скан всех блоков по CAN (машины ~2008+): ошибки и идентификация\r\n   • ОШИБКИ — коды двигателя (P-коды, любой год с OBD-II), условия ошибки, готовность к техосмотру\r\n   • ЖИВЫЕ ДАННЫЕ — датчики двигателя и лямбда-зонды, режим непрерывного обновления\r\n   • ПАСПОРТ — VIN и его расшифровка, протокол, что сообщает о себе ЭБУ\r\n   • ТЕСТЫ — проверка катализатора по зондам\r\n   • БАТАРЕЯ ГИБРИДА — плитка появляется у Toyota / Lexus\r\n", CErrGray(), FontStyle.Regular);
                AppendStyled("\r\nОбслуживание и кодирование BMW через OBD-адаптер недоступны — для них нужен кабель K+DCAN / ENET\r\n(эти разделы сейчас не показываются). OBDLink MX+/EX дополнительно открывает шины MS-CAN (Ford) и SW-CAN (Opel/GM).\r\n", CErrGray(), FontStyle.Italic);
            }
        });
    }
    /// <summary>
    /// Clears the info box inside Ui and records op 28; busy stays set until EndBusy is reached
    /// elsewhere.
    /// </summary>
    private void StartElmLive() { if (busy) return; busy=true; Ui(delegate { ShowPage(0); _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); }); op=28; }
    /// <summary>
    /// Same pattern as StartElmLive, but for the errors page (page 1) and its own link and style
    /// lists, recording op 29.
    /// </summary>
    private void StartElmReadiness() { if (busy) return; busy=true; Ui(delegate { ShowPage(1); _out = txtErrors; txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear(); }); op=29; }
    private void DoErrorsElm() {
        FLog("[OBD] === ошибки " + DateTime.Now + " ==="); _out = txtErrors;
        Ui(delegate { txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear(); });
        AppendStyled("OBD-II · ошибки двигателя (ELM327 " + (elmComPort ?? "") + ")\r\n\r\n", th.FieldText, FontStyle.Bold);
        if (elm==null || !elm.Ready) { AppendStyled("Адаптер не подключён.\r\n", CErrRed(), FontStyle.Bold); EndBusy(); return; }
        Ui(delegate { ShowBusy("Читаю OBD-ошибки…"); });
        // MIL и число сохранённых кодов
        byte[] d01=null; try { elm.ReadMode01(0x01, out d01); } catch{}
        bool mil=false; int nCodes=0;
        if (d01!=null && d01.Length>=1) { mil = (d01[0] & 0x80)!=0; nCodes = d01[0] & 0x7F; }
        AppendStyled("  Лампа Check Engine (MIL): ", th.FieldText, FontStyle.Bold);
        AppendStyled((mil?"ГОРИТ":"не горит") + (mil && nCodes>0 ? "  · сохранённых кодов "+nCodes : "") + "\r\n\r\n", mil?CErrRed():CErrGreen(), FontStyle.Bold);
        List<string> stored=null, pending=null;
        // The flag selects stored (false) or pending (true) codes. A failed read leaves null,
        // which the summary below treats differently from an empty list.
        try { stored=elm.ReadDtcs(false); } catch{}
        try { pending=elm.ReadDtcs(true); } catch{}
        RenderDtcBlock("СОХРАНЁННЫЕ ОШИБКИ", stored, true);
        RenderDtcBlock("НЕПОДТВЕРЖДЁННЫЕ (pending)", pending, false);
        // Null means the read failed and an empty list means none were reported. The failure
        // message appears only when both reads failed, and the all-clear only when neither list
        // holds a code.
        if (stored==null && pending==null)
            AppendStyled("Не удалось прочитать ошибки (нет ответа авто).\r\n", CErrRed(), FontStyle.Bold);
        else if ((stored==null || stored.Count==0) && (pending==null || pending.Count==0))
            AppendStyled("Ошибок двигателя по OBD нет.\r\n", CErrGreen(), FontStyle.Bold);
        // брендовый комментарий: generic-ELM видит только 0x7DF, BMW-блоки — нет
        if (ElmBrand()=="BMW")
            AppendStyled("\r\nЭто generic OBD-II: видны только эмиссионные коды двигателя. BMW-коды по блокам (ABS,\r\nподушки, кузов, приборка) через ELM недоступны — нужен штатный кабель K+DCAN.\r\n", CErrGray(), FontStyle.Italic);
        else
            AppendStyled("\r\nЭто generic OBD-II: видны только эмиссионные коды двигателя. Ошибки остальных блоков\r\n(ABS, подушки, кузов) на CAN-машинах (~2008+) ищет ПОЛНАЯ ПРОВЕРКА в СЕРВИСЕ.\r\n", CErrGray(), FontStyle.Italic);
        EndBusy();
    }
    /// <summary>
    /// Writes nothing for a null or empty list. Stored codes are drawn in red and pending ones in
    /// dark orange, and each code's description is added only when the lookup returns text.
    /// </summary>
    private void RenderDtcBlock(string title, List<string> codes, bool red) {
        if (codes==null || codes.Count==0) return;
        string h = "─── " + title + " (" + codes.Count + ") ───\r\n";
        AppendStyled(h, red?CErrRed():Color.DarkOrange, FontStyle.Bold);
        foreach (string c in codes) {
            AppendStyled("   " + c, red?CErrRed():Color.DarkOrange, FontStyle.Bold);
            string desc = ObdDtcText(c);
            if (!string.IsNullOrEmpty(desc)) AppendStyled("  — " + desc, th.FieldText, FontStyle.Regular);
            AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
        }
        AppendStyled("\r\n", th.FieldText, FontStyle.Regular);
    }
    private void DoClearElm() {
        _out = txtErrors;
        // Confirmation is required because clearing also resets the readiness monitors; any answer
        // other than Yes cancels and still releases busy.
        DialogResult r = Ask("Стереть ВСЕ ошибки двигателя по OBD (Mode 04)?\n\nЭто также СБРОСИТ мониторы готовности — после стирания\nмашина может не пройти техосмотр, пока не откатаете ездовой цикл.\n\nПродолжить?", "Стереть OBD-ошибки");
        if (r!=DialogResult.Yes) { AppendStyled("Отменено.\r\n", CErrGray(), FontStyle.Regular); EndBusy(); return; }
        // ok stays false when elm is null or ClearDtcs throws, so both cases are reported and
        // logged to history as a failure.
        bool ok = false; try { ok = elm!=null && elm.ClearDtcs(); } catch{}
        AppendStyled(ok ? "Ошибки стёрты (Mode 04). Перечитайте через минуту.\r\n" : "Не удалось стереть (нет ответа авто).\r\n", ok?CErrGreen():CErrRed(), FontStyle.Bold);
        HistoryAdd("obd-clear", ok?"ok":"fail"); EndBusy();
    }
    // ---- ELM327 / OBD-II (SAE J1979): декод формул + генеральные команды ----
    private static bool ObdDecode(int formula, byte[] d, out double val) {
        val = 0; if (d==null || d.Length==0) return false;
        int a0 = d[0], a1 = d.Length>1 ? d[1] : 0;
        switch (formula) {
            case  1: val = a0 - 40; return true;                            // °C
            case  2: if (d.Length<2) return false; val = (a0*256+a1)/4.0; return true;    // обороты
            case  3: val = a0; return true;                                  // км/ч, кПа
            case  4: if (d.Length<2) return false; val = (a0*256+a1)/100.0; return true;  // г/с
            case  5: val = a0*100.0/255.0; return true;                      // %
            case  6: val = (a0-128)*100.0/128.0; return true;                // топл. коррекция %
            case  7: val = a0; return true;                                  // градус, о.ед
            case  8: val = a0/2.0 - 64; return true;                          // декр. опережение
            case  9: if (d.Length<2) return false; val = (a0*256+a1)/1000.0; return true; // В
            case 10: if (d.Length<2) return false; val = (a0*256+a1)/20.0;  return true;  // кПа изб.
            case 11: val = a0/200.0; return true;                            // инжекция, мс
            case 12: if (d.Length<2) return false; val = (a0*256+a1)/32768.0; return true; // λ step
        }
        return false;
    }
    /// <summary>
    /// Picks a format string: three decimals for formula 12 and two for 11. Otherwise whole numbers
    /// and magnitudes of 100 or more get no decimals and the rest get one, so 83 prints as "83",
    /// 150.25 as "150" and 35.7 as "35.7".
    /// </summary>
    private static string ObdFmt(int formula, double val) {
        if (formula==12) return "0.000";
        if (formula==11) return "0.00";
        return (val==Math.Floor(val) || !(Math.Abs(val)<100)) ? "0" : "0.0";
    }
    /// <summary>
    /// Each ObdLivePids entry is read as pid, label, unit and formula number. Labels already
    /// present in found are skipped, so the first successful entry for a label wins and a
    /// pre-filled dictionary is only topped up.
    /// </summary>
    private void ElmCollectLive(Dictionary<string,string[]> found, bool monitor) {
        int idx=0;
        foreach (object[] f in ObdLivePids) {
            byte pid=(byte)f[0];
            // idx advances for every entry, even skipped ones, so 10+ri below is a stable sort key
            // tied to table position.
            int ri=idx++;
            // In monitor mode the loop stops as soon as liveMonRun is cleared; progress ticks are
            // reported only in one-shot mode.
            if (monitor && !liveMonRun) break;
            if (!monitor) BusyTick(ri, ObdLivePids.Length, "PID "+pid.ToString("X2"));
            string lab=(string)f[1];
            if (found.ContainsKey(lab)) continue;
            // If PidMaybe throws, sup stays true and the PID is still tried.
            bool sup=true; try{ sup=elm.PidMaybe(pid);}catch{}
            if (!sup) continue;
            byte[] d=null; bool ok=false; try{ ok=elm.ReadMode01(pid,out d);}catch{}
            double val=0;
            if (!ok || !ObdDecode((int)f[3],d,out val)) continue;
            // Stored fields: the value formatted with the current culture, the unit, the order key
            // as a string, and the raw value in invariant culture for machine use.
            found[lab]=new string[]{val.ToString(ObdFmt((int)f[3],val)), (string)f[2], (10+ri).ToString(), val.ToString(System.Globalization.CultureInfo.InvariantCulture)};
        }
    }
    private void DoLiveElm() {
        _out = txtInfo; Ui(delegate { txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); });
        AppendStyled("OBD-II · живые датчики двигателя · " + DateTime.Now.ToString("HH:mm:ss") + "\r\n\r\n", th.FieldText, FontStyle.Bold);
        if (elm==null || !elm.Ready) { AppendStyled("Адаптер не подключён.\r\n", CErrRed(), FontStyle.Bold); EndBusy(); return; }
        // v keeps -1 when the voltage read throws, and any negative value prints as a dash.
        double v=-1; try{ v=elm.Voltage(); }catch{}
        AppendStyled("  "+"Напряжение (адаптер):".PadRight(30)+ (v<0?"—":v.ToString("0.0")+" В") +"\r\n\r\n", th.FieldText, FontStyle.Regular);
        var found=new Dictionary<string,string[]>();
        ElmCollectLive(found,false);
        // Rows are sorted by the numeric order key from ElmCollectLive, restoring the table order
        // that the dictionary does not keep.
        var keys=new List<KeyValuePair<string,string[]>>(found); keys.Sort(delegate(KeyValuePair<string,string[]> a,KeyValuePair<string,string[]> b){return int.Parse(a.Value[2]).CompareTo(int.Parse(b.Value[2]));});
        foreach (var k in keys) AppendStyled("  "+(k.Key+":").PadRight(30)+k.Value[0]+" "+k.Value[1]+"\r\n", th.FieldText, FontStyle.Regular);
        if (keys.Count==0) AppendStyled("Живых параметров не получено — для большинства датчиков нужен ЗАВЕДЁННЫЙ двигатель.\r\n", CErrGray(), FontStyle.Regular);
        else AppendStyled("\r\nПрочитано датчиков: "+keys.Count+". Для динамики (обороты, расход) заведите двигатель.\r\n", CErrGray(), FontStyle.Italic);
        LiveStore(found,null,"snap",0);
        // Inside Ui a link is added that offers continuous updating with min and max values.
        Ui(delegate { AppendStyled("\r\n", th.FieldText, FontStyle.Regular); AppendLink("»  Обновлять непрерывно (живой режим)", "http://diagnost/livemon"); AppendStyled("   — значения будут обновляться, с мин/макс.\r\n", CErrGray(), FontStyle.Italic); });
        EndBusy();
    }
    private void DoReadinessElm() {
        _out = txtErrors; Ui(delegate { txtErrors.Clear(); linkRanges.Clear(); styleRanges.Clear(); });
        AppendStyled("OBD · ГОТОВНОСТЬ К ТЕХОСМОТРУ · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n\r\n", th.FieldText, FontStyle.Bold);
        if (elm==null || !elm.Ready) { AppendStyled("Адаптер не подключён.\r\n", CErrRed(), FontStyle.Bold); EndBusy(); return; }
        byte[] d=null; bool ok=false; try{ ok=elm.ReadMode01(0x01,out d);}catch{}
        // At least four bytes (A to D) are needed; a short or failed reply ends the report here,
        // with busy released.
        if (!ok || d==null || d.Length<4) { AppendStyled("Данные готовности не прочитаны (нужен включённый зажигание/заведённый двигатель).\r\n", CErrRed(), FontStyle.Bold); EndBusy(); return; }
        int byteA=d[0], byteB=d[1], byteC=d[2], byteD=d[3];
        bool mil=(byteA & 0x80)!=0; int nCodes=byteA & 0x7F;
        AppendStyled("  Лампа Check Engine (MIL): ", th.FieldText, FontStyle.Bold);
        AppendStyled((mil?"ГОРИТ":"не горит") + (mil && nCodes>0 ? "  · кодов "+nCodes : "") + "\r\n\r\n", mil?CErrRed():CErrGreen(), FontStyle.Bold);
        // Byte B bit 3 selects the compression-ignition monitor set, which decides both the
        // heading and which name table is used for bytes C and D.
        bool diesel = (byteB & 0x08)!=0; string ignKind=diesel?"дизель":"бензин";
        try { // реальный топливный вид ЭБУ — PID 01 51 Fuel type
            // PID 0x51 only changes the heading label when it disagrees with bit 3; value 4 is
            // labelled diesel and 1 or 3 petrol, and the monitor table still follows byte B.
            byte[] dt; if (elm.ReadMode01(0x51, out dt) && dt!=null && dt.Length>=1) { if (dt[0]==0x04 && !diesel) ignKind="дизель · набор мониторов бензиновый"; else if ((dt[0]==1||dt[0]==3) && diesel) ignKind="бензин · набор мониторов дизельный"; }
        } catch {}
        AppendStyled("─── МОНИТОРЫ ГОТОВНОСТИ (" + ignKind + ") ───\r\n", CErrGreen(), FontStyle.Bold);
        int doneCnt=0, allCnt=0;
        string[] commonMonNames = {"Пропуски воспламенения","Топливная система","Компоненты"};
        // Byte B bits 0 to 2 mark the three common monitors as supported and bits 4 to 6 mark them
        // incomplete. Unsupported ones are not counted.
        for (int i=0;i<3;i++) {
            if (((byteB>>i)&1)==0) continue;
            bool inc = ((byteB>>(i+4))&1)!=0;
            allCnt++; if (!inc) doneCnt++;
            AppendStyled("  " + (commonMonNames[i]+":").PadRight(30), th.FieldText, FontStyle.Regular);
            AppendStyled((inc?"НЕ готов":"готов") + "\r\n", inc?Color.DarkOrange:CErrGreen(), FontStyle.Bold);
        }
        string[] monNames = diesel ? ReadyMonDiesel : ReadyMonSpark;
        // Byte C marks support and byte D incompleteness for eight further monitors, and table
        // entries named "—" are skipped. Example: C=0x05 and D=0x04 give bit 0 ready and bit 2 not
        // ready.
        for (int i=0;i<8;i++) {
            if (((byteC>>i)&1)==0) continue;
            string nm = monNames[i]; if (nm=="—") continue;
            bool inc = ((byteD>>i)&1)!=0;
            allCnt++; if (!inc) doneCnt++;
            AppendStyled("  " + (nm+":").PadRight(30), th.FieldText, FontStyle.Regular);
            AppendStyled((inc?"НЕ готов":"готов") + "\r\n", inc?Color.DarkOrange:CErrGreen(), FontStyle.Bold);
        }
        AppendStyled("\r\nИтог: " + doneCnt + " из " + allCnt + " мониторов готовы. ", th.FieldText, FontStyle.Bold);
        // "All ready" needs at least one supported monitor, so 0 of 0 is reported as not all
        // ready.
        AppendStyled((allCnt>0 && doneCnt==allCnt ? "Все готовы — техосмотр пройдёте." : "Не все готовы.") + "\r\n", allCnt>0 && doneCnt==allCnt ? CErrGreen() : Color.DarkOrange, FontStyle.Regular);
        AppendStyled("\r\nПосле стирания ошибок или снятия клеммы АКБ мониторы сбрасываются в «не готов».\r\nЧтобы стали «готов» — проехать обычный ездовой цикл (город+трасса, прогрев).\r\n", CErrGray(), FontStyle.Italic);
        HistoryAdd("obd-ready", doneCnt+"/"+allCnt); EndBusy();
    }
    private string ObdDtcText(string code) { return ObdDtcDb.Text(code); }    // эмиссионный код → расшифровка (консолидированная таблица, вне кода)
    private void StartElmPassport() { if (busy) return; busy=true; Ui(delegate { ShowPage(0); _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); }); op=38; }
    private void DoElmPassport() {
        _out = txtInfo; Ui(delegate { txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); });
        AppendStyled("ПАСПОРТ · OBD-II · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "\r\n\r\n", th.FieldText, FontStyle.Bold);
        if (elm==null || !elm.Ready) { AppendStyled("Адаптер не подключён.\r\n", CErrRed(), FontStyle.Bold); EndBusy(); return; }
        BusyTick(0,4,"VIN");
        // The cached vin is used first, and the adapter is queried only when it is empty.
        string vv = vin; if (string.IsNullOrEmpty(vv)) { try { vv = ElmReadVinTm(); } catch {} }
        string car = CarDb.DecodeVin(vv);
        string brand = ElmBrand();
        AppendStyled("─── МАШИНА ───\r\n", CErrGreen(), FontStyle.Bold);
        AppendStyled("  "+"VIN:".PadRight(28) + (string.IsNullOrEmpty(vv)?"не отдаёт (Mode 09 — обычно машины 2008+)":vv) +"\r\n", th.FieldText, FontStyle.Regular);
        // The decoded model takes priority, then the brand from ElmBrand, flagged when it was
        // chosen manually, then a prompt to pick one.
        if (car!=null) AppendStyled("  "+"Марка / модель:".PadRight(28) + car +"\r\n", th.FieldText, FontStyle.Regular);
        else if (brand!=null) AppendStyled("  "+"Марка:".PadRight(28) + brand + (!string.IsNullOrEmpty(elmBrandManual)?" (выбрана вручную)":"") +"\r\n", th.FieldText, FontStyle.Regular);
        else AppendStyled("  "+"Марка:".PadRight(28) + "не определена — выберите её в шапке\r\n", Color.DarkOrange, FontStyle.Regular);
        BusyTick(1,4,"протокол");
        int proto=0;
        // The last character of the ATDPN reply, a hex digit 0 to C, becomes the protocol number;
        // for example "A6" gives 6. Zero or a number outside ElmProtoNames falls back to the "not
        // determined" text.
        try { string sp = elm.RawCmd("ATDPN", 600); if (sp!=null) { Match m = Regex.Match(sp.ToUpper(), "([0-9A-C])\\s*$"); if (m.Success) proto = Convert.ToInt32(m.Groups[1].Value,16); } } catch {}
        string protoName = (proto>0 && proto<ElmProtoNames.Length) ? ElmProtoNames[proto] : "не определён (машина молчит — включите зажигание)";
        // For adapters with IsStn set, the first STPRS reply line that is at least 4 characters
        // long, is not "?" and is not the command echo replaces the protocol name.
        if (elm.IsStn) { try { string ps = elm.RawCmd("STPRS", 700); if (ps!=null) { foreach (string line in ps.Split('\r','\n')) { string t=line.Trim(); if (t.Length>=4 && t!="?" && t.IndexOf("STPRS",StringComparison.OrdinalIgnoreCase)<0) { protoName=t; break; } } } } catch {} }
        AppendStyled("  "+"Протокол шины:".PadRight(28) + protoName + "\r\n", th.FieldText, FontStyle.Regular);
        AppendStyled("  "+"Адаптер:".PadRight(28) + (elmVer??"ELM327") + " · " + (elmComPort??"") +"\r\n", th.FieldText, FontStyle.Regular);
        BusyTick(2,4,"ЭБУ двигателя (Mode 09)");
        string ecuName=null, calid=null, cvn=null;
        // Each Mode 09 item is read separately, so one missing item does not hide the others; the
        // block says the ECU is silent only when all three are null.
        try { ecuName=elm.ReadInfoText(0x0A); } catch {}
        try { calid=elm.ReadInfoText(0x04); } catch {}
        try { cvn=elm.ReadInfoHex(0x06); } catch {}
        AppendStyled("\r\n─── ЭБУ ДВИГАТЕЛЯ (по стандарту OBD-II) ───\r\n", CErrGreen(), FontStyle.Bold);
        if (ecuName==null && calid==null && cvn==null) AppendStyled("  ЭБУ не отдаёт сведения о себе (Mode 09) — так бывает у машин до ~2008 и у части азиатских марок.\r\n", CErrGray(), FontStyle.Regular);
        else {
            if (ecuName!=null) AppendStyled("  "+"Имя блока:".PadRight(28) + ecuName +"\r\n", th.FieldText, FontStyle.Regular);
            if (calid!=null) AppendStyled("  "+"Калибровка ПО (CALID):".PadRight(28) + calid +"\r\n", th.FieldText, FontStyle.Regular);
            if (cvn!=null) AppendStyled("  "+"Контрольная сумма (CVN):".PadRight(28) + cvn + "   (меняется при перепрошивке / чип-тюнинге)\r\n", th.FieldText, FontStyle.Regular);
        }
        BusyTick(3,4,"блоки");
        AppendStyled("\r\n─── БЛОКИ ───\r\n", CErrGreen(), FontStyle.Bold);
        // Modules come from lastUds, the result of the last full check, so this list is empty
        // until such a scan has run.
        var mods = lastUds;
        if (mods!=null && mods.Count>0) {
            foreach (UdsHit h in mods) { string nm = (h.mod.name!=null ? h.mod.name : "Блок "+h.mod.req+"/"+h.mod.resp);
                // TP2.0 hits show the request id from character 5 on, prefixed with "0x"; other
                // protocols show it whole.
                string idStr = (h.proto=="tp20") ? (("0x"+h.mod.req.Substring(5))) : h.mod.req;
                string protoLabel = (h.proto=="kwp") ? ("KWP") : (h.proto=="gmlan") ? ("GMLAN") : (h.proto=="tp20") ? ("TP2.0") : ("UDS");
                AppendStyled("  "+(nm+":").PadRight(28) + "[" + idStr + " · " + protoLabel + "]" + (h.codes.Count>0 ? ("   ошибок "+h.codes.Count) : "   чисто") +"\r\n", th.FieldText, FontStyle.Regular); }
            AppendStyled("  (по последней полной проверке)\r\n", CErrGray(), FontStyle.Italic);
        } else AppendStyled("  Список блоков даёт ПОЛНАЯ ПРОВЕРКА — скан по CAN (машины ~2008+).\r\n", CErrGray(), FontStyle.Regular);
        AppendStyled("\r\nПробег и комплектация по OBD-II не читаются — это марочные протоколы (у BMW их даёт кабель K+DCAN / ENET).\r\n", CErrGray(), FontStyle.Italic);
        HistoryAdd("passport", "OBD-II" + (string.IsNullOrEmpty(vv)?"":" · VIN "+vv) + (car!=null?" · "+car:""));
        EndBusy();
    }
        /// <summary>
        /// Records op 34 and clears the info box on page 0.
        /// </summary>
        private void StartHvBattery()    { if (busy) return; busy=true; Ui(delegate { ShowPage(0); _out = txtInfo; txtInfo.Clear(); linkRangesInfo.Clear(); styleRangesInfo.Clear(); }); op=34; }
    private void DoHvBattery() {
        FLog("[HV] === батарея гибрида " + DateTime.Now + " ==="); _out = txtInfo;
        AppendStyled("БАТАРЕЯ ГИБРИДА · " + (CarDb.DecodeVin(vin) ?? "Toyota/Lexus") + "\r\n\r\n", th.FieldText, FontStyle.Bold);
        if (elm==null || !elm.Ready) { AppendStyled("Адаптер не подключён.\r\n", CErrRed(), FontStyle.Bold); EndBusy(); return; }
        // The finally always resets the UDS headers, even if reading the voltages throws. The
        // report is drawn only when at least four values come back; otherwise only the heading
        // stays on screen.
        try {
            var v = HvReadVolts();
            if (v!=null && v.Count>=4) { HvReport(v); }
        } finally { UdsResetHeaders(); }
        EndBusy();
    }
    /// <summary>
    /// Reads the 16-bit big-endian word at byte offset p of a hex string, p*2 characters in; for
    /// example, "0A1F2C" with p=1 gives 0x1F2C = 7980. It throws if fewer than four characters
    /// remain.
    /// </summary>
    private static int HexWord(string body, int p) { return Convert.ToInt32(body.Substring(p*2,4), 16); }
    /// <summary>
    /// Sends a raw command and returns only the reply part that UdsFind locates by the echo marker.
    /// </summary>
    private string HvBody(string pid, string echoMarker, int timeout) { string resp=elm.RawCmd(pid, timeout); return UdsFind(resp, echoMarker); }
}
