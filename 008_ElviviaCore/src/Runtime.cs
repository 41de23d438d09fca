using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Elvivia.Core;

public enum MouseButton { Left, Right, Middle }

public enum LevelingView { Route, Pob }

/// <summary>
/// Change notification for the rows and models the window binds to.
/// </summary>
public abstract class Bindable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Stores the value and raises the name only when it changed; reports whether it did.
    /// </summary>
    protected bool Set<T>(ref T field, T value, string name)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value; Raise(name);
        return true;
    }
}

/// <summary>
/// One potion slot: its key label, mode (0 interval, 1 life, 2 mana), unit (1 percent, 0 points),
/// interval and threshold as typed, and the engine's running state.
/// </summary>
public sealed class FlaskRow : Bindable
{
    bool enabled; string interval = "", threshold = "", label = ""; int mode, unit;
    public string Slot = "";
    public bool Enabled { get => enabled; set => Set(ref enabled, value, "Enabled"); }
    public int Mode { get => mode; set => Set(ref mode, value, "Mode"); }
    public int Unit { get => unit; set => Set(ref unit, value, "Unit"); }
    public string Interval { get => interval; set => Set(ref interval, value, "Interval"); }
    public string Threshold { get => threshold; set => Set(ref threshold, value, "Threshold"); }
    public string Label { get => label; set => Set(ref label, value, "Label"); }
    public int IntervalMs;
    public long Last;
    public string Warned = "";
    public long LastSequence, DispatchSequence;
    public string LastSession = "", DispatchSession = "";
}

/// <summary>
/// One timed key or mouse row: its name and number, the output as shown and as sent, the seconds
/// as typed, and the engine's running state.
/// </summary>
public sealed class TimedRow : Bindable
{
    bool enabled; string outputText = "", seconds = ""; int sentCount;
    public string Name = "";
    public int Number;
    public bool Enabled { get => enabled; set => Set(ref enabled, value, "Enabled"); }
    public string OutputText { get => outputText; set => Set(ref outputText, value, "OutputText"); }
    public string Seconds { get => seconds; set => Set(ref seconds, value, "Seconds"); }
    public int SentCount { get => sentCount; set => Set(ref sentCount, value, "SentCount"); }
    public string Output = "";
    public int IntervalMs;
    public long Last;
}

/// <summary>
/// Life and mana from VitalsReader for one sample; Known is false with a Reason otherwise.
/// </summary>
public sealed class Vitals
{
    public bool Known, Hideout;
    public string Reason = "", Session = "";
    public long Sequence;
    public int Life, Mana, LifeAvailable, ManaAvailable;
}

/// <summary>
/// Whether the reader's area is verified for the selected game, and whether actions may run there.
/// </summary>
public sealed class AreaDecision
{
    public bool Known, Allow;
    public string Area = "", Reason = "";
}

/// <summary>
/// The daily log beside CraftWorker's: %LOCALAPPDATA%\ELVIVIA\logs\elvivia-yyyyMMdd.log, one line
/// an entry with the detail indented below it.
/// </summary>
public static class Log
{
    static readonly Stopwatch started = Stopwatch.StartNew();
    static readonly object gate = new object();

    public static string Uptime
    {
        get { var t = started.Elapsed; return t.TotalHours >= 1 ? (int)t.TotalHours + " 小時 " + t.Minutes + " 分" : t.Minutes + " 分 " + t.Seconds + " 秒"; }
    }

    public static void Info(string area, string message, string detail = "") => Write("資訊", area, message, detail);
    public static void Warn(string area, string message, string detail = "") => Write("警告", area, message, detail);
    public static void Error(string area, string message, string detail = "") => Write("錯誤", area, message, detail);

    static void Write(string level, string area, string message, string detail)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVIVIA", "logs");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "elvivia-" + DateTime.Now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log");
            // Same cap as the worker: past 10 MiB the rest of the day is dropped.
            if (File.Exists(path) && new FileInfo(path).Length > 10L * 1024L * 1024L) return;
            var text = new StringBuilder(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " [" + level + "] [" + area + "] " +
                message.Replace("\r", " ").Replace("\n", " ") + "\n");
            if (detail.Trim().Length > 0) text.Append("    ").Append(detail.Trim().Replace("\r", "").Replace("\n", "\n    ")).Append('\n');
            lock (gate) File.AppendAllText(path, text.ToString(), new UTF8Encoding(false));
        }
        catch { }
    }
}

/// <summary>
/// Which side of an item a craft stat rolls on, for the craft page's labels.
/// </summary>
public static class CraftAffixMetadata
{
    static readonly (string Text, string Label)[] Known =
    {
        ("最大生命", "前綴"), ("最大魔力", "前綴"), ("最大能量護盾", "前綴"), ("物理傷害", "前綴"), ("移動速度", "前綴"),
        ("抗性", "後綴"), ("攻擊速度", "後綴"), ("施放速度", "後綴"), ("暴擊", "後綴"), ("力量", "後綴"), ("敏捷", "後綴"), ("智慧", "後綴"),
    };

    /// <summary>
    /// "前綴" or "後綴" for a known stat text, "" when unknown.
    /// </summary>
    public static string GetLabel(string text) =>
        Known.FirstOrDefault(k => (text ?? "").Contains(k.Text)).Label ?? "";
}
