using System;
using System.Diagnostics;
using System.IO;

// Запуск консольного инструмента так, как его запускает пользователь: mono <exe> <аргументы>
// с EDIABAS_CAR, указывающим на копию образцовой машины.
static class Tool
{
    public static readonly string Dir = Path.GetDirectoryName(typeof(Tool).Assembly.Location);

    public static string Data(string name) { return Path.Combine(Dir, "data", name); }

    // Копия образцовой машины; edit меняет её текст перед запуском.
    public static string Car(Func<string, string> edit = null)
    {
        string path = Path.Combine(Path.GetTempPath(), "car_" + Guid.NewGuid().ToString("N") + ".txt");
        string text = File.ReadAllText(Data("sample_car.txt"));
        File.WriteAllText(path, edit != null ? edit(text) : text);
        return path;
    }

    public static string Run(string exe, string car, params string[] args)
    {
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Dir, exe) + "\" " + string.Join(" ", args)) {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        psi.EnvironmentVariables["EDIABAS_CAR"] = car;
        using (var p = Process.Start(psi)) {
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            return output;
        }
    }
}
