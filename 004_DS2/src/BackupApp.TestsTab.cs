/*
 * Implements the Tests tab, where the user picks a diagnostic module, searches its job list by
 * keyword and runs one job through the Ediabas API. Service and DPF presets, battery registration
 * and the service list only fill the module, the search word and the log, so the user still
 * presses Find and Run. Start* methods run on the UI side: they check busy, confirm with the user,
 * fill the shared testSgbd/testKey/testJob/testArg fields, set busy and then set op. DoFindTests
 * and DoRunTest read those fields, write to the box chosen by _out and end with EndBusy. Each
 * launch and preset is appended as a tab-separated line to the history file.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Ediabas;

internal partial class BackupApp : Form {
 /// <summary>
 /// Caps the history file. Once it has more than 4000 lines, only the newest 2000 are kept. For
 /// example, with 4001 lines the copy starts at index 2001. Any I/O error is ignored, so trimming
 /// never interrupts the caller.
 /// </summary>
 static void TrimHistory() {
  try { string fp = HistoryFile(); if (!File.Exists(fp)) return;
    string[] all = File.ReadAllLines(fp, Encoding.UTF8);
    if (all.Length <= 4000) return;
    string[] keep = new string[2000]; Array.Copy(all, all.Length - 2000, keep, 0, 2000);
    File.WriteAllLines(fp, keep, Encoding.UTF8);
  } catch { }
 }

 /// <summary>
 /// Writes one record of five tab-separated fields: time, VIN, profile, kind and note. A missing
 /// VIN or profile is written as "—" so that the column count stays stable for ShowSessionHistory.
 /// </summary>
 void HistoryAdd(string kind, string note) {
  try {
    string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\t" + (vin != null ? vin : "—") + "\t" + (currentProfile != null ? currentProfile : "—") + "\t" + kind + "\t" + (note != null ? note : "");
    File.AppendAllText(HistoryFile(), line + "\r\n", Encoding.UTF8);
  } catch (Exception ex) { FLog("HistoryAdd искл: " + ex.Message); }
 }

 void ShowSessionHistory() {
  string fp = HistoryFile();
  if (!File.Exists(fp)) { MessageBox.Show(this, "История пуста (файл " + fp + " пока не создан).", "История", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
  try {
    string[] all = File.ReadAllLines(fp, Encoding.UTF8);
    StringBuilder sb = new StringBuilder("ИСТОРИЯ СЕССИЙ  (" + all.Length + " записей)\r\n"); sb.AppendLine(new string('=', 80));
    sb.AppendLine("дата · время         VIN                profile           тип           заметка"); sb.AppendLine(new string('-', 80));
    // Only the newest 200 records are formatted. With 350 lines, for example, start is 150 and the
    // footer reports 200 of 350.
    int start = all.Length > 200 ? all.Length - 200 : 0;
    for (int i = start; i < all.Length; i++) {
      // A line with fewer than five fields cannot be split into columns, so it is printed
      // unchanged instead of being dropped.
      string[] f = all[i].Split('\t'); if (f.Length < 5) { sb.AppendLine(all[i]); continue; }
      sb.Append(f[0].PadRight(20)).Append(f[1].PadRight(20)).Append((f[2] ?? "").Length > 16 ? f[2].Substring(0, 16) : (f[2] ?? "").PadRight(18)).Append(" ").Append(f[3].PadRight(13)).Append(f[4]).AppendLine();
    }
    if (start > 0) sb.AppendLine("\r\n(показано последние 200 записей из " + all.Length + ")");
    ShowText(sb.ToString(), "История сессий");
  } catch (Exception ex) { MessageBox.Show(this, "Не открылось: " + ex.Message, "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error); }
 }

 // === выбор модуля под блоком тестов ===
 // ищет модуль в cmbTestMod, имя которого содержит подстроку hint (без учёта регистра);
 // для D_MOTOR/DME/DDE — запасной поиск блока двигателя.
 bool SelectTestMod(string hint) {
  // Matching is a case-insensitive substring test done by upper-casing both sides. A null or empty
  // hint therefore matches the first item. The second pass runs only for engine hints: it accepts
  // any item whose text mentions the engine, MOTOR, DDE or DME.
  if (cmbTestMod == null) return false;
  string h = (hint ?? "").ToUpper();
  foreach (object it in cmbTestMod.Items) {
    string t = it != null ? it.ToString() : "";
    if (t.ToUpper().Contains(h)) { cmbTestMod.SelectedItem = it; return true; }
  }
  if (h == "D_MOTOR" || h == "DME" || h == "DDE")
    foreach (object it in cmbTestMod.Items) {
      string u = (it != null ? it.ToString() : "").ToUpper();
      if (u.Contains("ДВИГ") || u.Contains("MOTOR") || u.Contains("DDE") || u.Contains("DME")) { cmbTestMod.SelectedItem = it; return true; }
    }
  return false;
 }

 // === «Адаптации / Сервис» — список сервисных функций со ссылками, открывает ТЕСТЫ с пресетом ===
 void OpenSvcFunctions() {
  // Builds a read-only menu in the tests log. Each SvcDefs row supplies the title from d[1], the
  // description from d[4] and the risk code from d[5]. A link is emitted whose target ends with
  // the row id in d[0], which is the same id that PresetSvc looks up.
  if (busy) return;
  Ui(delegate {
    // Clearing the link and style ranges together with the text keeps stale ranges from pointing
    // into the new content.
    ShowPage(2); _out = txtTestLog;
    txtTestLog.Clear(); linkRangesTest.Clear(); styleRangesTest.Clear();
    AppendStyled("АДАПТАЦИИ / СЕРВИС-ФУНКЦИИ · " + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + (vin != null ? " · VIN " + vin : "") + "\r\n", th.FieldText, FontStyle.Bold);
    AppendStyled("(!) Пишут постоянные адаптации/привязки в блок. Только на исправном авто, при >=13 В (зарядное/заведённый мотор). Ответственность на пользователе.\r\n", CErrRed(), FontStyle.Bold);
    AppendStyled("Исключение — пункты с пометкой [только чтение]: они в блок не пишут, зарядное для них не нужно.\r\n", CErrGreen(), FontStyle.Regular);
    AppendStyled("Каждый пункт ниже подставит в ТЕСТЫ нужный блок и подсказку: затем «НАЙТИ» -> выбрать job -> «ЗАПУСТИТЬ».\r\n\r\n", CErrGray(), FontStyle.Italic);
    foreach (string[] d in SvcDefs) {
      AppendLink("» " + d[1], "http://diagnost/svc/" + d[0]);
      // "В" marks high risk and "Ч" marks read-only. Any other code is shown as medium risk in
      // dark orange.
      string sev = d[5] == "В" ? "[риск высокий]" : (d[5] == "Ч" ? "[только чтение]" : "[риск средний]");
      AppendStyled("   " + sev + "\r\n", d[5] == "В" ? CErrRed() : (d[5] == "Ч" ? CErrGreen() : Color.DarkOrange), FontStyle.Italic);
      AppendStyled("      " + d[4] + "\r\n\r\n", CErrGray(), FontStyle.Regular);
    }
    AppendStyled("Нужной функции нет в списке? Она доступна вручную через вкладку ТЕСТЫ (поиск по слову).\r\n", CErrGray(), FontStyle.Italic);
    // Scrolls back to the top so the header and warnings are visible after the long list is
    // appended.
    try { txtTestLog.SelectionStart = 0; txtTestLog.ScrollToCaret(); } catch { }
  });
 }

 /// <summary>
 /// Runs no job. It finds the SvcDefs row by id, asks for confirmation and then only prepares the
 /// Tests tab: d[2] is the module hint, d[3] the search word and d[4] the hint text. An unknown id
 /// returns silently.
 /// </summary>
 void PresetSvc(string id) {
  if (busy) { TLog("Подождите окончания текущей операции."); return; }
  string[] d = null; foreach (string[] x in SvcDefs) if (x[0] == id) { d = x; break; }
  if (d == null) return;
  bool ro = (d[5] == "Ч");
  string risk = d[5] == "В" ? "ВЫСОКИЙ" : (ro ? "низкий (чтение)" : "средний");
  string wr = ro ? "Только чтение, в блок ничего не пишется." : "Пишет адаптацию в блок, нужно >=13 В.";
  if (Ask(d[1] + "\n\n" + d[4] + "\n\nРиск: " + risk + ". " + wr + "\nОткрыть в ТЕСТАХ?" + (ro ? "" : "\nОтветственность на пользователе."), "Сервис-функция — внимание") != DialogResult.Yes) return;
  // High-risk rows need a second, separate confirmation. Declining either dialog leaves the tab
  // untouched.
  if (d[5] == "В" && Ask("ВЫСОКИЙ риск: «" + d[1] + "».\nНеверное выполнение может привести к незапуску двигателя / рывкам.\nПонимаете риск и берёте ответственность на себя?", "Подтвердите ВЫСОКИЙ риск") != DialogResult.Yes) return;
  ShowPage(2); _out = txtTestLog;
  // If no module matches d[2], the log asks the user to pick the module by hand instead of leaving
  // a wrong block selected.
  bool ok = SelectTestMod(d[2]);
  txtTestKey.Text = d[3];
  TLog("[" + d[1] + "] блок: " + (ok ? cmbTestMod.Text : ("ВЫБЕРИТЕ вручную (" + d[2] + ")")) + ", поиск «" + d[3] + "».");
  TLog(d[4]);
  TLog("Нажмите «НАЙТИ», выберите подходящий job и «ЗАПУСТИТЬ»" + (ro ? " (только чтение, зарядное не нужно)." : " (нужно >=13 В).") + " Точное имя job зависит от кузова/блока.");
  HistoryAdd("preset", "svc " + id);
 }

 // спец-сценарий «Прожиг DPF»: опасный — перед стартом текст с условиями + подтверждение
 void PresetDpfRegen() {
  if (busy) { TLog("Подождите окончания текущей операции."); return; }
  if (Ask("ПРИНУДИТЕЛЬНАЯ РЕГЕНЕРАЦИЯ (ПРОЖИГ) сажевого фильтра.\n\n" + "ТРЕБОВАНИЯ И РИСКИ:\n" + "• двигатель ПРОГРЕТ до рабочей температуры и РАБОТАЕТ;\n" + "• топлива > 1/4 бака;\n" + "• на улице / хорошо проветриваемо — выхлоп ОЧЕНЬ горячий, возможны дым и запах (это нормально);\n" + "• НЕ глушить двигатель до конца процедуры (10–30 мин);\n" + "• авто на стояночном тормозе (или на ходу — по указанию процедуры).\n\n" + "Открыть запуск в ТЕСТАХ?\nВСЯ ОТВЕТСТВЕННОСТЬ НА ПОЛЬЗОВАТЕЛЕ.", "Прожиг DPF — ВНИМАНИЕ") != DialogResult.Yes) return;
  ShowPage(2); _out = txtTestLog;
  // The string must equal the engine entry that BuildTestsTab adds to cmbTestMod. SgbdOfTest later
  // maps that entry to D_MOTOR.
  cmbTestMod.SelectedItem = "Двигатель (D_MOTOR)";
  txtTestKey.Text = "REGENERATION";
  TLog("[Прожиг DPF] блок «Двигатель (D_MOTOR)», поиск «REGENERATION». Нажмите «НАЙТИ», выберите job регенерации");
  TLog("(обычно STEUERN_REGENERATION_CSF / STEUERN_..._REGENERATION) и «ЗАПУСТИТЬ». Двигатель должен быть прогрет и работать.");
  TLog("Процедура 10–30 мин, выхлоп горячий. Контролируйте по «Сажевому»: перепад давления должен снизиться, масса сажи упасть.");
  HistoryAdd("preset", "dpf regen");
 }

 // ячейка компактного ряда: без якорей, отступ справа rightGap
 void ExCell(TableLayoutPanel row, Control c, int rightGap) {
  // With Anchor set to None, the control keeps its own size and is centred in its auto-sized cell.
  // The right margin is the only spacing between neighbouring controls in the compact row.
  c.Anchor = AnchorStyles.None;
  c.Margin = new Padding(0, 0, rightGap, 0);
  row.Controls.Add(c);
 }

 // === «ЭКСПЕРТ» Тестов: найти функции (STEUERN…) в блоке по подстроке и запустить одну ===
 void BuildTestsTab(Panel t) {
  // The layout has five rows: navigation buttons, a warning note, the search-and-run row, the
  // module-restart row and the log. Only the log row takes a percentage, so it fills whatever
  // height the auto-sized rows leave.
  var lay = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(16, 16, 16, 12), BackColor = th.Bg };
  lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 0 ряд кнопок-переходов
  lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 1 заметка
  lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 2 ряд поиска-запуска
  lay.RowStyles.Add(new RowStyle(SizeType.AutoSize));   // 3 ряд «Перезапуск модуля»
  lay.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); // 4 лог

  // верхний ряд переходов: «Активации узлов» и «Сервис-адаптации»
  var ql = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = th.Bg, Margin = new Padding(0, 0, 0, 4) };
  RoundBtn btnActs = Mk(Fx.Ico("🔌", "⚡") + "  АКТИВАЦИИ УЗЛОВ", CAccent, 40); btnActs.Width = 240; btnActs.Margin = new Padding(0, 0, 12, 0);
  btnActs.Click += (s, e) => OpenActivations();
  RoundBtn btnSvc = new RoundBtn { Outline = true, OutlineColor = CAccent, Text = Fx.Ico("🛠", "⚒") + "  СЕРВИС-АДАПТАЦИИ", Font = new Font(Fx.UI, 10.5f, FontStyle.Bold), Height = 40, Width = 250, Cursor = Cursors.Hand };
  btnSvc.Click += (s, e) => OpenSvcFunctions();
  ql.Controls.Add(btnActs); ql.Controls.Add(btnSvc);
  lay.Controls.Add(ql, 0, 0);

  Label note = new Label { Dock = DockStyle.Top, AutoSize = true, ForeColor = th.InfoText, BackColor = th.InfoBg, Font = new Font(Fx.UI, 9f), Padding = new Padding(12, 8, 12, 8),
    Text = "Ручной запуск job: STATUS_* — только читают; STEUERN_* / активации — двигают механизмы и ПИШУТ в блок (делайте при >=13В и понимании).\n" +
           "Кнопки сверху: «Активации узлов» (тест механизмов) и «Сервис-адаптации» (сброс адаптаций, EWS, форсунки). Регистрация АКБ — плитка в СЕРВИС, открывает ТЕСТЫ с пресетом." };
  note.Tag = "warnbox"; lay.Controls.Add(note, 0, 1);

  TableLayoutPanel row = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 9, RowCount = 1, BackColor = th.Bg, Margin = new Padding(0, 10, 0, 0) };   // компактный ряд: 9 колонок, всё сдвинуто влево
  // With nine auto-sized columns and no fill column, the whole row stays packed to the left.
  for (int ci = 0; ci < 9; ci++) row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));   // каждая колонка по содержимому
  row.RowStyles.Add(new RowStyle(SizeType.AutoSize));
  Label lblMod = new Label { Text = "Блок:", AutoSize = true, Font = new Font(Fx.UI_SB, 9.5f, FontStyle.Bold) }; lblMod.Tag = "dim";
  cmbTestMod = new ComboBox { Width = 200, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = new Font(Fx.UI, 9.5f), BackColor = th.Field, ForeColor = th.FieldText };
  // The list is MODS names plus one extra engine entry. SgbdOfTest handles that entry separately
  // because it does not go through SgbdOf.
  foreach (object[] m in MODS) cmbTestMod.Items.Add((string)m[0]);
  cmbTestMod.Items.Add("Двигатель (D_MOTOR)");
  if (cmbTestMod.Items.Count > 0) cmbTestMod.SelectedIndex = 0;
  Label lblKey = new Label { Text = "поиск:", AutoSize = true }; lblKey.Tag = "dim";
  txtTestKey = new TextBox { Width = 95, Font = new Font(Fx.UI, 9.5f), BackColor = th.Field, ForeColor = th.FieldText, BorderStyle = BorderStyle.FixedSingle };
  btnFindTests = Mk(Fx.Ico(Fx.IC_SEARCH, Fx.IC_SEARCH_FB) + " НАЙТИ", CAccent, 30); btnFindTests.Width = 92;
  btnFindTests.Click += (s, e) => StartFindTests();
  cmbFoundJobs = new ComboBox { Width = 210, DropDownStyle = ComboBoxStyle.DropDownList, FlatStyle = FlatStyle.Flat, Font = new Font("Consolas", 9f), BackColor = th.Field, ForeColor = th.FieldText };
  Label lblArg = new Label { Text = "параметр:", AutoSize = true }; lblArg.Tag = "dim";
  txtTestArg = new TextBox { Width = 95, Font = new Font(Fx.UI, 9.5f), BackColor = th.Field, ForeColor = th.FieldText, BorderStyle = BorderStyle.FixedSingle };
  btnRunTest = Mk(Fx.Ico(Fx.IC_PLAY, Fx.IC_PLAY_FB) + " ЗАПУСТИТЬ", CRed, 30); btnRunTest.Width = 122;
  btnRunTest.Click += (s, e) => StartRunTest();
  ExCell(row, lblMod, 8); ExCell(row, cmbTestMod, 16);
  ExCell(row, lblKey, 6); ExCell(row, txtTestKey, 8); ExCell(row, btnFindTests, 16);
  ExCell(row, cmbFoundJobs, 16);
  ExCell(row, lblArg, 6); ExCell(row, txtTestArg, 8); ExCell(row, btnRunTest, 0);
  lay.Controls.Add(row, 0, 2);

  // ряд 3: «Перезапуск модуля» (софт-ребут выбранного блока); обычная кнопка-контур
  var stgRow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, BackColor = th.Bg, Margin = new Padding(0, 10, 0, 0) };
  // The button is also stored in btnStgReset so that StartStgReset can disable it and change its
  // text while the restart is pending.
  RoundBtn stgBtn = MkOutline("ПЕРЕЗАПУСТИТЬ МОДУЛЬ", 32); stgBtn.OutlineColor = CRed; stgBtn.Width = 250; stgBtn.Tag = null; btnStgReset = stgBtn;
  stgBtn.Click += (s, e) => StartStgReset();
  Label stgNote = new Label { Text = "— софт-ребут выбранного блока, если «залип»", AutoSize = true, Margin = new Padding(12, 9, 0, 0) }; stgNote.Tag = "dim";
  stgRow.Controls.Add(btnStgReset); stgRow.Controls.Add(stgNote);
  lay.Controls.Add(stgRow, 0, 3);

  // URL detection is off because clickable links in this box are drawn through the link ranges and
  // handled by the mouse click and move handlers attached next.
  txtTestLog = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, ScrollBars = RichTextBoxScrollBars.Vertical, BackColor = th.Field, ForeColor = th.FieldText, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Consolas", 9.5f), DetectUrls = false, Margin = new Padding(0, 10, 0, 0) };
  txtTestLog.MouseClick += TestLogMouseClick; txtTestLog.MouseMove += TestLogMouseMove;
  lay.Controls.Add(WithExportIcon(txtTestLog), 0, 4);   // «Тесты»: поле вывода + своя иконка-выгрузчик
  t.Controls.Add(lay);
 }

 void TLog(string s) {
  FLog("[ТЕСТ] " + s);   // зеркало в файл всегда, даже когда вывод уходил в txtInfo
  // When Out() returns no box, the line still reaches the file log. Off the UI thread, the append
  // is queued with BeginInvoke, so it happens later and in posting order.
  RichTextBox box = Out(); if (box == null) return;
  try {
    if (box.InvokeRequired) box.BeginInvoke((Action)delegate { box.AppendText(s + "\r\n"); });
    else box.AppendText(s + "\r\n");
  } catch { }
 }

 string SgbdOfTest() {
  // The engine entry is recognised by its prefix and mapped straight to D_MOTOR. Every other name
  // goes through SgbdOf, and a null result makes StartFindTests stop before setting busy.
  string nm = cmbTestMod.Text;
  if (nm != null && nm.StartsWith("Двигатель")) return "D_MOTOR";
  return SgbdOf(nm);
 }

 void StartFindTests() {
  if (busy) return;
  testSgbd = SgbdOfTest(); if (testSgbd == null) return;
  // The key is upper-cased once here because DoFindTests compares it against upper-cased job
  // names.
  testKey = (txtTestKey.Text ?? "").Trim().ToUpper();
  // busy is raised before op is set, so no other Start* method can begin in between. The find
  // button stays disabled until EndBusy.
  busy = true; Ui(delegate { btnFindTests.Enabled = false; btnFindTests.Text = "ИЩУ..."; cmbFoundJobs.Items.Clear(); _out = txtTestLog; txtTestLog.Clear(); linkRangesTest.Clear(); styleRangesTest.Clear(); });
  op = 6;
 }
 void StartRunTest() {
  if (busy) return;
  // A run needs a job chosen from the last search, so free text can never be sent as a job name.
  if (cmbFoundJobs.SelectedItem == null) { _out = txtTestLog; TLog("Сначала «Найти», затем выберите функцию из списка."); return; }
  testSgbd = SgbdOfTest();
  testJob = cmbFoundJobs.SelectedItem.ToString();
  testArg = (txtTestArg.Text ?? "").Trim();
  // The confirmation comes before busy is set. Declining leaves no state to undo.
  if (Ask("Запустить «" + testJob + "» в " + testSgbd + "?\nЭто активирует реальный механизм / запишет в блок.", "Подтверждение") != DialogResult.Yes) return;
  busy = true; Ui(delegate { btnRunTest.Enabled = false; _out = txtTestLog; });
  op = 7;
 }

 void DoFindTests() {
  _out = txtTestLog;
  string mod = testSgbd;
  TLog("Поиск в " + mod + (testKey.Length > 0 ? " по слову '" + testKey + "'" : " (тест-функции)") + " ...");
  // Asks the module for its _JOBS list. Failure usually means no cable or module, and the method
  // must still call EndBusy to release busy.
  if (!JobOk(mod, "_JOBS")) { TLog("  не удалось: " + API.apiErrorText() + "  (нужен подключённый кабель)"); EndBusy(); return; }
  ushort rc; API.apiResultSets(out rc);
  // These fragments are used only when the search field is empty, to list likely actuator and
  // procedure jobs. A non-empty key disables them completely.
  string[] patterns = { "STEUERN", "STELL", "AKTIV", "ANSTEU", "STG_", "_TEST", "TEST_", "SCHALT", "STEUER", "RESET", "ABGLEICH", "ANLERN", "KALIBR" };
  List<string> hits = new List<string>();
  for (ushort i = 1; i <= rc; i++) {
    string nm;
    if (!API.apiResultText(out nm, "JOBNAME", i, "")) continue;
    string up = nm.ToUpper();
    // For example, key "BATT" keeps STEUERN_BATT_REGISTRIEREN and nothing that lacks BATT, even if
    // the name starts with STEUERN.
    bool m = (testKey.Length > 0) ? up.Contains(testKey) : false;
    if (!m && testKey.Length == 0) { foreach (string p in patterns) { if (up.Contains(p)) { m = true; break; } } }
    if (m) hits.Add(nm.Trim());
  }
  hits.Sort();
  // The combo box is refilled on the UI thread. The first hit is preselected so that Run works
  // immediately after a search.
  Ui(delegate {
    cmbFoundJobs.Items.Clear();
    foreach (string h in hits) cmbFoundJobs.Items.Add(h);
    if (cmbFoundJobs.Items.Count > 0) cmbFoundJobs.SelectedIndex = 0;
  });
  TLog("  найдено: " + hits.Count + (hits.Count == 0 ? "  (попробуйте другое слово или пустое поле)" : ""));
  EndBusy();
 }

 // job, который ПИШЕТ в блок (запись адаптации/регистрации/процедуры), а НЕ просто читает.
 // Признак «пишет» — по известному набору writer-префиксов и подстрок; ju ожидается в верхнем регистре.
 static bool JobWrites(string ju) {
  // Names are expected in upper case. A writer prefix alone is enough to count as writing.
  bool pref = ju.StartsWith("STEUERN") || ju.StartsWith("STELL") || ju.StartsWith("ANSTEU") || ju.StartsWith("AKTIV");
  bool subs = ju.Contains("ABGLEICH") || ju.Contains("ANLERN") || ju.Contains("RESET") || ju.Contains("PROG") || ju.Contains("SCHREIB") || ju.Contains("REGISTR") || ju.Contains("TAUSCH") || ju.Contains("KALIBR") || ju.Contains("LOESCH") || ju.Contains("INIT") || ju.Contains("LERN") || ju.Contains("ADAPTION") || ju.Contains("ADAPTAT") || ju.Contains("CODIER") || ju.Contains("EWS") || ju.Contains("IMA") || ju.Contains("ENTLUEFT") || ju.Contains("MONTAGE");
  bool w = pref || subs;
  // job, которые по факту только ЧИТАЮТ статус — их в «пишет» НЕ помечаем
  if (w && !(ju.StartsWith("STEUERN") || ju.StartsWith("STELL") || ju.StartsWith("ANSTEU") || ju.StartsWith("AKTIV"))) {
    if (ju.StartsWith("STATUS_") || ju.EndsWith("_LESEN")) w = false;
  }
  return w;
 }

 // запуск сервис-функции из «Сервиса»: SGBD + job + доп. параметр; вывод — именно в txtInfo (блок «Сервис»);
 // предупреждение, если job пишет в блок; затем общий DoRunTest в testSgbd/testJob/testArg
 void StartSvcRun(string sgbd, string job, string arg) {
  // The busy notice goes to txtInfo because this entry point serves the Service block, not the
  // Tests log.
  if (busy) { Ui(delegate { _out = txtInfo; AppendStyled("\r\nЗанято другой операцией — повторите после её окончания.\r\n", Color.DarkOrange, FontStyle.Regular); }); return; }
  bool writes = JobWrites((job ?? "").ToUpper());
  if (Ask("Запустить «" + job + "» в блоке " + sgbd + (string.IsNullOrEmpty(arg) ? "" : " с параметром «" + arg + "»") + "?\n\n" + (writes ? "Это ПИШЕТ в блок (адаптация / регистрация / процедура). Нужно >=13 В: зарядное или заведённый мотор.\nОтветственность на пользователе." : "Job читающий — в блок ничего не пишется."), "Сервисная функция — подтверждение") != DialogResult.Yes) return;
  // пока был открыт диалог, могла начаться другая операция — тогда не стартуем
  if (busy || op != 0) return;
  // testOutInfo makes DoRunTest send its output to txtInfo. DoRunTest clears the flag itself, so
  // only this run is redirected.
  testSgbd = sgbd; testJob = job; testArg = arg ?? ""; testOutInfo = true;
  busy = true;
  // Sets the same op value as StartRunTest, so both entry points share one run path. Only
  // testOutInfo makes them differ.
  Ui(delegate { _out = txtInfo; });
  op = 7;
 }

 void DoRunTest() {                                  // вывод — в txtInfo, если запуск пришёл из «Сервиса»
  // The flag is cleared before anything else, so even an early return leaves the next run writing
  // to the Tests log.
  _out = testOutInfo ? txtInfo : txtTestLog; testOutInfo = false;
  string mod = testSgbd; string job = testJob; string arg = testArg ?? "";
  string ju = (job ?? "").ToUpper();
  bool writes = JobWrites(ju);
  TLog("=== " + mod + " : " + job + (arg.Length > 0 ? " [" + arg + "]" : "") + " ===");
  // ЗАЩИТА ЗАПИСИ при низком напряжении: job пишет в ЭБУ (адаптации, регистрация, ключи).
  // При < 13 В запись блокируется, при неизвестном напряжении — вопрос пользователю. Чтение не трогаем.
  if (writes) {
    // A negative reading means the voltage is unknown. 12.4 V blocks the write; 13.0 V passes; an
    // unknown reading asks the user. Read-only jobs skip the check entirely.
    double v = CurrentVolt();
    string vs = v < 0 ? "?" : v.ToString("0.0");
    if (v >= 0 && v < 13) { TLog("  напряжение " + vs + " В < 13 В — ЗАПИСЬ ЗАБЛОКИРОВАНА. Подключите зарядное."); EndBusy(); return; }
    if (v < 0 && Ask("Не удалось измерить напряжение этим кабелем.\nУбедитесь, что подключено ЗАРЯДНОЕ устройство (>=13 В) и АКБ заряжен.\nПродолжить запись?", "Напряжение неизвестно") != DialogResult.Yes) { TLog("  отменено (напряжение неизвестно)."); EndBusy(); return; }
  }
  try {
    API.apiJob(mod, job, arg, "");
    // Polls apiState every 5 ms while it returns 0, with a cap of 8000 iterations, so the method
    // waits at least about 40 seconds before giving up.
    int tw = 0; while (API.apiState() == 0 && tw < 8000) { Thread.Sleep(5); tw++; }
  } catch (Exception ex) { TLog("  ошибка: " + ex.Message); EndBusy(); return; }
  // Any state other than 1 after the wait counts as failure and the Ediabas error text is logged.
  // This covers both a job that failed and one that did not finish within the cap.
  if (API.apiState() != 1) { TLog("  не выполнено: " + API.apiErrorText()); EndBusy(); return; }
  StringBuilder sb = new StringBuilder();
  DumpResults(sb); TLog(sb.ToString().TrimEnd());
  // The history entry is written only after a successful run and records the module, job and
  // argument, not the results.
  HistoryAdd("testrun", mod + " " + job + (arg.Length > 0 ? " [" + arg + "]" : ""));   // в историю — только факт запуска
  TLog("=== готово ==="); EndBusy();
 }

 // регистрация АКБ: открывает ТЕСТЫ с блоком двигателя и поиском «BATT»
 void PresetBattReg() {
  // Like the other presets, it only fills the module and search word. Finding and running the job
  // stay with the user.
  ShowPage(2); _out = txtTestLog;
  cmbTestMod.SelectedItem = "Двигатель (D_MOTOR)";
  txtTestKey.Text = "BATT";
  TLog("[Регистрация АКБ] блок «Двигатель (D_MOTOR)», поиск «BATT». Нажмите «НАЙТИ», выберите job и «ЗАПУСТИТЬ».");
  TLog("Типовые имена: STEUERN_BATT_REGISTRIEREN / STEUERN_BATTERIE_TAUSCHEN / STEUERN_BATTERIETAUSCH_REGISTRIEREN.");
  TLog("Если у выбранного job есть параметры — в них указывают ёмкость (Ah) и тип (AGM/EFB/свинцово-кислотный). У многих дизелей (M57) параметров НЕТ — просто «ЗАПУСТИТЬ».");
  HistoryAdd("preset", "battery registration");
 }

 // программный перезапуск выбранного блока, если он «залип»
 void StartStgReset() {
  if (busy) return;
  _out = txtTestLog;
  string nm = cmbTestMod.Text;
  // An empty module name means nothing is selected, so no restart is requested.
  if (string.IsNullOrEmpty(nm)) { TLog("Сначала выберите блок в списке «ЭКСПЕРТ»."); return; }
  string sgbd = SgbdOfTest();
  if (Ask("Программный перезапуск модуля «" + nm + "» (" + sgbd + ")?\nМодуль отвалится от диагностики на 3-10 секунд, потом вернётся.\nИспользуйте, когда модуль «залип» (повисла какая-то функция).", "Подтверждение") != DialogResult.Yes) return;
  // Re-checks busy after the modal dialog, because another operation may have started while it was
  // open. Starting then would overwrite testSgbd.
  if (busy || op != 0) { TLog("Занято другой операцией — повторите после её окончания."); return; }
  testSgbd = sgbd;
  busy = true; Ui(delegate { btnStgReset.Enabled = false; btnStgReset.Text = "ПЕРЕЗАПУСК..."; });
  // testSgbd and busy are set before op, so the module is known by the time op changes.
  op = 18;
 }
}
