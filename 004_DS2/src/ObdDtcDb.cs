using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

// Расшифровка кодов OBD-II (P0xxx и др.) — консолидированная таблица, вне кода: файл
// пользователя %LOCALAPPDATA%\Diagnost\obd_codes.txt, затем встроенная база (obd_codes.txt).
// Формат строк: КОД=описание, '#' — комментарий. Грузится один раз, читается из рабочих потоков.
static class ObdDtcDb
{
    static Dictionary<string, string> db;
    static readonly object dbLock = new object();

    public static string Text(string code)
    {
        if (string.IsNullOrEmpty(code)) return null;
        Dictionary<string, string> d;
        lock (dbLock) { if (db == null) db = Load(); d = db; }
        string t;
        return d.TryGetValue(code.Trim(), out t) ? t : null;
    }

    static Dictionary<string, string> Load()
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Diagnost", "obd_codes.txt");
        // Строки пользователя первыми: при совпадении кода побеждают они.
        try { if (File.Exists(user)) BackupApp.ParseSaLines(File.ReadAllLines(user, Encoding.UTF8), d); } catch { }
        string[] packed = null;
        try { packed = BackupApp.PackLines("obd_codes.txt"); } catch { }
        if (packed != null) BackupApp.ParseSaLines(packed, d);
        return d;
    }
}
