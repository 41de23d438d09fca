using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace Elvivia.Core;

/// <summary>
/// Keeps VitalsReader.exe running for the selected game and reads its state record (the [State]
/// section that the reader's StateMachine writes) for the area, hideout and vitals features.
/// </summary>
public sealed class ReadonlyReader
{
    /// <summary>
    /// A record older than this, or stamped this far ahead, is not used.
    /// </summary>
    const long MaximumAge = 2 * TimeSpan.TicksPerSecond, MaximumAhead = TimeSpan.TicksPerSecond;
    readonly string exe;
    Process? worker;
    string output = "", stop = "", session = "";
    public uint Pid { get; private set; }
    public long Started { get; private set; }
    public long LastLaunch;
    public bool HideoutEnabled;
    public string StatusMessage { get; private set; } = "唯讀偵測尚未啟動";

    public ReadonlyReader(string exePath) { exe = exePath; }

    public bool WorkerAlive { get { try { return worker != null && !worker.HasExited; } catch { return false; } } }

    /// <summary>
    /// Stops any earlier reader and starts one for this process identity in a new work folder.
    /// </summary>
    public void Start(uint pid, long started, long now)
    {
        Stop();
        Pid = pid; Started = started; LastLaunch = now;
        session = Process.GetCurrentProcess().Id + "_" + Guid.NewGuid().ToString("N");
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ELVIVIA", "Readonly", session);
        Directory.CreateDirectory(folder);
        output = Path.Combine(folder, "state.ini"); stop = Path.Combine(folder, "stop.flag");
        try
        {
            worker = RuntimeLicense.StartWorker(new ProcessStartInfo(exe, "--pid " + pid + " --parent " + Process.GetCurrentProcess().Id +
                " --output \"" + output + "\" --stop \"" + stop + "\" --interval 50") { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe) }, stop, null);
            StatusMessage = "唯讀偵測啟動中，等待區域資料";
        }
        catch (Exception ex) { StatusMessage = "唯讀偵測無法啟動：" + ex.Message; Log.Warn("唯讀偵測", StatusMessage); }
    }

    public void Stop()
    {
        if (stop != "") try { File.WriteAllText(stop, "stop"); } catch { }
        try { if (worker != null && !worker.WaitForExit(500)) worker.Kill(); } catch { }
        worker?.Dispose(); worker = null; Pid = 0; Started = 0;
        StatusMessage = "唯讀偵測已停止";
    }

    /// <summary>
    /// The reader's current record for the target: (read, reader session, values). Nothing is read
    /// for a different process identity or before the first record exists.
    /// </summary>
    public (bool Read, string Reader, Dictionary<string, string> Values) Snapshot(PoeWindow target)
    {
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        if (target == null || target.Pid != Pid || target.Started != Started || output == "" || !File.Exists(output)) return (false, "", values);
        try
        {
            using (var stream = new FileStream(output, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, true))
                foreach (var line in reader.ReadToEnd().Split('\n'))
                {
                    int split = line.IndexOf('=');
                    if (split > 0) values[line.Substring(0, split).Trim()] = line.Substring(split + 1).TrimEnd('\r');
                }
            return (true, session, values);
        }
        catch (IOException) { return (false, "", values); }
    }

    static string Value(Dictionary<string, string> values, string key) => values.TryGetValue(key, out var value) ? value : "";

    /// <summary>
    /// Known only for a ready, fresh record of this process identity with a well-formed area id.
    /// </summary>
    public static AreaDecision ValidateArea(Dictionary<string, string> values, uint pid, long started, long nowTicks)
    {
        // The age is that of the last game read: the reader republishes an unchanged record while a read hangs.
        long.TryParse(Value(values, "ObservedUtcTicks"), NumberStyles.None, CultureInfo.InvariantCulture, out long updated);
        string area = Value(values, "AreaId"), reason;
        if (Value(values, "ProcessId") != pid.ToString(CultureInfo.InvariantCulture) || Value(values, "ProcessStartUtcTicks") != started.ToString(CultureInfo.InvariantCulture))
            reason = "唯讀資料不屬於指定的 POE";
        else if (updated == 0 || nowTicks - updated > MaximumAge || updated - nowTicks > MaximumAhead) reason = "唯讀資料已過期，藥水與定時操作暫停";
        else if (Value(values, "Status") != "ready") reason = "區域尚未核實：" + Value(values, "Reason");
        else if (!Regex.IsMatch(area, @"^[A-Za-z0-9_./-]{1,128}$")) reason = "區域識別無效";
        else return new AreaDecision { Known = true, Allow = true, Area = area, Reason = "區域：" + area + (Value(values, "IsHideout") == "1" ? "（藏身處）" : "") };
        return new AreaDecision { Reason = reason };
    }

    /// <summary>
    /// The area decision for the target, with the hideout pause applied when it is turned on.
    /// </summary>
    public AreaDecision Area(PoeWindow target)
    {
        var (read, _, values) = Snapshot(target);
        if (!read) return new AreaDecision { Reason = WorkerAlive ? "等待唯讀區域資料" : StatusMessage };
        var decision = ValidateArea(values, Pid, Started, Win32.UtcTicksNow());
        if (decision.Known && HideoutEnabled && Value(values, "IsHideout") == "1") { decision.Allow = false; decision.Reason = "藏身處已暫停"; }
        return decision;
    }

    /// <summary>
    /// Life and mana of the current record, known only with a verified area and verified vitals.
    /// </summary>
    public Vitals ReadVitals(PoeWindow target)
    {
        var (read, reader, values) = Snapshot(target);
        if (!read) return new Vitals { Reason = "等待唯讀生命與魔力資料" };
        var area = ValidateArea(values, Pid, Started, Win32.UtcTicksNow());
        if (!area.Known) return new Vitals { Reason = area.Reason };
        if (Value(values, "VitalsValid") != "1") return new Vitals { Reason = "生命與魔力尚未核實" };
        int I(string key) => int.TryParse(Value(values, key), NumberStyles.None, CultureInfo.InvariantCulture, out int v) ? v : 0;
        long.TryParse(Value(values, "Sequence"), NumberStyles.None, CultureInfo.InvariantCulture, out long sequence);
        return new Vitals
        {
            Known = true, Session = reader, Sequence = sequence, Hideout = Value(values, "IsHideout") == "1",
            Life = I("LifeCurrent"), LifeAvailable = I("LifeMaximum") - I("LifeReserved"),
            Mana = I("ManaCurrent"), ManaAvailable = I("ManaMaximum") - I("ManaReserved"),
        };
    }
}
