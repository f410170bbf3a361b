using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal partial class BackupApp
{
    // Точка входа. Вложена в BackupApp, чтобы брать его закрытые FLog/TmEv/WM_SHOW_DIAGNOST без правок доступа.
    // Типы Ediabas здесь не упоминаются: обёртка грузится только из рабочего цикла, когда она есть.
    static class Program
    {
        [DllImport("user32.dll")]
        static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        static readonly IntPtr HWND_BROADCAST = (IntPtr)0xFFFF;

        [STAThread]
        static void Main()
        {
            // Перенаправление на x86-обёртку, как в консольных инструментах
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
                (e.Name.StartsWith("apiNET32") || e.Name.StartsWith("apiNET432"))
                    ? System.Reflection.Assembly.LoadFile(WRAP) : null;
            bool first;
            using (Mutex one = new Mutex(true, "Diagnost.net_SingleInstance", out first))
            {
                // вторая копия: показать окно первой (её WndProc отвечает на WM_SHOW_DIAGNOST) и выйти
                if (!first)
                {
                    if (WM_SHOW_DIAGNOST != 0) PostMessage(HWND_BROADCAST, WM_SHOW_DIAGNOST, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.ThreadException += (s, e) =>
                {
                    FLog("[СБОЙ] поток окна: " + e.Exception);
                    TmEv("crash", CrashSig(e.Exception));
                };
                AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                {
                    FLog("[СБОЙ] " + e.ExceptionObject);
                    TmEv("crash", CrashSig(e.ExceptionObject as Exception));
                };
                FLog("=== старт Diagnost.net " + AppVer() + " ===");
                TrimOldLogs();
                TrimHistory();
                UpdateStart();
                Application.Run(new BackupApp());
                tmStop = true;
                TrayCleanupStatic();
                FLog("=== выход ===");
                one.ReleaseMutex();
            }
        }
    }
}
