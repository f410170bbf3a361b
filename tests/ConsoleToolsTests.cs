using System.IO;
using Xunit;

// 001_part (ccode), 002_part (CFaults), 003_part (CRead): задания, как их запускает пользователь.
public class CcodeTests
{
    const string Block = "05 20 00 00 0A 14 00 00 00 00 00 00 00 00 00 3B";
    static readonly string Export = Tool.Data("export.txt");

    [Fact]
    public void DrySetAppliesMaskAndRecomputesChecksum()
    {
        string o = Tool.Run("ccode.exe", Tool.Car(), Export, "dryset", "TAGFAHRLICHT", "aktiv_hell", "340000", Block);
        Assert.Contains("СТАЛО: 05 20 00 00 0A 12 00 00 00 00 00 00 00 00 00 3D", o);
        Assert.Contains("байт[5] 14->12, csum пересчитан", o);
    }

    [Fact]
    public void UnknownFunctionOrValueNamesWhatThereIs()
    {
        string car = Tool.Car();
        Assert.Contains("функция не найдена: NEBEL", Tool.Run("ccode.exe", car, Export, "dryset", "NEBEL", "aktiv", "340000", Block));
        Assert.Contains("значение не найдено: x7 (есть: x1 x3 x5)", Tool.Run("ccode.exe", car, "FRM_70", Export, "set", "BLINKER_KOMFORT", "x7", "--go"));
    }

    [Fact]
    public void ListReadsEveryBlockFromTheCar()
    {
        string o = Tool.Run("ccode.exe", Tool.Car(), "FRM_70", Export, "list");
        Assert.Matches(@"TAGFAHRLICHT\s+= aktiv_dunkel \(04\)", o);
        Assert.Matches(@"BLINKER_KOMFORT\s+= x3 \(30\)", o);
    }

    [Fact]
    public void SetWithoutGoOnlyShowsTheNewBytes()
    {
        string car = Tool.Car(), before = File.ReadAllText(car);
        string o = Tool.Run("ccode.exe", car, "FRM_70", Export, "set", "WELCOME_LIGHT", "aktiv");
        Assert.Contains("СТАНЕТ: 05 20 00 00 0B 14", o);
        Assert.Contains("ДРАЙ-РАН", o);
        Assert.Equal(before, File.ReadAllText(car));
    }

    [Fact]
    public void SetWithGoWritesChecksAndTheCarKeepsIt()
    {
        string car = Tool.Car();
        string o = Tool.Run("ccode.exe", car, "FRM_70", Export, "set", "BLINKER_KOMFORT", "x5", "--go");
        Assert.Contains("напряжение: 13.8В", o);
        Assert.Contains("OK ПРОВЕРКА: 00 00 50 00", o);
        Assert.Matches(@"BLINKER_KOMFORT\s+= x5 \(50\)", Tool.Run("ccode.exe", car, "FRM_70", Export, "list"));
    }

    [Fact]
    public void ReplyOfAnotherLengthIsNotTakenForTheBlock()
    {
        // заголовок запроса и 16 байт блока, но без завершающего 03: ни чистый блок, ни полный буфер
        string car = Tool.Car(t => t.Replace("[FRM_70]\n", "[FRM_70]\njob C_C_LESEN: CODIER_DATEN=[01 01 01 01 00 00 00 00 00 00 00 00 00 10 00 00 00 00 00 34 00 " + Block + "]\n"));
        string o = Tool.Run("ccode.exe", car, "FRM_70", Export, "set", "WELCOME_LIGHT", "aktiv");
        Assert.Contains("чтение блока не удалось — отмена", o);
        Assert.DoesNotContain("СТАНЕТ", o);
    }

    [Fact]
    public void LowVoltageStopsTheWrite()
    {
        string car = Tool.Car(t => t.Replace("STAT_ANALOG_U_KL30=13.8", "STAT_ANALOG_U_KL30=12.1")), before = File.ReadAllText(car);
        string o = Tool.Run("ccode.exe", car, "FRM_70", Export, "set", "BLINKER_KOMFORT", "x5", "--go");
        Assert.Contains("СТОП: <13В.", o);
        Assert.Equal(before, File.ReadAllText(car));
    }

    [Fact]
    public void UnknownControlUnitFailsAtIdent()
    {
        string car = Tool.Car();
        Assert.Contains("XYZ_99 ident FAIL: unknown control unit: XYZ_99", Tool.Run("ccode.exe", car, "XYZ_99", Export, "list"));
        Assert.Contains("ident XYZ_99: FAIL unknown control unit: XYZ_99", Tool.Run("CFaults.exe", car, "XYZ_99"));
    }
}

public class CFaultsTests
{
    [Fact]
    public void ReadsIdentBlockAndFaults()
    {
        string o = Tool.Run("CFaults.exe", Tool.Car(), "FRM_70");
        Assert.Contains("ident FRM_70: OK", o);
        Assert.Contains("(хол 05 20 00 00 / гор 0A 14 00 00)", o);
        Assert.Contains("[1] 0x9CB8 — Low beam left: open circuit  (счётчик 3)  {Voltage 12.4 V, mileage 123450 km}", o);
        Assert.Contains("ИТОГО ошибок: 2", o);
    }

    [Fact]
    public void ClearErasesFirstAndTheCarStaysClean()
    {
        string car = Tool.Car();
        string o = Tool.Run("CFaults.exe", car, "FRM_70", "clear");
        Assert.Contains("СТЕРТО заданием FS_LOESCHEN", o);
        Assert.Contains("ошибок нет (память чистая)", o);
        Assert.Contains("ИТОГО ошибок: 0", Tool.Run("CFaults.exe", car, "FRM_70"));
    }
}

public class CReadTests
{
    [Fact]
    public void PrintsRawDataAndColdHotGroups()
    {
        string o = Tool.Run("CRead.exe", Tool.Car(), "FRM_70", "340000", "16");
        Assert.Contains("ident FRM_70: OK var=FRM_70", o);
        Assert.Contains("CODIER_DATEN raw (38):", o);
        Assert.Contains("ДАННЫЕ (16): 05 20 00 00 0A 14 00 00 00 00 00 00 00 00 00 3B", o);
        Assert.Contains("холодные (0-3): 05 20 00 00   горячие (4-7): 0A 14 00 00", o);
    }

    [Fact]
    public void ReplyWithoutCodingDataDumpsEveryResult()
    {
        string o = Tool.Run("CRead.exe", Tool.Car(), "FRM_70", "350000", "4");
        Assert.Contains("CODIER_DATEN нет. Все результаты:", o);
        Assert.Contains("set1 JOB_STATUS = ERROR_ADDRESS", o);
    }
}
