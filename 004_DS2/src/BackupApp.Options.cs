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
    private void BuildOptTab(TabPage t)
	{
		t.Padding = new Padding(14);
		Panel panel1 = new Panel();
		panel1.Dock = DockStyle.Top;
		panel1.Height = 46;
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
		object[][] mODS = this.MODS;
		for (int i = 0; i < mODS.Length; i++)
		{
			object[] item = mODS[i];
			if ((bool)item[2])
			{
				cmbOptMod.Items.Add((string)item[0]);
			}
		}
		if (cmbOptMod.Items.Count > 0)
		{
			cmbOptMod.SelectedIndex = 0;
		}
		btnOptRead = Mk(RUA.codingRead, CAccent, 34);
		btnOptRead.Width = 170;
		btnOptRead.Location = new Point(360, 6);
		btnOptRead.Click += delegate
		{
			StartOptRead();
		};
		panel1.Controls.Add(lblOM);
		panel1.Controls.Add(cmbOptMod);
		panel1.Controls.Add(btnOptRead);
		lstOpt = new ListBox();
		lstOpt.Dock = DockStyle.Fill;
		lstOpt.Font = new Font("Consolas", 10.5f);
		lstOpt.BackColor = this.th.Field;
		lstOpt.ForeColor = this.th.FieldText;
		lstOpt.BorderStyle = BorderStyle.FixedSingle;
		lstOpt.IntegralHeight = false;
		Panel panel2 = new Panel();
		panel2.Dock = DockStyle.Bottom;
		panel2.Height = 124;
		lblOptStatus = new Label();
		lblOptStatus.Dock = DockStyle.Top;
		lblOptStatus.Height = 24;
		lblOptStatus.Text = "Выберите блок и нажмите «ПРОЧИТАТЬ». Запись — только после чтения.";
		lblOptStatus.AutoEllipsis = true;
		lblOptStatus.Padding = new Padding(0, 4, 0, 0);
		lblOptStatus.Tag = "dim";
		FlowLayoutPanel flowLayoutPanel = new FlowLayoutPanel();
		flowLayoutPanel.Dock = DockStyle.Top;
		flowLayoutPanel.Height = 42;
		flowLayoutPanel.WrapContents = false;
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
			flowLayoutPanel.Controls.Add(lblOF);
			flowLayoutPanel.Controls.Add(cmbOptFunc);
			flowLayoutPanel.Controls.Add(lblOV);
			flowLayoutPanel.Controls.Add(cmbOptVal);
		FlowLayoutPanel flowLayoutPanel2 = new FlowLayoutPanel();
		flowLayoutPanel2.Dock = DockStyle.Top;
		flowLayoutPanel2.Height = 48;
		flowLayoutPanel2.WrapContents = false;
		btnOptWrite = Mk(RUA.writeNow, CRed, 38);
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
		flowLayoutPanel2.Controls.Add(btnOptWrite);
		flowLayoutPanel2.Controls.Add(btnOptLearn);
		panel2.Controls.Add(flowLayoutPanel2);
		panel2.Controls.Add(flowLayoutPanel);
		panel2.Controls.Add(lblOptStatus);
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
		t.Controls.Add(lstOpt);
		t.Controls.Add(panel1);
		t.Controls.Add(panel2);
		t.Controls.Add(lblOptWarn);
		cmbOptMod.SelectedIndexChanged += delegate
		{
			ShowOptFuncsOffline();
		};
		ShowOptFuncsOffline();
	}
    private void ShowOptFuncsOffline()
	{
		if (lstOpt == null)
		{
			return;
		}
		String optSgbd = SgbdOf(cmbOptMod.Text);
		List<CodeFunc> value = null;
		if (optSgbd != null && codemap != null)
		{
			codemap.TryGetValue(optSgbd, out value);
		}
		List<string> list = new List<string>();
		List<CodeFunc> list2 = new List<CodeFunc>();
		if (value != null)
		{
			foreach (CodeFunc item in value)
			{
				list.Add(PadR(item.label, 34) + " = (нажмите ПРОЧИТАТЬ)" + ((!item.verified) ? "  (не проверено)" : ""));
				list2.Add(item);
			}
		}
		FillOptList(list, list2, 0);
		lblOptStatus.Text = ((list2.Count == 0) ? "Для этого блока ещё нет функций — обучите через 2 бэкапа (кнопка ниже)." : ("Функций в карте: " + list2.Count + ". Нажмите «ПРОЧИТАТЬ» — увидите текущие значения с авто."));
	}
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
			op = 8;
		}
	}
    private void StartOptWrite()
	{
		if (busy)
		{
			return;
		}
		int selectedIndex = cmbOptFunc.SelectedIndex;
		int selectedIndex2 = cmbOptVal.SelectedIndex;
		if (selectedIndex < 0 || selectedIndex >= optFuncChoices.Count)
		{
			SetOptStatus("Сначала выберите функцию.");
			return;
		}
		CodeFunc codeFunc = optFuncChoices[selectedIndex];
		if (selectedIndex2 < 0 || selectedIndex2 >= codeFunc.states.Count)
		{
			SetOptStatus("Выберите значение.");
		}
		else if (!codeFunc.verified && MessageBox.Show(this, "Функция «" + codeFunc.label + "» помечена как НЕ проверенная.\nЗаписать всё равно? После записи будет автопроверка чтением и откат при несовпадении.", "Внимание", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation) != DialogResult.Yes)
		{
		}
		else
		{
			optWriteFunc = codeFunc;
			optWriteState = codeFunc.states[selectedIndex2];
			busy = true;
			Ui(delegate
			{
				btnOptWrite.Enabled = false;
			});
			op = 9;
		}
	}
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
    private void DoOptRead()
	{
		List<CodeFunc> value = null;
		string sgbd = optSgbd;
		Log("[Опции] читаю " + sgbd + " ...");
		if (codemap != null)
		{
			codemap.TryGetValue(sgbd, out value);
		}
		if (!JobOk(sgbd, "C_C_LESEN"))
		{
			Log("  нет связи/не поддерживается: " + SafeErr());
			SetOptStatus("Не удалось прочитать блок (нет связи).");
			EndBusy();
			return;
		}
		string dsc;
		byte[] array = CaptureCoding(out dsc);
		if (array == null)
		{
			Log("  кодировка не считалась (другой формат)");
			SetOptStatus("Кодировка не считалась.");
			EndBusy();
			return;
		}
		List<string> lines = new List<string>();
		List<CodeFunc> funcs = new List<CodeFunc>();
		if (value != null)
		{
			foreach (CodeFunc item in value)
			{
				lines.Add(PadR(item.label, 34) + " = " + CurrentStateLabel(item, array) + 
                    (item.verified ? "" : "   (не проверено)"));
				funcs.Add(item);
			}
		}
		int len = array.Length;
		Ui(delegate
		{
			FillOptList(lines, funcs, len);
		});
		Log("  прочитано " + len + " байт; функций в карте: " + ((value == null) ? 0 : value.Count));
		EndBusy();
	}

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
            cmbOptVal.Items.Clear();
        }
		lblOptStatus.Text = "Прочитано " + len + " байт. Функций: " + funcs.Count +
            (
            funcs.Count == 0
            ? "  —  обучите через 2 бэкапа."
            : ""
            );
	}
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
    private static string CurrentStateLabel(CodeFunc f, byte[] cod)
	{
		foreach (OptState state in f.states)
		{
			bool flag = true;
			for (int i = 0; i < state.offs.Length; i++)
			{
				int num = state.offs[i];
				if (num < 0 || num >= cod.Length || cod[num] != state.vals[i])
				{
					flag = false;
					break;
				}
			}
			if (flag)
			{
				return state.label;
			}
		}
		return MAP_OTHER;
	}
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
		double num = CurrentVolt();
		string text = ((num < 0.0) ? "?" : num.ToString("0.0"));
		if (num >= 0.0 && num < 13.0)
		{
			Log("  напряжение " + text + " В < 13 — ЗАПИСЬ ЗАБЛОКИРОВАНА. Подключите зарядное.");
			EndBusy();
			return;
		}
		if (num < 0.0 && Ask("Не удалось измерить напряжение этим кабелем.\nУбедитесь, что подключено ЗАРЯДНОЕ устройство (>=13 В) и АКБ заряжен.\nПродолжить запись?", "Напряжение неизвестно") != DialogResult.Yes)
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
		string dsc;
		byte[] array = CaptureCoding(out dsc);
		if (array == null)
		{
			Log("  кодировка не считалась — отмена.");
			EndBusy();
			return;
		}
		var backupName = (vin ?? "novin") + "_" + sgbd + "_BEFORE_" + DateTime.Now.ToString("yyyy-MM-dd_HHmm") + ".cod";
		string text2 = Path.Combine(CodeRoot(), backupName);
		if (!SaveCod(sgbd, sgbd, dsc, array, text2))
		{
			Log("  ✕ бэкап НЕ ЗАПИСАЛСЯ на диск — запись отменена (без бэкапа не пишем).");
			EndBusy();
			return;
		}
		Log("  бэкап перед записью: " + Path.GetFileName(text2));
		byte[] array2 = (byte[])array.Clone();
		StringBuilder stringBuilder = new StringBuilder();
		for (int i = 0; i < optState.offs.Length; i++)
		{
			int num2 = optState.offs[i];
			if (num2 < 0 || num2 >= array2.Length)
			{
				Log("  смещение " + num2 + " вне диапазона (" + array2.Length + ") — отмена, ничего не записано.");
				EndBusy();
				return;
			}
			if (array2[num2] != optState.vals[i])
			{
				stringBuilder.Append(" [" + num2 + "] " + array2[num2].ToString("X2") + "->" + optState.vals[i].ToString("X2"));
				array2[num2] = optState.vals[i];
			}
		}
		if (stringBuilder.Length == 0)
		{
			Log("  блок уже в нужном состоянии — запись не требуется.");
			EndBusy();
			return;
		}
		if (Ask("Записать «" + codeFunc.label + "» = «" + optState.label + "» в " + sgbd + "?\nИзменения байтов:" + stringBuilder + "\nНапряжение " + text + " В. Бэкап уже сделан.", "Подтверждение записи") != DialogResult.Yes)
		{
			Log("  отменено пользователем.");
			EndBusy();
			return;
		}
		string text3 = CodingWriteJob(sgbd);
		if (text3 == null)
		{
			Log("  у " + sgbd + " нет задания записи кодировки — запись отменена.");
			EndBusy();
			return;
		}
		Log("  пишу " + text3 + " ..." + stringBuilder);
		try
		{
			Ediabas.API.apiJobData(sgbd, text3, array2, array2.Length, "");
			int num3 = 0;
			while (Ediabas.API.apiState() == 0 && num3++ < 6000)
			{
				Thread.Sleep(5);
			}
		}
		catch (Exception ex)
		{
			Log("  ошибка записи: " + ex.Message + " — ВОССТАНАВЛИВАЮ из бэкапа...");
			RestoreBytes(sgbd, array);
			EndBusy();
			return;
		}
		if (Ediabas.API.apiState() != 1)
		{
			Log("  ЗАПИСЬ НЕ ПОДТВЕРЖДЕНА: " + SafeErr() + " — ВОССТАНАВЛИВАЮ из бэкапа...");
			RestoreBytes(sgbd, array);
			EndBusy();
			return;
		}
		Thread.Sleep(300);
		if (!JobOk(sgbd, "C_C_LESEN"))
		{
			Log("  не удалось перечитать для проверки (проверьте блок вручную).");
		}
		else
		{
			string dsc2;
			byte[] array3 = CaptureCoding(out dsc2);
			bool flag = array3 != null && array3.Length == array2.Length;
			if (flag)
			{
				for (int j = 0; j < array2.Length; j++)
				{
					if (array3[j] != array2[j])
					{
						flag = false;
						break;
					}
				}
			}
			if (flag)
			{
				Log("  ✓ ПРОВЕРКА ОК: записано и подтверждено чтением.");
			}
			else
			{
				Log("  (!)ПРОВЕРКА НЕ ПРОШЛА — ВОССТАНАВЛИВАЮ из бэкапа...");
				RestoreBytes(sgbd, array);
			}
		}
		Log("=== готово ===");
		EndBusy();
	}

	private void RestoreBytes(string sgbd, byte[] data)
	{
		string text = CodingWriteJob(sgbd) ?? "C_C_SCHREIBEN";
		try
		{
			Ediabas.API.apiJobData(sgbd, text, data, data.Length, "");
			int num = 0;
			while ((Ediabas.API.apiState() == 0) && (num++ < 6000))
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

    private void LearnFromBackups()
	{
		if (busy)
		{
			SetOptStatus("Подождите окончания текущей операции.");
			return;
		}
		string text = PickCod("Выберите бэкап ДО изменения");
		if (text == null)
		{
			return;
		}
		string text2 = PickCod("Выберите бэкап ПОСЛЕ изменения");
		if (text2 == null)
		{
			return;
		}
		Meta meta = ParseCod(text);
		Meta meta2 = ParseCod(text2);
		string text3 = meta.Get("SGBD");
		string text4 = meta2.Get("SGBD");
		if (text3.Length == 0 || !string.Equals(text3, text4, StringComparison.OrdinalIgnoreCase))
		{
			MessageBox.Show(this, "Бэкапы от разных блоков (" + text3 + " и " + text4 + ").", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			return;
		}
		if (meta.Get("FIELD").StartsWith("MAP@", StringComparison.OrdinalIgnoreCase) || meta2.Get("FIELD").StartsWith("MAP@", StringComparison.OrdinalIgnoreCase))
		{
			MessageBox.Show(this, "Это блочные бэкапы РЕДАКТОРА (MAP@...) — их смещения не совпадают с полной кодировкой.\nДля обучения используйте бэкапы, снятые кнопкой «СЧИТАТЬ КОДИРОВКУ» (полная кодировка блока).", "Неподходящие файлы", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			return;
		}
		byte[] array;
		byte[] array2;
		try
		{
			array = FromHex(meta.Get("HEX"));
			array2 = FromHex(meta2.Get("HEX"));
		}
		catch
		{
			MessageBox.Show(this, "Не удалось прочитать данные из файлов.", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			return;
		}
		if (array.Length != array2.Length)
		{
			MessageBox.Show(this, "Разная длина кодировки (" + array.Length + " и " + array2.Length + ").", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Hand);
			return;
		}
		List<int> list = new List<int>();
		for (int i = 0; i < array.Length; i++)
		{
			if (array[i] != array2[i])
			{
				list.Add(i);
			}
		}
		if (list.Count == 0)
		{
			MessageBox.Show(this, "Файлы одинаковые — изменений не найдено.", "Обучение", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
			return;
		}
		StringBuilder stringBuilder = new StringBuilder();
		foreach (int item in list)
		{
			stringBuilder.Append("[" + item + "] " + array[item].ToString("X2") + "->" + array2[item].ToString("X2") + "  ");
		}
		string text5 = Prompt("Что меняли? (название функции)", "");
		if (string.IsNullOrEmpty(text5))
		{
			return;
		}
		string text6 = Prompt("Подпись состояния ДО (напр. ВКЛ)", "как было");
		if (text6 == null)
		{
			return;
		}
		string text7 = Prompt("Подпись состояния ПОСЛЕ (напр. ВЫКЛ)", "как стало");
		if (text7 == null)
		{
			return;
		}
		text5 = text5.Replace('|', '/').Trim();
		text6 = text6.Replace('|', '/').Trim();
		text7 = text7.Replace('|', '/').Trim();
		if (text6.Length == 0)
		{
			text6 = "состояние1";
		}
		if (text7.Length == 0)
		{
			text7 = "состояние2";
		}
		CodeFunc codeFunc = new CodeFunc();
		codeFunc.sgbd = text3.ToUpperInvariant();
		codeFunc.key = Translit(text5);
		codeFunc.label = text5;
		codeFunc.verified = true;
		codeFunc.note = "learned " + DateTime.Now.ToString("yyyy-MM-dd");
		OptState optState = new OptState();
		optState.label = text6;
		OptState optState2 = new OptState();
		optState2.label = text7;
		List<int> list2 = new List<int>();
		List<byte> list3 = new List<byte>();
		List<int> list4 = new List<int>();
		List<byte> list5 = new List<byte>();
		foreach (int item2 in list)
		{
			list2.Add(item2);
			list3.Add(array[item2]);
			list4.Add(item2);
			list5.Add(array2[item2]);
		}
		optState.offs = list2.ToArray();
		optState.vals = list3.ToArray();
		optState2.offs = list4.ToArray();
		optState2.vals = list5.ToArray();
		codeFunc.states.Add(optState);
		codeFunc.states.Add(optState2);
		if (codemap == null)
		{
			codemap = new Dictionary<string, List<CodeFunc>>(StringComparer.OrdinalIgnoreCase);
		}
		if (!codemap.ContainsKey(codeFunc.sgbd))
		{
			codemap[codeFunc.sgbd] = new List<CodeFunc>();
		}
		codemap[codeFunc.sgbd].Add(codeFunc);
		SaveCodeMap();
		Log("[Обучение] добавлена функция «" + text5 + "» для " + codeFunc.sgbd + ": " + stringBuilder.ToString());
		MessageBox.Show(this, "Готово! Функция «" + text5 + "» добавлена для " + codeFunc.sgbd + ".\nИзменения: " + stringBuilder.ToString() + "\n\nВыберите блок " + codeFunc.sgbd + " и нажмите «ПРОЧИТАТЬ» — функция появится в списке.", "Обучение", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
	}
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
			Button button = new Button();
			button.Text = "OK";
			button.DialogResult = DialogResult.OK;
			button.Left = 224;
			button.Top = 56;
			button.Width = 76;
			button.Height = 30;
			button.FlatStyle = FlatStyle.Flat;
			button.BackColor = this.th.Field;
			button.ForeColor = this.th.Text;
			Button button2 = new Button();
			button2.Text = "Отмена";
			button2.DialogResult = DialogResult.Cancel;
			button2.Left = 308;
			button2.Top = 56;
			button2.Width = 78;
			button2.Height = 30;
			button2.FlatStyle = FlatStyle.Flat;
			button2.BackColor = this.th.Field;
			button2.ForeColor = this.th.Text;
			button.FlatAppearance.BorderColor = (button2.FlatAppearance.BorderColor = this.th.Border);
			button.FlatAppearance.MouseOverBackColor = (button2.FlatAppearance.MouseOverBackColor = this.th.Hover);
			form.Controls.Add(textBox);
			form.Controls.Add(button);
			form.Controls.Add(button2);
			form.AcceptButton = button;
			form.CancelButton = button2;
			return (form.ShowDialog(this) == DialogResult.OK) ? textBox.Text.Trim() : null;
		}
	}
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
