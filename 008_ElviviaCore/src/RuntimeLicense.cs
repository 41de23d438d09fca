using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Elvivia.CloudLicense;

namespace Elvivia.Core;

/// <summary>
/// The main window's licence gate: features and helper processes run only while the cloud licence
/// client holds a verified lease. When the lease stops, every helper started through StartWorker
/// is told to stop, its held inputs are released, and it is ended shortly after.
/// </summary>
public static class RuntimeLicense
{
    static CloudLicenseClient? client;
    static readonly object gate = new object();
    static readonly List<(Process Process, string? Stop, Action? Release)> workers = new();
    static Timer? monitor;

    /// <summary>
    /// The licence client of this process, created on first use from the build's service settings.
    /// </summary>
    public static CloudLicenseClient Client
    {
        get { lock (gate) return client ??= CloudLicenseClient.Create(Elvivia.CloudIntegration.CloudBuildConfiguration.Create()); }
    }

    public static bool Allowed { get { var current = client; return current != null && current.AllowsFeatures; } }

    public static LicenseSnapshot? Snapshot => client?.Snapshot;

    public static void Require()
    {
        if (!Allowed) throw new UnauthorizedAccessException("雲端授權未啟用或已停止，功能已暫停。");
    }

    /// <summary>
    /// Starts a helper only under a live lease and keeps watching it; stopFile and release say how
    /// to stop it gently when the lease ends.
    /// </summary>
    public static Process StartWorker(ProcessStartInfo info, string? stopFile, Action? release)
    {
        Require();
        var process = Process.Start(info) ?? throw new InvalidOperationException("輔助模組無法啟動：" + Path.GetFileName(info.FileName));
        lock (gate)
        {
            workers.Add((process, stopFile, release));
            monitor ??= new Timer(_ => Watch(), null, 1000, 1000);
        }
        return process;
    }

    /// <summary>
    /// Sends the key and button releases a craft helper may have left held when it was stopped.
    /// </summary>
    public static void ReleaseCraftInputs()
    {
        foreach (int vk in new[] { 0x10, 0x11, 0x12 }) Keys.KeyEvent(vk, false);
        foreach (var button in new[] { MouseButton.Left, MouseButton.Right }) Keys.MouseEvent(button, false);
    }

    static void Watch()
    {
        bool allowed = Allowed;
        List<(Process Process, string? Stop, Action? Release)> ending;
        lock (gate)
        {
            workers.RemoveAll(w => { try { return w.Process.HasExited; } catch { return true; } });
            if (allowed || workers.Count == 0) return;
            ending = new(workers); workers.Clear();
        }
        foreach (var (process, stop, release) in ending)
        {
            try { if (stop != null) File.WriteAllText(stop, "stop"); } catch { }
            try { release?.Invoke(); } catch { }
            // The helpers stop on their own gate within two seconds; anything left then is ended.
            try { if (!process.WaitForExit(2000)) process.Kill(); } catch { }
        }
    }
}
