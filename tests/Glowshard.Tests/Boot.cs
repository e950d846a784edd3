using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// One user's machine: a fresh HOME, the built Glowshard.exe started as a user starts it under the
/// test run's display, and the stand-in update server on a free loopback port.
/// </summary>
sealed class Boot : IDisposable
{
    public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    public static readonly string Javaw = Path.Combine(Bin, "javaw.exe");
    public readonly string Home = NewFolder();
    public readonly string Release = NewFolder();
    public readonly int Port = FreePort();
    public string AppDir => Path.Combine(Home, ".config", "Glowshard");
    public string Jar => Path.Combine(AppDir, "Launcher.jar");
    readonly List<Process> started = new List<Process>();
    UpdateServer server;

    public static string NewFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "glowshard-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Serve() { server = new UpdateServer(Release, Port); }
    public void StopServing() { server.Dispose(); server = null; }

    public Process Start(string exe, params string[] args)
    {
        var info = new ProcessStartInfo("mono", "\"" + exe + "\"");
        foreach (var a in args) info.Arguments += " '" + a + "'";
        info.UseShellExecute = false;
        info.EnvironmentVariables["HOME"] = Home;
        info.EnvironmentVariables.Remove("XDG_CONFIG_HOME");
        info.EnvironmentVariables["GLOWSHARD_BASE_URL"] = "http://127.0.0.1:" + Port + "/";
        var p = Process.Start(info);
        started.Add(p);
        return p;
    }

    public Process Start(params string[] args) { return Start(Path.Combine(Bin, "Glowshard.exe"), args); }

    /// <summary>Starts Glowshard and waits for it to close by itself, as after a good start.</summary>
    public void Run(params string[] args)
    {
        var p = Start(args);
        Assert.True(p.WaitForExit(90_000), "Glowshard did not close");
        Assert.Equal(0, p.ExitCode);
    }

    public string[] LauncherLog(string folder, int lines)
    {
        var log = Path.Combine(folder, "launcher.log");
        WaitFor(() => File.Exists(log) && File.ReadAllLines(log).Length >= lines, "launcher.log line " + lines);
        return File.ReadAllLines(log);
    }

    public static void WaitFor(Func<bool> condition, string what)
    {
        var timer = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(timer.Elapsed < TimeSpan.FromSeconds(90), "timed out waiting for " + what);
            Thread.Sleep(200);
        }
    }

    static Point Window()
    {
        var xdotool = Process.Start(new ProcessStartInfo("xdotool", "search --name ^Glowshard$ getwindowgeometry --shell")
            { UseShellExecute = false, RedirectStandardOutput = true });
        int x = -1, y = -1;
        foreach (var line in xdotool.StandardOutput.ReadToEnd().Split('\n'))
        {
            if (line.StartsWith("X=")) x = int.Parse(line.Substring(2));
            if (line.StartsWith("Y=")) y = int.Parse(line.Substring(2));
        }
        xdotool.WaitForExit();
        return new Point(x, y);
    }

    /// <summary>The retry button is drawn (in gold) only when the window shows a failure.</summary>
    public static bool ShowsFailure()
    {
        var at = Window();
        if (at.X < 0) return false;
        using (var pixel = new Bitmap(1, 1))
        {
            using (var g = Graphics.FromImage(pixel))
                g.CopyFromScreen(at.X + 393, at.Y + 155, 0, 0, new Size(1, 1));
            return pixel.GetPixel(0, 0).ToArgb() == Color.FromArgb(253, 192, 112).ToArgb();
        }
    }

    /// <summary>A left click at a point of the window, relative to its top left corner.</summary>
    public static void Click(int x, int y)
    {
        var at = Window();
        Process.Start("xdotool", "mousemove " + (at.X + x) + " " + (at.Y + y) + " click 1").WaitForExit();
    }

    /// <summary>Clicks the cross at the top right; the process must end with exit code 0.</summary>
    public static void Close(Process p)
    {
        Click(460, 15);
        Assert.True(p.WaitForExit(30_000), "the cross did not close Glowshard");
        Assert.Equal(0, p.ExitCode);
    }

    public void Dispose()
    {
        server?.Dispose();
        foreach (var p in started) if (!p.HasExited) p.Kill();
    }
}
