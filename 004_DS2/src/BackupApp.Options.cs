/*
 * Lets the user read and change single coding options of a control unit chosen in the UI, using
 * per-unit "recipes" held in codemap, where each CodeFunc has states and each state is a list of
 * byte offsets with expected values. Reading fetches the unit's coding bytes and shows, for every
 * mapped function, the first state whose bytes all match. Writing copies the coding, patches the
 * chosen state's bytes, saves the original to a .cod file, sends the copy, then reads it back and
 * writes the original again on mismatch. StartOptRead and StartOptWrite only store their inputs
 * (optSgbd, optWriteFunc, optWriteState), set busy and set op; DoOptRead and DoOptWrite use those
 * fields, and each of their return paths calls EndBusy. LearnFromBackups compares two saved
 * backups of one unit and adds their differing bytes to codemap as a two-state function.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Ports;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Rfcomm;
using Windows.Storage.Streams;

internal partial class BackupApp : Form
{
    /// <summary>
    /// Builds the options tab: unit picker and read button on top, a monospaced result list filling
    /// the middle, and status, function/value pickers and write/learn buttons at the bottom; the
    /// unit picker's change handler is attached last, and the first offline listing is then run by
    /// hand.
    /// </summary>
    private void BuildOptTab(TabPage t)
	{
		t.Padding = new Padding(14);
		Panel topPanel = new Panel();
		topPanel.Dock = DockStyle.Top;
		topPanel.Height = 46;
		Label lblOM = new Label();
		lblOM.Text = "Блок:";
		lblOM.AutoSize = true;
		lblOM.Location = new Point(0, 14);
		lblOM.Tag = "dim";
		cmbOptMod = new ComboBox();
		cmbOptMod.Width = 300;
		cmbOptMod.Location = new Point(48, 9);
		cmbOptMod.DropDownStyle = ComboBoxStyle.DropDownList;
		cmbOptMod.FlatStyle = FlatStyle.Flat;
		cmbOptMod.Font = new Font(Fx.UI, 10f);
		cmbOptMod.BackColor = this.th.Field;
		cmbOptMod.ForeColor = this.th.FieldText;
		// Only MODS entries whose third element is true are offered, and the unit name is taken
		// from the first element; with no such entries the picker stays empty and no index is
		// selected.
		object[][] mods = this.MODS;
		for (int i = 0; i < mods.Length; i++)
		{
			object[] item = mods[i];
			if ((bool)item[2])
			{
				cmbOptMod.Items.Add((string)item[0]);
			}
		}
		if (cmbOptMod.Items.Count > 0)
		{
			cmbOptMod.SelectedIndex = 0;
		}
		btnOptRead = Mk(UiText.codingRead, CAccent, 34);
		btnOptRead.Width = 170;
		btnOptRead.Location = new Point(360, 6);
		btnOptRead.Click += delegate
		{
			StartOptRead();
		};
		topPanel.Controls.Add(lblOM);
		topPanel.Controls.Add(cmbOptMod);
		topPanel.Controls.Add(btnOptRead);
		lstOpt = new ListBox();
		lstOpt.Dock = DockStyle.Fill;
		lstOpt.Font = new Font("Consolas", 10.5f);
		lstOpt.BackColor = this.th.Field;
		lstOpt.ForeColor = this.th.FieldText;
		lstOpt.BorderStyle = BorderStyle.FixedSingle;
		lstOpt.IntegralHeight = false;
		Panel bottomPanel = new Panel();
		bottomPanel.Dock = DockStyle.Bottom;
		bottomPanel.Height = 124;
		lblOptStatus = new Label();
		lblOptStatus.Dock = DockStyle.Top;
		lblOptStatus.Height = 24;
		lblOptStatus.Text = "Выберите блок и нажмите «ПРОЧИТАТЬ». Запись — только после чтения.";
		lblOptStatus.AutoEllipsis = true;
		lblOptStatus.Padding = new Padding(0, 4, 0, 0);
		lblOptStatus.Tag = "dim";
		FlowLayoutPanel funcRow = new FlowLayoutPanel();
		funcRow.Dock = DockStyle.Top;
		funcRow.Height = 42;
		funcRow.WrapContents = false;
			Label lblOF = new Label();
			lblOF.Text = "Функция:";
			lblOF.AutoSize = true;
			lblOF.Margin = new Padding(0, 12, 0, 0);
			lblOF.Tag = "dim";
			cmbOptFunc = new ComboBox();
			cmbOptFunc.Width = 280;
			cmbOptFunc.DropDownStyle = ComboBoxStyle.DropDownList;
			cmbOptFunc.FlatStyle = FlatStyle.Flat;
			cmbOptFunc.Font = new Font(Fx.UI, 10f);
			cmbOptFunc.BackColor = this.th.Field;
			cmbOptFunc.ForeColor = this.th.FieldText;
			cmbOptFunc.Margin = new Padding(6, 8, 0, 0);
			// FillOptList sets SelectedIndex to 0 after refilling this box, which fires this
			// handler, so the value list always follows the function list.
			cmbOptFunc.SelectedIndexChanged += delegate
			{
				FillOptVals();
			};
			Label lblOV = new Label();
			lblOV.Text = "Значение:";
			lblOV.AutoSize = true;
			lblOV.Margin = new Padding(16, 12, 0, 0);
			lblOV.Tag = "dim";
			cmbOptVal = new ComboBox();
			cmbOptVal.Width = 170;
			cmbOptVal.DropDownStyle = ComboBoxStyle.DropDownList;
			cmbOptVal.FlatStyle = FlatStyle.Flat;
			cmbOptVal.Font = new Font(Fx.UI, 10f);
			cmbOptVal.BackColor = this.th.Field;
			cmbOptVal.ForeColor = this.th.FieldText;
			cmbOptVal.Margin = new Padding(6, 8, 0, 0);
			funcRow.Controls.Add(lblOF);
			funcRow.Controls.Add(cmbOptFunc);
			funcRow.Controls.Add(lblOV);
			funcRow.Controls.Add(cmbOptVal);
		FlowLayoutPanel buttonRow = new FlowLayoutPanel();
		buttonRow.Dock = DockStyle.Top;
		buttonRow.Height = 48;
		buttonRow.WrapContents = false;
		btnOptWrite = Mk(UiText.writeNow, CRed, 38);
		btnOptWrite.Width = 240;
		btnOptWrite.Click += delegate
		{
			StartOptWrite();
		};
		btnOptLearn = MkOutline("ОБУЧИТЬ ИЗ 2 БЭКАПОВ…", 38);
		btnOptLearn.Width = 250;
		btnOptLearn.Margin = new Padding(12, 0, 0, 0);
		btnOptLearn.Click += delegate
		{
			LearnFromBackups();
		};
		buttonRow.Controls.Add(btnOptWrite);
		buttonRow.Controls.Add(btnOptLearn);
		bottomPanel.Controls.Add(buttonRow);
		// Docked controls are laid out from the last added to the first, so lblOptStatus sits at
		// the top of the panel, then funcRow, then buttonRow; 24 + 42 + 48 = 114 of the panel's
		// 124 pixels.
		bottomPanel.Controls.Add(funcRow);
		bottomPanel.Controls.Add(lblOptStatus);
		Label lblOptWarn = new Label();
		lblOptWarn.Dock = DockStyle.Top;
		lblOptWarn.AutoSize = false;
		lblOptWarn.Height = 48;
		lblOptWarn.ForeColor = this.th.InfoText;
		lblOptWarn.BackColor = this.th.InfoBg;
		lblOptWarn.Font = new Font(Fx.UI, 9f);
		lblOptWarn.Padding = new Padding(12, 6, 12, 6);
		lblOptWarn.Text = "Кодировка опций по «рецептам» (обучение из бэкапов).\nЗапись — с авто-бэкапом, проверкой чтением и откатом. Только при >=13В.";
		lblOptWarn.Tag = "warnbox";
		// Because of the same reverse docking order, the warning box is placed first at the very
		// top, then bottomPanel at the bottom, then topPanel under the warning, and lstOpt, added
		// first, fills what is left.
		t.Controls.Add(lstOpt);
		t.Controls.Add(topPanel);
		t.Controls.Add(bottomPanel);
		t.Controls.Add(lblOptWarn);
		// SelectedIndex was set to 0 before this subscription, so that change did not refresh the
		// list; the explicit call below does the first refresh.
		cmbOptMod.SelectedIndexChanged += delegate
		{
			ShowOptFuncsOffline();
		};
		ShowOptFuncsOffline();
	}
    /// <summary>
    /// Lists the mapped functions for the chosen unit without touching the car, with a placeholder
    /// instead of a value; it passes length 0 to FillOptList and then replaces that method's status
    /// text with its own.
    /// </summary>
    private void ShowOptFuncsOffline()
	{
		// Guards against being called before the list exists.
		if (lstOpt == null)
		{
			return;
		}
		String sgbd = SgbdOf(cmbOptMod.Text);
		List<CodeFunc> mapped = null;
		if (sgbd != null && codemap != null)
		{
			codemap.TryGetValue(sgbd, out mapped);
		}
		List<string> lines = new List<string>();
		List<CodeFunc> funcs = new List<CodeFunc>();
		if (mapped != null)
		{
			foreach (CodeFunc item in mapped)
			{
				// PadR pads labels to 34 characters so that, in the Consolas font, the "=" signs
				// line up in one column.
				lines.Add(PadR(item.label, 34) + " = (нажмите ПРОЧИТАТЬ)" + ((!item.verified) ? "  (не проверено)" : ""));
				funcs.Add(item);
			}
		}
		FillOptList(lines, funcs, 0);
		lblOptStatus.Text = ((funcs.Count == 0) ? "Для этого блока ещё нет функций — обучите через 2 бэкапа (кнопка ниже)." : ("Функций в карте: " + funcs.Count + ". Нажмите «ПРОЧИТАТЬ» — увидите текущие значения с авто."));
	}
    /// <summary>
    /// Ignored while another operation runs; if SgbdOf gives null for the chosen unit nothing
    /// happens and busy is not set.
    /// </summary>
    private void StartOptRead()
	{
		if (busy)
		{
			return;
		}
		optSgbd = SgbdOf(cmbOptMod.Text);
		if (optSgbd != null)
		{
			busy = true;
			Ui(delegate
			{
				btnOptRead.Enabled = false;
				btnOptRead.Text = "ЧИТАЮ...";
				lstOpt.Items.Clear();
			});
			// The read itself is not done here: DoOptRead later picks up optSgbd stored above.
			op = 8;
		}
	}
    /// <summary>
    /// Checks that a function and a value are selected, asks for confirmation when the function is
    /// not marked verified, then stores the pair for DoOptWrite and sets op to 9.
    /// </summary>
    private void StartOptWrite()
	{
		if (busy)
		{
			return;
		}
		int funcIndex = cmbOptFunc.SelectedIndex;
		int valIndex = cmbOptVal.SelectedIndex;
		// Indices are checked against optFuncChoices, which FillOptList fills in the same order as
		// cmbOptFunc, so a combo index is also a list index.
		if (funcIndex < 0 || funcIndex >= optFuncChoices.Count)
		{
			SetOptStatus("Сначала выберите функцию.");
			return;
		}
		CodeFunc codeFunc = optFuncChoices[funcIndex];
		if (valIndex < 0 || valIndex >= codeFunc.states.Count)
		{
			SetOptStatus("Выберите значение.");
		}
		else if (!codeFunc.verified && MessageBox.Show(this, "Функция «" + codeFunc.label + "» помечена как НЕ проверенная.\nЗаписать всё равно? После записи будет автопроверка чтением и откат при несовпадении.", "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
		{
		}
		else
		{
			optWriteFunc = codeFunc;
			optWriteState = codeFunc.states[valIndex];
			busy = true;
			Ui(delegate
			{
				btnOptWrite.Enabled = false;
			});
			op = 9;
		}
	}
    /// <summary>
    /// Routes the text change through Ui so it can be called from the code that runs DoOptRead and
    /// DoOptWrite.
    /// </summary>
    private void SetOptStatus(string s)
	{
		Ui(delegate
		{
			if (lblOptStatus != null)
			{
				lblOptStatus.Text = s;
			}
		});
	}
    /// <summary>
    /// Reads the coding of the unit stored in optSgbd with the C_C_LESEN job, matches every mapped
    /// function against the bytes, and hands the lines to the UI; with no map entry the list shows
    /// the "no functions" placeholder.
    /// </summary>
    private void DoOptRead()
	{
		List<CodeFunc> mapped = null;
		string sgbd = optSgbd;
		Log("[Опции] читаю " + sgbd + " ...");
		if (codemap != null)
		{
			codemap.TryGetValue(sgbd, out mapped);
		}
		// On failure the list keeps the empty state StartOptRead left it in and only the status
		// explains why.
		if (!JobOk(sgbd, "C_C_LESEN"))
		{
			Log("  нет связи/не поддерживается: " + SafeErr());
			SetOptStatus("Не удалось прочитать блок (нет связи).");
			EndBusy();
			return;
		}
		string field;
		// The field name returned alongside the bytes is not used when reading.
		byte[] coding = CaptureCoding(out field);
		if (coding == null)
		{
			Log("  кодировка не считалась (другой формат)");
			SetOptStatus("Кодировка не считалась.");
			EndBusy();
			return;
		}
		List<string> lines = new List<string>();
		List<CodeFunc> funcs = new List<CodeFunc>();
		if (mapped != null)
		{
			foreach (CodeFunc item in mapped)
			{
				lines.Add(PadR(item.label, 34) + " = " + CurrentStateLabel(item, coding) + 
                    (item.verified ? "" : "   (не проверено)"));
				funcs.Add(item);
			}
		}
		// The length is copied to a local so the Ui delegate captures a value, not the array.
		int len = coding.Length;
		Ui(delegate
		{
			FillOptList(lines, funcs, len);
		});
		Log("  прочитано " + len + " байт; функций в карте: " + ((mapped == null) ? 0 : mapped.Count));
		EndBusy();
	}

    /// <summary>
    /// Rebuilds the result list and the function picker together and makes funcs the new
    /// optFuncChoices; this shared list is what StartOptWrite and FillOptVals index into.
    /// </summary>
    private void FillOptList(List<string> lines, List<CodeFunc> funcs, int len)
	{
		lstOpt.Items.Clear();
		if (lines.Count == 0)
		{
			lstOpt.Items.Add("(для этого блока ещё нет функций — нажмите «ОБУЧИТЬ ИЗ 2 БЭКАПОВ»)");
		}
		else
		{
			foreach (string line in lines)
			{
				lstOpt.Items.Add(line);
			}
		}
        optFuncChoices = funcs;
        cmbOptFunc.Items.Clear();
        foreach (CodeFunc func in funcs)
        {
            cmbOptFunc.Items.Add(func.label);
        }
        if (cmbOptFunc.Items.Count > 0)
        {
            cmbOptFunc.SelectedIndex = 0;
        }
        else
        {
            // With no functions the value picker is cleared here, because no SelectedIndexChanged
            // event will do it.
            cmbOptVal.Items.Clear();
        }
		lblOptStatus.Text = "Прочитано " + len + " байт. Функций: " + funcs.Count +
            (
            funcs.Count == 0
            ? "  —  обучите через 2 бэкапа."
            : ""
            );
	}
    /// <summary>
    /// Fills the value picker with the state labels of the selected function, in the order of its
    /// states list, so the value index equals the state index used by StartOptWrite.
    /// </summary>
    private void FillOptVals()
	{
		cmbOptVal.Items.Clear();
		int selectedIndex = cmbOptFunc.SelectedIndex;
		if (selectedIndex >= 0 && selectedIndex < optFuncChoices.Count)
		{
			foreach (OptState state in optFuncChoices[selectedIndex].states)
			{
				cmbOptVal.Items.Add(state.label);
			}
			if (cmbOptVal.Items.Count > 0)
			{
				cmbOptVal.SelectedIndex = 0;
			}
		}
	}
    /// <summary>
    /// Returns the label of the first state whose offsets all hold the expected bytes, or
    /// MAP_OTHER. Example: offs {5, 9}, vals {0x01, 0x00} with cod[5] = 0x01 and cod[9] = 0x02
    /// fails on offset 9; an offset past the end also counts as no match. A state with no offsets
    /// matches at once.
    /// </summary>
    private static string CurrentStateLabel(CodeFunc f, byte[] cod)
	{
		foreach (OptState state in f.states)
		{
			bool match = true;
			for (int i = 0; i < state.offs.Length; i++)
			{
				int off = state.offs[i];
				if (off < 0 || off >= cod.Length || cod[off] != state.vals[i])
				{
					match = false;
					break;
				}
			}
			if (match)
			{
				return state.label;
			}
		}
		return MAP_OTHER;
	}
    /// <summary>
    /// Pads with spaces up to n characters; null counts as empty, and longer strings are returned
    /// unchanged, not cut. Example: "Fog" with n = 5 gives "Fog  ".
    /// </summary>
    private static string PadR(string s, int n)
	{
		if (s == null)
		{
			s = "";
		}
		if (s.Length < n)
		{
            return s + new string(' ', n - s.Length);
		}
		return s;
	}
    /// <summary>
    /// Write sequence: check link, check voltage, read current coding, save it to disk, patch a
    /// copy, confirm with the user, send, wait, check state, read back and compare. The backup
    /// comes before any change, and the unpatched array is kept for RestoreBytes.
    /// </summary>
    private void DoOptWrite()
	{
		CodeFunc codeFunc = optWriteFunc;
		OptState optState = optWriteState;
		if (codeFunc == null || optState == null)
		{
			EndBusy();
			return;
		}
		string sgbd = codeFunc.sgbd;
		Log("=== Запись «" + codeFunc.label + "» -> «" + optState.label + "» в " + sgbd + " ===");
		if (!JobOk(sgbd, "ident"))
		{
			Log("  нет связи с блоком — отмена.");
			EndBusy();
			return;
		}
		double volt = CurrentVolt();
		string vTxt = ((volt < 0.0) ? "?" : volt.ToString("0.0"));
		// A negative voltage means it could not be measured; only a measured value under 13.0
		// blocks outright, an unknown one is left to the user.
		if (volt >= 0.0 && volt < 13.0)
		{
			Log("  напряжение " + vTxt + " В < 13 — ЗАПИСЬ ЗАБЛОКИРОВАНА. Подключите зарядное.");
			EndBusy();
			return;
		}
		if (volt < 0.0 && Ask("Не удалось измерить напряжение этим кабелем.\nУбедитесь, что подключено ЗАРЯДНОЕ устройство (>=13 В) и АКБ заряжен.\nПродолжить запись?", "Напряжение неизвестно") != DialogResult.Yes)
		{
			Log("  отменено (напряжение неизвестно).");
			EndBusy();
			return;
		}
		if (!JobOk(sgbd, "C_C_LESEN"))
		{
			Log("  не удалось прочитать текущую кодировку — отмена.");
			EndBusy();
			return;
		}
		string field;
		byte[] coding = CaptureCoding(out field);
		if (coding == null)
		{
			Log("  кодировка не считалась — отмена.");
			EndBusy();
			return;
		}
		// Example name without a VIN: "novin_<sgbd>_BEFORE_yyyy-MM-dd_HHmm.cod" inside CodeRoot();
		// if SaveCod reports failure nothing is written to the unit.
		var backupName = (vin ?? "novin") + "_" + sgbd + "_BEFORE_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".cod";
		string backupPath = Path.Combine(CodeRoot(), backupName);
		if (!SaveCod(sgbd, sgbd, field, coding, backupPath))
		{
			Log("  ✕ бэкап НЕ ЗАПИСАЛСЯ на диск — запись отменена (без бэкапа не пишем).");
			EndBusy();
			return;
		}
		Log("  бэкап перед записью: " + Path.GetFileName(backupPath));
		// The patch goes into a clone so coding stays the unchanged original used for restoring.
		byte[] patched = (byte[])coding.Clone();
		StringBuilder changes = new StringBuilder();
		for (int i = 0; i < optState.offs.Length; i++)
		{
			int off = optState.offs[i];
			// An out-of-range offset aborts before any write, but after the backup file has
			// already been saved.
			if (off < 0 || off >= patched.Length)
			{
				Log("  смещение " + off + " вне диапазона (" + patched.Length + ") — отмена, ничего не записано.");
				EndBusy();
				return;
			}
			if (patched[off] != optState.vals[i])
			{
				// Records each real change, for example " [12] 00->01"; bytes that already hold
				// the target value are skipped.
				changes.Append(" [" + off + "] " + patched[off].ToString("X2") + "->" + optState.vals[i].ToString("X2"));
				patched[off] = optState.vals[i];
			}
		}
		// If every target byte already matches, nothing is sent.
		if (changes.Length == 0)
		{
			Log("  блок уже в нужном состоянии — запись не требуется.");
			EndBusy();
			return;
		}
		if (Ask("Записать «" + codeFunc.label + "» = «" + optState.label + "» в " + sgbd + "?\nИзменения байтов:" + changes + "\nНапряжение " + vTxt + " В. Бэкап уже сделан.", "Подтверждение записи") != DialogResult.Yes)
		{
			Log("  отменено пользователем.");
			EndBusy();
			return;
		}
		string writeJob = CodingWriteJob(sgbd);
		if (writeJob == null)
		{
			Log("  у " + sgbd + " нет задания записи кодировки — запись отменена.");
			EndBusy();
			return;
		}
		Log("  пишу " + writeJob + " ..." + changes);
		try
		{
			Ediabas.API.apiJobData(sgbd, writeJob, patched, patched.Length, "");
			int polls = 0;
			// Waits while apiState is 0, at most 6000 polls of 5 ms, about 30 seconds plus
			// overhead; after that only state 1 is treated as success.
			while (Ediabas.API.apiState() == 0 && polls++ < 6000)
			{
				Thread.Sleep(5);
			}
		}
		catch (Exception ex)
		{
			Log("  ошибка записи: " + ex.Message + " — ВОССТАНАВЛИВАЮ из бэкапа...");
			RestoreBytes(sgbd, coding);
			EndBusy();
			return;
		}
		if (Ediabas.API.apiState() != 1)
		{
			Log("  ЗАПИСЬ НЕ ПОДТВЕРЖДЕНА: " + SafeErr() + " — ВОССТАНАВЛИВАЮ из бэкапа...");
			RestoreBytes(sgbd, coding);
			EndBusy();
			return;
		}
		// Short pause before the read-back.
		Thread.Sleep(300);
		// If the read-back job fails, no restore is done; the result is only logged.
		if (!JobOk(sgbd, "C_C_LESEN"))
		{
			Log("  не удалось перечитать для проверки (проверьте блок вручную).");
		}
		else
		{
			string field2;
			byte[] readBack = CaptureCoding(out field2);
			// The read-back must have the same length and identical bytes; any difference triggers
			// a restore to the original coding.
			bool same = readBack != null && readBack.Length == patched.Length;
			if (same)
			{
				for (int j = 0; j < patched.Length; j++)
				{
					if (readBack[j] != patched[j])
					{
						same = false;
						break;
					}
				}
			}
			if (same)
			{
				Log("  ✓ ПРОВЕРКА ОК: записано и подтверждено чтением.");
			}
			else
			{
				Log("  (!)ПРОВЕРКА НЕ ПРОШЛА — ВОССТАНАВЛИВАЮ из бэкапа...");
				RestoreBytes(sgbd, coding);
			}
		}
		Log("=== готово ===");
		EndBusy();
	}

	/// <summary>
	/// Sends data with the unit's coding write job, or C_C_SCHREIBEN when CodingWriteJob gives
	/// none, using the same polling as DoOptWrite; the outcome is only logged, so callers cannot
	/// tell whether the restore worked.
	/// </summary>
	private void RestoreBytes(string sgbd, byte[] data)
	{
		string job = CodingWriteJob(sgbd) ?? "C_C_SCHREIBEN";
		try
		{
			Ediabas.API.apiJobData(sgbd, job, data, data.Length, "");
			int polls = 0;
			while ((Ediabas.API.apiState() == 0) && (polls++ < 6000))
			{
				Thread.Sleep(5);
			}
			if (Ediabas.API.apiState() == 1)
				Log("  ✓ откат выполнен, исходная кодировка возвращена.");
			else
				Log("  (!)ОТКАТ НЕ ПОДТВЕРЖДЁН: " + SafeErr());
		}
		catch (Exception ex)
		{
			Log("  ошибка отката: " + ex.Message);
		}
	}

    /// <summary>
    /// Runs directly on the UI thread: asks for a "before" and an "after" backup, checks they
    /// belong to the same unit and are full-coding backups of equal length, asks for names, then
    /// stores one two-state function per run in codemap and saves it.
    /// </summary>
    private void LearnFromBackups()
	{
		if (busy)
		{
			SetOptStatus("Подождите окончания текущей операции.");
			return;
		}
		string beforeFile = PickCod("Выберите бэкап ДО изменения");
		if (beforeFile == null)
		{
			return;
		}
		string afterFile = PickCod("Выберите бэкап ПОСЛЕ изменения");
		if (afterFile == null)
		{
			return;
		}
		Meta beforeMeta = ParseCod(beforeFile);
		Meta afterMeta = ParseCod(afterFile);
		string beforeSgbd = beforeMeta.Get("SGBD");
		string afterSgbd = afterMeta.Get("SGBD");
		// An empty SGBD in the first file is rejected, and unit names are compared ignoring case.
		if (beforeSgbd.Length == 0 || !string.Equals(beforeSgbd, afterSgbd, StringComparison.OrdinalIgnoreCase))
		{
			MessageBox.Show(this, "Бэкапы от разных блоков (" + beforeSgbd + " и " + afterSgbd + ").", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			return;
		}
		// Backups whose FIELD starts with "MAP@" are rejected because their offsets would not
		// match the full coding that reads and writes use.
		if (beforeMeta.Get("FIELD").StartsWith("MAP@", StringComparison.OrdinalIgnoreCase) || afterMeta.Get("FIELD").StartsWith("MAP@", StringComparison.OrdinalIgnoreCase))
		{
			MessageBox.Show(this, "Это блочные бэкапы РЕДАКТОРА (MAP@...) — их смещения не совпадают с полной кодировкой.\nДля обучения используйте бэкапы, снятые кнопкой «СЧИТАТЬ КОДИРОВКУ» (полная кодировка блока).", "Неподходящие файлы", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return;
		}
		byte[] before;
		byte[] after;
		// Any exception from FromHex, such as malformed hex, ends learning with an error box.
		try
		{
			before = FromHex(beforeMeta.Get("HEX"));
			after = FromHex(afterMeta.Get("HEX"));
		}
		catch
		{
			MessageBox.Show(this, "Не удалось прочитать данные из файлов.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			return;
		}
		if (before.Length != after.Length)
		{
			MessageBox.Show(this, "Разная длина кодировки (" + before.Length + " и " + after.Length + ").", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			return;
		}
		// Each differing byte becomes part of both states. Example: before[3] = 0x00 and after[3]
		// = 0x08 give a "before" state {3: 00} and an "after" state {3: 08}.
		List<int> diffOffs = new List<int>();
		for (int i = 0; i < before.Length; i++)
		{
			if (before[i] != after[i])
			{
				diffOffs.Add(i);
			}
		}
		if (diffOffs.Count == 0)
		{
			MessageBox.Show(this, "Файлы одинаковые — изменений не найдено.", "Обучение", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}
		StringBuilder changes = new StringBuilder();
		foreach (int item in diffOffs)
		{
			changes.Append("[" + item + "] " + before[item].ToString("X2") + "->" + after[item].ToString("X2") + "  ");
		}
		// A cancelled or empty function name stops learning; for the state labels only cancel
		// stops, and empty labels get default names further down.
		string funcName = Prompt("Что меняли? (название функции)", "");
		if (string.IsNullOrEmpty(funcName))
		{
			return;
		}
		string beforeLabel = Prompt("Подпись состояния ДО (напр. ВКЛ)", "как было");
		if (beforeLabel == null)
		{
			return;
		}
		string afterLabel = Prompt("Подпись состояния ПОСЛЕ (напр. ВЫКЛ)", "как стало");
		if (afterLabel == null)
		{
			return;
		}
		// Every '|' is replaced with '/' so the stored name and labels contain no '|' characters.
		funcName = funcName.Replace('|', '/').Trim();
		beforeLabel = beforeLabel.Replace('|', '/').Trim();
		afterLabel = afterLabel.Replace('|', '/').Trim();
		if (beforeLabel.Length == 0)
		{
			beforeLabel = "состояние1";
		}
		if (afterLabel.Length == 0)
		{
			afterLabel = "состояние2";
		}
		CodeFunc codeFunc = new CodeFunc();
		codeFunc.sgbd = beforeSgbd.ToUpperInvariant();
		codeFunc.key = Translit(funcName);
		codeFunc.label = funcName;
		// Learned functions are marked verified, so StartOptWrite will not ask for extra
		// confirmation for them.
		codeFunc.verified = true;
		codeFunc.note = "learned " + DateTime.Now.ToString("yyyy-MM-dd");
		OptState beforeState = new OptState();
		beforeState.label = beforeLabel;
		OptState afterState = new OptState();
		afterState.label = afterLabel;
		List<int> beforeOffs = new List<int>();
		List<byte> beforeVals = new List<byte>();
		List<int> afterOffs = new List<int>();
		List<byte> afterVals = new List<byte>();
		foreach (int off in diffOffs)
		{
			beforeOffs.Add(off);
			beforeVals.Add(before[off]);
			afterOffs.Add(off);
			afterVals.Add(after[off]);
		}
		beforeState.offs = beforeOffs.ToArray();
		beforeState.vals = beforeVals.ToArray();
		afterState.offs = afterOffs.ToArray();
		afterState.vals = afterVals.ToArray();
		codeFunc.states.Add(beforeState);
		codeFunc.states.Add(afterState);
		// A newly created map ignores case in keys; codemap entries are added under the
		// upper-cased unit name.
		if (codemap == null)
		{
			codemap = new Dictionary<string, List<CodeFunc>>(StringComparer.OrdinalIgnoreCase);
		}
		if (!codemap.ContainsKey(codeFunc.sgbd))
		{
			codemap[codeFunc.sgbd] = new List<CodeFunc>();
		}
		// Nothing is deduplicated: learning the same change again adds another function with the
		// same label.
		codemap[codeFunc.sgbd].Add(codeFunc);
		SaveCodeMap();
		Log("[Обучение] добавлена функция «" + funcName + "» для " + codeFunc.sgbd + ": " + changes.ToString());
		MessageBox.Show(this, "Готово! Функция «" + funcName + "» добавлена для " + codeFunc.sgbd + ".\nИзменения: " + changes.ToString() + "\n\nВыберите блок " + codeFunc.sgbd + " и нажмите «ПРОЧИТАТЬ» — функция появится в списке.", "Обучение", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
	}
    /// <summary>
    /// Returns the chosen path, or null when the dialog is cancelled; it starts in CodeRoot(),
    /// where DoOptWrite puts its backups.
    /// </summary>
    private string PickCod(string title)
	{
		using (OpenFileDialog openFileDialog = new OpenFileDialog())
		{
			openFileDialog.Title = title;
			openFileDialog.InitialDirectory = CodeRoot();
			openFileDialog.Filter = "Coding backup (*.cod)|*.cod|Все файлы|*.*";
			if (openFileDialog.ShowDialog(this) != DialogResult.OK)
			{
				return null;
			}
			return openFileDialog.FileName;
		}
	}
    /// <summary>
    /// Keeps ASCII letters and digits, turns spaces into '_' and drops all other characters.
    /// Example: "Fog light 2" gives "Fog_light_2"; a name with only Cyrillic letters leaves nothing
    /// and becomes "func", so keys can repeat.
    /// </summary>
    private static string Translit(string s)
	{
		StringBuilder stringBuilder = new StringBuilder();
		foreach (char c in s)
		{
			if (c < '\u0080' && char.IsLetterOrDigit(c))
			{
				stringBuilder.Append(c);
			}
			else if (c == ' ')
			{
				stringBuilder.Append('_');
			}
		}
		if (stringBuilder.Length == 0)
		{
			stringBuilder.Append("func");
		}
		return stringBuilder.ToString();
	}
    /// <summary>
    /// Shows a small modal themed text prompt; Enter means OK and Esc means Cancel. It returns the
    /// trimmed text, or null when cancelled, which LearnFromBackups uses to tell cancel apart from
    /// empty input.
    /// </summary>
    private string Prompt(string title, string def)
	{
		using (Form form = new Form())
		{
			form.AutoScaleMode = AutoScaleMode.Dpi;
			form.AutoScaleDimensions = new SizeF(96f, 96f);
			form.Text = title;
			form.StartPosition = FormStartPosition.CenterParent;
			form.FormBorderStyle = FormBorderStyle.FixedDialog;
			form.MinimizeBox = false;
			form.MaximizeBox = false;
			form.ClientSize = new Size(400, 100);
			form.BackColor = this.th.Card;
			form.ForeColor = this.th.Text;
			form.ShowInTaskbar = false;
			TextBox textBox = new TextBox();
			textBox.Left = 14;
			textBox.Top = 16;
			textBox.Width = 372;
			textBox.Text = ((def == null) ? "" : def);
			textBox.BackColor = this.th.Field;
			textBox.ForeColor = this.th.FieldText;
			Button okButton = new Button();
			okButton.Text = "OK";
			okButton.DialogResult = DialogResult.OK;
			okButton.Left = 224;
			okButton.Top = 56;
			okButton.Width = 76;
			okButton.Height = 30;
			okButton.FlatStyle = FlatStyle.Flat;
			okButton.BackColor = this.th.Field;
			okButton.ForeColor = this.th.Text;
			Button cancelButton = new Button();
			cancelButton.Text = "Отмена";
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.Left = 308;
			cancelButton.Top = 56;
			cancelButton.Width = 78;
			cancelButton.Height = 30;
			cancelButton.FlatStyle = FlatStyle.Flat;
			cancelButton.BackColor = this.th.Field;
			cancelButton.ForeColor = this.th.Text;
			okButton.FlatAppearance.BorderColor = (cancelButton.FlatAppearance.BorderColor = this.th.Border);
			okButton.FlatAppearance.MouseOverBackColor = (cancelButton.FlatAppearance.MouseOverBackColor = this.th.Hover);
			form.Controls.Add(textBox);
			form.Controls.Add(okButton);
			form.Controls.Add(cancelButton);
			form.AcceptButton = okButton;
			form.CancelButton = cancelButton;
			return (form.ShowDialog(this) == DialogResult.OK) ? textBox.Text.Trim() : null;
		}
	}
    /// <summary>
    /// Builds the map file path under the user's local application data folder; errors while
    /// creating the folder are ignored and the path is returned anyway.
    /// </summary>
    private static string CodeMapFile()
	{
		string fld = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost");
		try
		{
			Directory.CreateDirectory(fld);
		}
		catch
		{
		}
		return Path.Combine(fld, "codemap.txt");
	}
}
