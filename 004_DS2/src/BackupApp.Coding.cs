/*
 * Reads and writes control-module coding through the Ediabas API and builds the coding tab and the
 * function list. RefreshFunList turns the function map (editFns) and the blocks already read
 * (mapBlockCur) into grid rows. FunCellChanged records the user's edits in mapPending, and
 * FunDryText replays those edits on copies of the read blocks to show the bytes before and after,
 * without writing anything. ReadCodingRange and WriteCodingRange wrap one address range in the
 * envelope built by BuildCBuf and run the read or write job. StartCodeRead only records the module
 * and sets op to 3; DoCodeRead then does the read, and every path through it ends in EndBusy.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using Ediabas;
using System.Text;
using System.Threading;
using System.Windows.Forms;

internal partial class BackupApp : Form {
    // ---------- функции: применение списка ----------
    private void RefreshFunList() {
        // funBuilding stays true for the whole rebuild, so FunCellChanged ignores the cell events
        // that clearing and adding rows raise; finally clears it and recounts pending edits even
        // after an exception.
        if (gridFun == null) return;
        funBuilding = true;
        try {
            if (btnFunRead != null) { btnFunRead.Enabled = true; btnFunRead.Text = "СЧИТАТЬ"; }
            gridFun.Rows.Clear();
            // With no function map the grid is left empty, but the finally block still runs.
            if (editFns == null || editFns.Count == 0) return;
            bool safeOnly = chkFunSafe != null && chkFunSafe.Checked;
            string catSel = (cmbFunCat != null && cmbFunCat.SelectedItem != null)
                ? cmbFunCat.SelectedItem.ToString() : "ВСЕ";
            // Sorts a copy so editFns keeps its order: by category (ordinal, null as empty), then
            // by block base, then by address, so each category lists its functions block by block
            // in address order.
            List<CFn> ordered = new List<CFn>(editFns);
            ordered.Sort(delegate(CFn a, CFn b) {
                string ca = a.cat ?? "", cb = b.cat ?? "";
                int c = string.Compare(ca, cb, StringComparison.Ordinal);
                if (c != 0) return c;
                int ba = (a.blk != null) ? a.blk.bas : 0, bb = (b.blk != null) ? b.blk.bas : 0;
                if (ba != bb) return ba.CompareTo(bb);
                return a.addr.CompareTo(b.addr);
            });
            // Once any block has been read, functions whose block is unread are hidden; while none
            // is read, every function shows with "—" and a read-only editor.
            bool hasBlocks = mapBlockCur.Count > 0;
            // собираем строки в список и одним AddRange — быстрее, чем по одной
            List<DataGridViewRow> rows = new List<DataGridViewRow>();
            foreach (CFn fn in ordered) {
                // Skips in turn: functions with no identified block, unsafe ones when the
                // safe-only box is ticked, other categories, kind 2, and names or descriptions
                // without the filter text.
                if (fn.blk == null) continue;                 // без идентификации блока — НЕ в списке
                if (safeOnly && !fn.safe) continue;
                // A function with no category is filed under "ПРОЧЕЕ" for this comparison.
                if (catSel != "ВСЕ" && (fn.cat ?? "ПРОЧЕЕ") != catSel) continue;
                if (fn.kind == 2) continue;
                // Name and description are upper-cased before the substring search, so the filter
                // text only matches in upper-case form.
                if (funFilter.Length > 0 && !(
                        (fn.name != null && fn.name.ToUpper().IndexOf(funFilter) >= 0) ||
                        (fn.desc != null && fn.desc.ToUpper().IndexOf(funFilter) >= 0))) continue;
                byte[] buf;
                bool have = mapBlockCur.TryGetValue(fn.blk, out buf);
                // The offset is relative to the block start: a function at 0x3405 in a block based
                // at 0x3400 reads byte 5 of the block buffer.
                int off = fn.addr - fn.blk.bas;
                // «только с данными»: скрываем функции, чей блок не считан
                if (hasBlocks && !have) continue;
                // A length of 0 or 1 counts as one byte; the row is editable only when all n bytes
                // lie inside the buffer that was read.
                int n = (fn.len <= 1) ? 1 : fn.len;
                bool ready = have && off >= 0 && off + n <= buf.Length;
                bool isOn = false;
                // On/off is taken from the first byte and the mask only, whatever the length.
                if (ready) isOn = (buf[off] & fn.mask) != 0;
                // Uses the description unless it is empty or just repeats the category; then the
                // name is shown.
                string label = (fn.desc != null && fn.desc.Length > 0 && fn.desc != fn.cat) ? fn.desc : fn.name;
                CVal pend;
                bool havePend = mapPending.TryGetValue(fn, out pend);

                DataGridViewRow row = new DataGridViewRow();
                row.CreateCells(gridFun);       // нужно ПЕРЕД присваиванием ячейкам
                row.Tag = fn;
                row.Cells[0].Value = label;
                // Column 2 shows the current value, column 1 the editor, and the CFn in Tag is how
                // FunCellChanged finds the function again.
                row.Cells[2].Value = !ready ? "—" : (fn.kind == 0 ? (isOn ? "вкл" : "выкл") : DecodeCur(fn, buf, off));
                // A two-valued kind-0 function gets a checkbox; every other function gets a
                // drop-down.
                if (fn.kind == 0 && fn.vals.Count == 2) {
                    DataGridViewCheckBoxCell chk = new DataGridViewCheckBoxCell();
                    row.Cells.RemoveAt(1); row.Cells.Insert(1, chk);   // не Cells[1] = …: в Mono это вставка, а не замена
                    // A pending edit takes precedence over the value read, so edits survive a
                    // rebuild after filtering or re-reading.
                    chk.Value = havePend ? (pend.masked != 0) : isOn;
                    chk.ReadOnly = !ready;
                } else {
                    DataGridViewComboBoxCell box = new DataGridViewComboBoxCell();
                    box.FlatStyle = FlatStyle.Flat;
                    box.DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton;
                    // MAP_KEEP is the first item and the default, meaning no change; picking it
                    // again cancels the pending edit.
                    box.Items.Add(MAP_KEEP);
                    foreach (CVal v in fn.vals) box.Items.Add(v.name);
                    row.Cells.RemoveAt(1); row.Cells.Insert(1, box);
                    box.Value = havePend ? pend.name : MAP_KEEP;
                    box.ReadOnly = !ready;
                }
                rows.Add(row);
            }
            // All rows are added in one AddRange call, which is why funBuilding must cover this
            // line too.
            if (rows.Count > 0) gridFun.Rows.AddRange(rows.ToArray());
        } catch (Exception ex) { FLog("[ФУНКЦИИ] RefreshFunList: " + ex); }
        finally { funBuilding = false; UpdateFunPending(); }
    }

    // правка ячейки «значение»: выбранный вариант ставится в очередь записи (mapPending)
    private void FunCellChanged(object s, DataGridViewCellEventArgs e) {
        // Ignores events fired while RefreshFunList is filling the grid, so building the rows
        // never queues edits.
        if (funBuilding) return;                              // программная перестройка строк
        // Only column 1, the editor, can queue a change; header rows (index below 0) are ignored.
        if (e.RowIndex < 0 || e.ColumnIndex != 1) return;
        DataGridViewRow row = gridFun.Rows[e.RowIndex];
        CFn fn = row.Tag as CFn;
        if (fn == null) return;
        DataGridViewCell cell = row.Cells[1];
        byte[] buf = null;
        // buf stays null when the block is unread, and ready then guards every access to it.
        bool ready = fn.blk != null && mapBlockCur.TryGetValue(fn.blk, out buf);
        int off = (fn.blk != null) ? fn.addr - fn.blk.bas : -1;
        if (cell is DataGridViewCheckBoxCell) {                       // тип 0 — двухпозиционный
            bool chk = cell.Value is bool && (bool)cell.Value;
            CVal pick = null;
            // Takes the first value whose masked part is zero or non-zero to match the tick state.
            foreach (CVal v in fn.vals) if ((v.masked != 0) == chk) { pick = v; break; }
            bool curOn = ready && off >= 0 && off < buf.Length && (buf[off] & fn.mask) != 0;
            // Ticking back to the state already in the module, or having no matching value,
            // removes the pending edit instead of queueing a no-op; an unread block counts as off.
            if (pick == null || chk == curOn) mapPending.Remove(fn);
            else mapPending[fn] = pick;
        } else {                                                      // выпадающий список значений
            string sel = cell.Value as string;
            // Empty, MAP_KEEP or MAP_OTHER mean no write for this function.
            if (string.IsNullOrEmpty(sel) || sel == MAP_KEEP || sel == MAP_OTHER) { mapPending.Remove(fn); }
            else {
                CVal pick = null;
                foreach (CVal v in fn.vals) if (v.name == sel) { pick = v; break; }
                // Values are matched by display name, so the first value with that name wins if
                // names repeat.
                if (pick != null) mapPending[fn] = pick; else mapPending.Remove(fn);
            }
        }
        UpdateFunPending();
    }

    // что изменится при записи — по строкам, с текущего байта на новый
    private string FunDryText() {
        // Collects each block touched by a pending edit once and sorts by base address, so the
        // preview lists blocks in address order.
        List<CBlk> blocks = new List<CBlk>();
        foreach (KeyValuePair<CFn, CVal> kv in mapPending)
            if (kv.Key.blk != null && !blocks.Contains(kv.Key.blk)) blocks.Add(kv.Key.blk);
        blocks.Sort(delegate(CBlk a, CBlk b) { return a.bas.CompareTo(b.bas); });
        StringBuilder sb = new StringBuilder(
            "ПРЕДПРОСМОТР — что изменится при записи (сейчас НИЧЕГО не пишется; " +
            "реальная запись: бэкап + проверка + откат, только при ≥13 В):\r\n\r\n");
        foreach (CBlk b in blocks) {
            byte[] cur;
            // An edit whose block was never read cannot be previewed and only gets a note.
            if (!mapBlockCur.TryGetValue(b, out cur)) {
                sb.AppendLine("== " + b.name + " == (блок не прочитан — нажмите СЧИТАТЬ)\r\n");
                continue;
            }
            // Edits go into a clone, so several edits in the same block build on each other while
            // cur still holds the bytes read for the "было" line.
            byte[] after = (byte[])cur.Clone();
            sb.AppendLine("== " + b.name + " @" + b.bas.ToString("X") + " ==");
            foreach (KeyValuePair<CFn, CVal> kv in mapPending) {
                if (kv.Key.blk != b) continue;
                CFn fn = kv.Key;
                int off = fn.addr - b.bas;
                int n = (fn.len <= 1) ? 1 : fn.len;
                // Edits that fall outside the read buffer are left out of the preview without a
                // message.
                if (off < 0 || off + n > after.Length) continue;
                // The old value is decoded before ApplyMapEdit changes the clone.
                string was = DecodeCur(fn, cur, off);              // старое значение — как в строке
                ApplyMapEdit(after, off, fn, kv.Value);
                string label = (fn.desc != null && fn.desc.Length > 0 && fn.desc != fn.cat) ? fn.desc : fn.name;
                sb.AppendLine("   " + label + " :  " + was + "  ->  " + kv.Value.name);
            }
            sb.AppendLine("   было:   " + Hex(cur));
            sb.AppendLine("   станет: " + Hex(after));
            sb.AppendLine();
        }
        return sb.ToString();
    }

    private void ShowFunDryRun() {
        // With nothing pending only the status line is updated and no dialog opens.
        if (mapPending.Count == 0) { SetFunStatus("Нет изменений — нечего показывать."); return; }
        // The using block disposes the dialog and its text box once ShowDialog returns.
        using (Form f = new Form()) {
            f.AutoScaleMode = AutoScaleMode.Dpi;
            f.AutoScaleDimensions = new SizeF(96f, 96f);
            f.Text = "Предпросмотр изменений (без записи)";
            f.StartPosition = FormStartPosition.CenterParent;
            f.Width = 760; f.Height = 520;
            f.BackColor = th.Bg; f.ForeColor = th.Text;
            TextBox tb = new TextBox();
            tb.Multiline = true; tb.ReadOnly = true;
            tb.ScrollBars = ScrollBars.Both; tb.WordWrap = false;
            tb.Dock = DockStyle.Fill;
            tb.BackColor = th.Field; tb.ForeColor = th.FieldText;
            tb.BorderStyle = BorderStyle.FixedSingle;
            tb.Font = new Font("Consolas", 9.5f);
            tb.Text = FunDryText();
            f.Controls.Add(tb);
            // Any exception from showing the dialog is swallowed, so a failed preview never stops
            // the main form.
            try { f.ShowDialog(this); } catch { }
        }
    }

    // ---------- вкладка «Кодировка» ----------
    private void BuildCodeTab(TabPage t) {
        // Seven rows: warning, module bar, hex label, hex box, restore heading, restore buttons,
        // file label; only row 3 (the hex box) takes the spare height.
        TableLayoutPanel lay = new TableLayoutPanel();
        lay.Dock = DockStyle.Fill; lay.ColumnCount = 1; lay.RowCount = 7;
        lay.Padding = new Padding(16); lay.BackColor = th.Bg;
        lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        Label caution = new Label();
        caution.Dock = DockStyle.Top; caution.AutoSize = true;
        caution.ForeColor = th.InfoText; caution.BackColor = th.InfoBg;
        caution.Font = new Font(Fx.UI, 9f);
        caution.Padding = new Padding(12, 8, 12, 8);
        caution.Text = "Запись в блок: сначала авто-бэкап текущей кодировки, затем проверка чтением и авто-откат при несовпадении.\n" +
                       "Писать только при напряжении >=13В (зарядное или заведённый двигатель).";
        // Tags such as "warnbox" and "dim" mark controls that the theme code recolours.
        caution.Tag = "warnbox";  // покраска под текущую тему
        lay.Controls.Add(caution, 0, 0);

        FlowLayoutPanel bar = new FlowLayoutPanel();
        bar.Dock = DockStyle.Top; bar.AutoSize = true; bar.BackColor = th.Bg;
        bar.Margin = new Padding(0, 10, 0, 0);
        Label lm = new Label();
        lm.Text = "Блок:"; lm.AutoSize = true; lm.Margin = new Padding(0, 10, 6, 0);
        lm.Tag = "dim";  // покраска под тему
        bar.Controls.Add(lm);
        cmbCodeMod = new ComboBox();
        cmbCodeMod.Width = 300; cmbCodeMod.DropDownStyle = ComboBoxStyle.DropDownList;
        cmbCodeMod.FlatStyle = FlatStyle.Flat; cmbCodeMod.Font = new Font(Fx.UI, 10f);
        cmbCodeMod.BackColor = th.Field; cmbCodeMod.ForeColor = th.FieldText;
        // Only MODS entries whose third element is true are offered; the first element is the text
        // shown.
        foreach (object[] mm in MODS)
            if ((bool)mm[2]) cmbCodeMod.Items.Add((string)mm[0]);
        if (cmbCodeMod.Items.Count > 0) cmbCodeMod.SelectedIndex = 0;
        bar.Controls.Add(cmbCodeMod);
        btnCodeRead = Mk("ПРОЧИТАТЬ КОДИРОВКУ", CAccent, 36);
        btnCodeRead.Width = 220; btnCodeRead.Margin = new Padding(12, 0, 0, 0);
        btnCodeRead.Click += delegate { StartCodeRead(); };
        bar.Controls.Add(btnCodeRead);
        btnCodeMap = MkOutline("Карта функций…", 36);
        btnCodeMap.Width = 180; btnCodeMap.Margin = new Padding(12, 0, 0, 0);
        btnCodeMap.Click += delegate { PickCodeMap(); };
        bar.Controls.Add(btnCodeMap);
        lblCodeMap = new Label();
        lblCodeMap.Text = "карта не загружена"; lblCodeMap.AutoSize = true;
        lblCodeMap.Margin = new Padding(12, 10, 0, 0);
        lblCodeMap.Tag = "dim";
        bar.Controls.Add(lblCodeMap);
        lay.Controls.Add(bar, 0, 1);

        Label lr = new Label();
        lr.Text = "Текущая кодировка (HEX)"; lr.AutoSize = true; lr.Margin = new Padding(0, 10, 0, 3);
        lr.Tag = "dim";
        lay.Controls.Add(lr, 0, 2);
        txtHex = new TextBox();
        txtHex.Dock = DockStyle.Fill; txtHex.Multiline = true; txtHex.ReadOnly = true;
        txtHex.ScrollBars = ScrollBars.Both; txtHex.WordWrap = false;
        txtHex.BackColor = th.Field; txtHex.ForeColor = th.FieldText;
        txtHex.BorderStyle = BorderStyle.FixedSingle;
        txtHex.Font = new Font("Consolas", 10f);
        lay.Controls.Add(txtHex, 0, 3);

        Label lw = new Label();
        lw.Text = "Восстановление (откат из файла)"; lw.AutoSize = true;
        lw.Font = new Font(Fx.UI_SB, 9.5f, FontStyle.Bold); lw.Margin = new Padding(0, 12, 0, 3);
        lay.Controls.Add(lw, 0, 4);

        FlowLayoutPanel row = new FlowLayoutPanel();
        row.Dock = DockStyle.Top; row.AutoSize = true; row.BackColor = th.Bg;
        btnCodePick = MkOutline("Выбрать файл бэкапа…", 36);
        btnCodePick.Width = 230;
        btnCodePick.Click += delegate { PickCodeFile(); };
        btnCodeWrite = Mk("ЗАПИСАТЬ В ПАМЯТЬ", CRed, 36);
        btnCodeWrite.Width = 250; btnCodeWrite.Margin = new Padding(12, 0, 0, 0);
        // The write button stays disabled until PickCodeFile has loaded a backup file.
        btnCodeWrite.Enabled = false;
        // Writing is started through Start with operation 4, not run on the UI thread here.
        btnCodeWrite.Click += delegate { Start(4); };
        btnCompare = new RoundBtn();
        btnCompare.Outline = true; btnCompare.OutlineColor = CAccent;
        btnCompare.Text = "СРАВНИТЬ 2 .COD";
        btnCompare.Font = new Font(Fx.UI, 9.5f, FontStyle.Bold);
        btnCompare.Height = 36; btnCompare.Width = 170;
        btnCompare.Cursor = Cursors.Hand; btnCompare.Margin = new Padding(12, 0, 0, 0);
        btnCompare.Click += delegate { CompareTwoCodFiles(); };
        row.Controls.Add(btnCodePick);
        row.Controls.Add(btnCodeWrite);
        row.Controls.Add(btnCompare);
        lay.Controls.Add(row, 0, 5);

        lblCodeFile = new Label();
        lblCodeFile.Dock = DockStyle.Fill; lblCodeFile.AutoSize = true;
        lblCodeFile.Text = "Файл не выбран.";
        lblCodeFile.Tag = "dim";
        lay.Controls.Add(lblCodeFile, 0, 6);

        t.Controls.Add(lay);
    }

    private void StartCodeRead() {
        // A read is refused while another operation runs, and nothing happens if SgbdOf finds no
        // module for the selected text.
        if (busy) return;
        codeReadSgbd = SgbdOf(cmbCodeMod.Text);
        if (codeReadSgbd == null) return;
        codeReadFriendly = cmbCodeMod.Text;
        busy = true;
        Ui(delegate() { btnCodeRead.Enabled = false; btnCodeRead.Text = "ЧИТАЮ..."; txtHex.Clear(); });
        // Only sets op to 3; busy stays true until DoCodeRead or DoLampRead calls EndBusy.
        op = 3;
    }

    private void PickCodeFile() {
        using (OpenFileDialog ofd = new OpenFileDialog()) {
            ofd.InitialDirectory = CodeRoot();
            ofd.Filter = "Coding backup (*.cod)|*.cod|All|*.*";
            if (ofd.ShowDialog(this) == DialogResult.OK) {
                codeWriteFile = ofd.FileName;
                // The SGBD, VIN and TIME fields from the file header are shown so the user can
                // check the file before writing.
                Meta m = ParseCod(codeWriteFile);
                lblCodeFile.Text = "Файл: " + Path.GetFileName(codeWriteFile) +
                    "\nБлок: " + m.Get("SGBD") + "   VIN: " + m.Get("VIN") + "   снято: " + m.Get("TIME");
                // Enabled only when no operation is running at the moment of picking.
                btnCodeWrite.Enabled = !busy;
            }
        }
    }

    // ---------- C_C_LESEN / C_C_SCHREIBEN ----------
    // конверт: [0..3] = 01 01 01 01, длина данных LE @13..14, адрес LE32 @17..20,
    // данные с байта 21 (для чтения — заполнитель FF), сразу после данных стоп 03.
    private byte[] BuildCBuf(int addr, int count, byte[] data) {
        // The buffer is count plus 22 bytes: a 21-byte header, the data, and one stop byte. For
        // addr 0x3400 and count 16 it is 38 bytes, with b[13]=0x10, b[14]=0, b[17]=0x00,
        // b[18]=0x34, data in 21..36 and 0x03 at 37.
        byte[] b = new byte[22 + count];
        b[0] = 0x01; b[1] = 0x01; b[2] = 0x01; b[3] = 0x01;
        b[13] = (byte)(count & 0xFF); b[14] = (byte)((count >> 8) & 0xFF);
        b[17] = (byte)(addr & 0xFF);
        b[18] = (byte)((addr >> 8) & 0xFF);
        b[19] = (byte)((addr >> 16) & 0xFF);
        b[20] = (byte)((addr >> 24) & 0xFF);
        // A data array shorter than count leaves the remaining data bytes at zero.
        if (data != null) Array.Copy(data, 0, b, 21, Math.Min(count, data.Length));
        else for (int i = 0; i < count; i++) b[21 + i] = 0xFF; // плейсхолдер чтения
        b[21 + count] = 0x03; // стоп
        return b;
    }

    // чтение диапазона кодировки через C_C_LESEN: берётся первый бинарный результат с CODIER в имени;
    // из конверта вырезаются данные (после шапки), без конверта принимается только ответ точной длины.
    private byte[] ReadCodingRange(string sgbd, int addr, int count) {
        // Reads send a data area filled with FF, as built by BuildCBuf with null data.
        byte[] buf = BuildCBuf(addr, count, null);
        try {
            API.apiJobData(sgbd, "C_C_LESEN", buf, buf.Length, "");
            // Polls every 5 ms while the job runs, giving up after 3000 polls (about 15 s); a job
            // still running then fails the state check below.
            int w0 = 0;
            while (API.apiState() == 0 && w0++ < 3000) Thread.Sleep(5);
        } catch (Exception ex) { FLog("ReadCodingRange искл: " + ex.Message); return null; }
        // State 1 is the only one accepted; anything else is logged with the error text and
        // JOB_STATUS.
        if (API.apiState() != 1) {
            FLog("C_C_LESEN(@" + addr.ToString("X") + ") state=" + API.apiState() + " err=" + SafeErr()
                + " JOB_STATUS=" + (Set0Text("JOB_STATUS") ?? "?"));
            return null;
        }
        StringBuilder trace = new StringBuilder("C_C_LESEN ok @" + addr.ToString("X") + " результаты: ");
        byte[] cand = null;
        ushort nS;
        API.apiResultSets(out nS);
        // Walks every result set and every result, logs the names and binary lengths, and keeps a
        // copy of the first binary result with CODIER in its name.
        for (ushort rs = 0; rs <= nS; rs++) {
            ushort cnt;
            if (!API.apiResultNumber(out cnt, rs)) continue;
            for (ushort i = 1; i <= cnt; i++) {
                string nm = null;
                if (!API.apiResultName(out nm, i, rs)) continue;
                int blen = 0;
                try {
                    byte[] arr; ushort al;
                    if (API.apiResultBinary(out arr, out al, nm, rs) && al > 0) {
                        blen = al;
                        if (cand == null && nm.ToUpper().Contains("CODIER")) { cand = new byte[al]; Array.Copy(arr, cand, al); }
                    }
                } catch {}
                trace.Append(nm + (blen > 0 ? "[bin" + blen + "]" : "") + " ");
            }
        }
        FLog(trace.ToString());
        // A full envelope gives exactly count bytes from offset 21; for count 16 any answer of 38
        // bytes or more qualifies.
        if (cand != null && cand.Length >= 22 + count) {
            byte[] pay = new byte[count]; Array.Copy(cand, 21, pay, 0, count); return pay;        // шапка→payload
        }
        // An answer exactly count bytes long is taken as data without an envelope.
        if (cand != null && cand.Length == count) return cand;                                    // уже чистый payload
        if (cand != null && cand.Length >= 22) {
            // короткий ответ (блок короче запрошенного): берём payload как есть, но ЧЕСТНО в лог
            int avail = cand.Length - 22;
            byte[] pay = new byte[avail]; Array.Copy(cand, 21, pay, 0, avail);
            FLog("C_C_LESEN(@" + addr.ToString("X") + ") короткий ответ: ожидалось " + count + ", получено " + avail + " байт данных");
            return pay;
        }
        // Answers shorter than 22 bytes and not exactly count long are dropped, because header
        // bytes could not be told apart from data.
        if (cand != null) {
            FLog("C_C_LESEN(@" + addr.ToString("X") + ") ответ " + cand.Length + " байт не похож на конверт — отбрасываю (нельзя путать шапку с данными)");
        }
        return null;
    }

    // задание записи кодировки: "C_C_SCHREIBEN", если есть; иначе "C_C_AUFTRAG"; нет ни того, ни другого — null.
    // Результат по модулю кэшируется; без списка заданий пробуем C_C_SCHREIBEN.
    private string CodingWriteJob(string sgbd) {
        string hit;
        // Cached per module, including null, which marks a module with no write job.
        if (cwJobCache.TryGetValue(sgbd, out hit)) return hit;
        try {
            List<string> names = ListJobsOf(sgbd);
            // Only a non-empty job list is cached; an empty list or an exception returns
            // C_C_SCHREIBEN uncached, so the next call asks again.
            if (names.Count > 0) {
                bool hasW = names.Exists(delegate(string x) { return x.Equals("C_C_SCHREIBEN", StringComparison.OrdinalIgnoreCase); });
                bool hasAuf = names.Exists(delegate(string x) { return x.Equals("C_C_AUFTRAG", StringComparison.OrdinalIgnoreCase); });
                hit = hasW ? "C_C_SCHREIBEN" : (hasAuf ? "C_C_AUFTRAG" : null);
                cwJobCache[sgbd] = hit;
                return hit;
            }
        } catch {}
        return "C_C_SCHREIBEN";                                // без списка — пытаемся наобум
    }

    private bool WriteCodingRange(string sgbd, int addr, byte[] data) {
        string job = CodingWriteJob(sgbd);
        if (job == null) { FLog("у " + sgbd + " нет задания записи кодировки (ни C_C_SCHREIBEN, ни C_C_AUFTRAG) — запись невозможна"); return false; }
        // Unlike reads, the envelope carries the new bytes, and its length field is data.Length.
        byte[] w = BuildCBuf(addr, data.Length, data);
        try {
            API.apiJobData(sgbd, job, w, w.Length, "");
            // Writes may run 6000 polls of 5 ms, about 30 s, before the state check treats them as
            // failed.
            int w0 = 0;
            while (API.apiState() == 0 && w0++ < 6000) Thread.Sleep(5);  // запись ждём до 30 с
        } catch (Exception ex) { FLog("WriteCodingRange искл: " + ex.Message); return false; }
        if (API.apiState() != 1) { FLog(job + "(@" + addr.ToString("X") + ") state=" + API.apiState() + " err=" + SafeErr()); return false; }
        try {
            string st = Set0Text("JOB_STATUS");
            // A missing or empty JOB_STATUS counts as success; any other text than OKAY (case and
            // spaces ignored) is a failure.
            if (!string.IsNullOrEmpty(st) && !st.Trim().Equals("OKAY", StringComparison.OrdinalIgnoreCase)) {
                FLog(job + "(@" + addr.ToString("X") + ") JOB_STATUS=" + st);
                return false;
            }
        } catch { }
        return true;
    }

    // FRM: контроль ламп = блок 3400 (16 байт)
    private void DoLampRead(string sgbd) {
        Log("[FRM] читаю контроль ламп (блок 3400) ...");
        // The ident job is the connection test; without it nothing is read.
        if (!JobOk(sgbd, "ident")) { Log("  нет связи с FRM — отмена."); EndBusy(); return; }
        byte[] b = ReadCodingRange(sgbd, FRM_LAMP_ADDR, 16);
        // Fewer than 8 bytes cannot cover both lamp-check groups, so the read counts as failed and
        // the results left by C_C_LESEN are dumped for diagnosis.
        if (b == null || b.Length < 8) {
            Log("  не удалось прочитать блок 3400 — собираю диагностику...");
            DumpAllResultValues("после C_C_LESEN");
            Ui(delegate() { txtHex.Text = "Не считалось — см. лог (logs)."; });
            EndBusy();
            return;
        }
        FLog("Блок 3400 (" + b.Length + " байт): " + BitConverter.ToString(b));
        bool cold = false, hot = false;
        // A group counts as on when any of its four bytes is non-zero.
        for (int i = 0; i < 4 && i < b.Length; i++) if (b[i] != 0) cold = true;
        for (int i = 4; i < 8 && i < b.Length; i++) if (b[i] != 0) hot = true;
        string coldHex = BitConverter.ToString(b, 0, Math.Min(4, b.Length));
        // The loops are bounded by b.Length, but the check above guarantees at least 8 bytes here.
        string hotHex = b.Length >= 8 ? BitConverter.ToString(b, 4, 4) : "?";
        string msg = "FRM — КОНТРОЛЬ ЛАМП (блок 3400):\r\n" +
            "  ХОЛОДНЫЕ проверки (байты 0-3): " + (cold ? "ВКЛ" : "выкл") + "   [" + coldHex + "]\r\n" +
            "  ГОРЯЧИЕ проверки (байты 4-7): " + (hot ? "ВКЛ" : "выкл") + "   [" + hotHex + "]\r\n" +
            "  (байты 8-15 = поведение, не трогаем)\r\n\r\n" +
            "Чтобы выключить весь контроль ламп — обнулить байты 0-7.";
        Log(msg);
        Ui(delegate() { txtHex.Text = "Блок 3400, 16 байт:\r\n" + Hex(b) + "\r\n\r\n" + msg; });
        EndBusy();
    }

    private void DoCodeRead() {
        string sgbd = codeReadSgbd;
        Log("[Кодировка] читаю " + sgbd + " ...");
        // карта профиля уже есть → показываем расшифровку по блокам карты
        if (mapFns != null && mapFns.Count > 0) {
            if (!JobOk(sgbd, "ident")) { Log("  нет связи с модулём."); Ui(delegate() { txtHex.Text = "Нет связи с модулём."; }); EndBusy(); return; }
            ShowDecoded(sgbd);
            EndBusy();
            return;
        }
        // Modules whose SGBD name contains FRM go to the lamp-check reader, which ends the busy
        // state itself.
        if (sgbd != null && sgbd.ToUpper().Contains("FRM")) { DoLampRead(sgbd); return; }
        if (!JobOk(sgbd, "C_C_LESEN")) { Log("  C_C_LESEN не прошёл: " + API.apiErrorText()); Ui(delegate() { txtHex.Text = "Не удалось прочитать (нет связи/не поддерживается)."; }); EndBusy(); return; }
        string field;
        // CaptureCoding takes the coding bytes from the results of the C_C_LESEN job just run and
        // names the result field they came from.
        byte[] coding = CaptureCoding(out field);
        // With no coding data, everything useful is logged: all result values, the module's coding
        // jobs and the probes in DiagCoding.
        if (coding == null) {
            Log("  данных кодировки нет — собираю диагностику в лог...");
            DumpAllResultValues("C_C_LESEN значения");
            LogCodingJobs(sgbd);
            DiagCoding(sgbd);
            Ui(delegate() { txtHex.Text = "Кодировка не считалась — диагностика записана в лог (logs)."; });
            EndBusy();
            return;
        }
        string root = CodeRoot();
        // The backup is named VIN (or "novin"), SGBD and local time to the minute, so two reads in
        // the same minute get the same path.
        string path = Path.Combine(root, (vin ?? "novin") + "_" + sgbd + "_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".cod");
        SaveCod(sgbd, codeReadFriendly ?? sgbd, field, coding, path);
        Log("  прочитано " + coding.Length + " байт, поле " + field + " -> сохранено: " + Path.GetFileName(path));
        string hex = Hex(coding);
        // The hex text is built before the UI call so the delegate only sets the text box.
        Ui(delegate() { txtHex.Text = hex; });
        EndBusy();
    }

    // дамп ВСЕХ результатов ВСЕХ наборов в лог — без условий, для анализа
    private void DumpAllResultValues(string tag) {
        ushort rsAll;
        // Sets are walked from 0 to the count inclusive, results from 1; only results readable as
        // text are logged.
        if (!API.apiResultSets(out rsAll)) { FLog(tag + ": apiResultSets=false"); return; }
        string nm = null;
        for (ushort r = 0; r <= rsAll; r++) {
            ushort c;
            if (!API.apiResultNumber(out c, r)) continue;
            StringBuilder sb = new StringBuilder(tag + " набор " + r + ": ");
            for (ushort i = 1; i <= c; i++) {
                string v;
                // A result that cannot be read as text is left out of the line, while its name may
                // still be kept in nm.
                if (API.apiResultName(out nm, i, r) && API.apiResultText(out v, nm, r, "")) sb.Append(nm + "=" + (v ?? "") + "; ");
            }
            FLog(sb.ToString());
        }
    }

    // диагностика в лог: аргументы и результаты C_C_LESEN и пробы альтернативных заданий чтения
    private void DiagCoding(string sgbd) {
        try {
            // _ARGUMENTS and _RESULTS are asked about C_C_LESEN with a 1500 timeout, and each step
            // has its own try so one failure does not stop the rest.
            if (JobOkArg(sgbd, "_ARGUMENTS", "C_C_LESEN", 1500)) DumpAllResultValues("_ARGUMENTS C_C_LESEN"); else FLog("_ARGUMENTS не прошёл");
        } catch (Exception ex) { FLog("_ARGUMENTS искл: " + ex.Message); }
        try {
            if (JobOkArg(sgbd, "_RESULTS", "C_C_LESEN", 1500)) DumpAllResultValues("_RESULTS C_C_LESEN"); else FLog("_RESULTS не прошёл");
        } catch (Exception ex) { FLog("_RESULTS искл: " + ex.Message); }
        string[] probes = { "_CODIERDATEN_3000_LESEN_KOMPLETT_LEAR", "_CODIERDATEN_3400_LESEN_KOMPLETT_LEAR", "_CODIERDATEN_3500_LESEN_KOMPLETT_LEAR", "_CODIERDATEN_PARTIELL_LESEN_LEAR", "CODIERDATEN_BLOCK_LESEN_LEAR" };
        // Each probe job runs with a 2500 timeout; only the size and field of any coding data is
        // logged, and nothing is saved.
        foreach (string j in probes) {
            try {
                if (JobOk(sgbd, j, 2500)) {
                    string f2; byte[] b = CaptureCoding(out f2);
                    FLog("проба " + j + ": " + (b == null ? "бинаря нет" : (b.Length + " байт (" + f2 + ")")));
                } else FLog("проба " + j + ": job не прошёл (" + SafeErr() + ")");
            } catch (Exception ex) { FLog("проба " + j + " искл: " + ex.Message); }
        }
    }
}
