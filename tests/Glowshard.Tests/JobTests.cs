/*
 * Each test starts the built Glowshard.exe as a separate process with a fresh HOME and release
 * folder. It then checks the files left in the data folder, the lines javaw appends to
 * launcher.log, and the window's state through screen pixels and clicks. Issued values rise from
 * 1, so each later manifest stays above the floor that an earlier start recorded. Tests run one at
 * a time, since Window() finds the window by its title alone.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>One end-to-end test a job (shared/JOBS.md), each through the built Glowshard.exe.</summary>
public class JobTests
{
    static Boot Installed()
    {
        var boot = new Boot();
        try
        {
            UpdateServer.PublishRelease(boot.Release, Boot.Javaw, 1);
            boot.Serve();
            boot.Run();
            boot.LauncherLog(boot.AppDir, 1);
            return boot;
        }
        catch { boot.Dispose(); throw; }   // a window left open would stand in the next test's way
    }

    [Fact]
    public void Job1_WindowShowsTheFailureAndClosesOnTheCross()
    {
        using (var boot = new Boot())
        {
            // No release is published and Serve is never called, so nothing listens on Port and
            // the update check fails; the window must stay open until the cross is clicked.
            var p = boot.Start();
            Boot.WaitFor(Boot.ShowsFailure, "the failure");
            Assert.False(p.HasExited);
            Boot.Close(p);
        }
    }

    [Fact]
    public void Job2_FirstStartInstallsTheRuntimeAndTheLauncherAndStartsIt()
    {
        using (var boot = new Boot())
        {
            UpdateServer.PublishRelease(boot.Release, Boot.Javaw, 1);
            boot.Serve();
            // Start wraps each argument in single quotes; the expected log line shows the second
            // one arriving as ab, without its double quote.
            boot.Run("--user", "a\"b");
            // The runtime is unpacked into jre/sha256- plus the hex of the downloaded archive, so
            // a different archive gets a different folder.
            var runtime = Path.Combine(boot.AppDir, "jre", "sha256-" + UpdateServer.Sha256(File.ReadAllBytes(Path.Combine(boot.Release, "jre", "jre.zip"))));
            Assert.True(File.Exists(Path.Combine(runtime, "bin", "javaw.exe")));
            Assert.Equal(File.ReadAllBytes(Path.Combine(boot.Release, "Launcher.jar")), File.ReadAllBytes(boot.Jar));
            // javaw writes launcher.log in its working folder, so reading it from AppDir shows the
            // launcher was started there.
            Assert.Equal("-Dlauncher.noJavaCheck=true -Dfile.encoding=UTF-8 -jar " + boot.Jar
                         + " --user ab GLOWSHARD_BOOT_VERSION=1.1.1", boot.LauncherLog(boot.AppDir, 1).Single());
        }
    }

    [Fact]
    public void Job3_EverydayStartDownloadsNothingAgain()
    {
        using (var boot = Installed())
        {
            // An unchanged write time shows the JAR was neither downloaded nor rewritten on this
            // start.
            var jarWritten = File.GetLastWriteTimeUtc(boot.Jar);
            boot.Run("again");
            Assert.EndsWith("Launcher.jar again GLOWSHARD_BOOT_VERSION=1.1.1", boot.LauncherLog(boot.AppDir, 2)[1]);
            Assert.Equal(jarWritten, File.GetLastWriteTimeUtc(boot.Jar));
            Assert.False(File.Exists(boot.Jar + ".backup"));
            // A single folder under jre shows the runtime was not unpacked a second time.
            Assert.Single(Directory.GetDirectories(Path.Combine(boot.AppDir, "jre")));
        }
    }

    [Fact]
    public void Job4_LauncherUpdateIsRolledBackWhenTheNewOneFailsAndKeptWhenItStarts()
    {
        using (var boot = Installed())
        {
            var first = File.ReadAllBytes(boot.Jar);
            // This JAR has a manifest but no Main-Class, so it is installed and then javaw exits
            // with 1. Issued 2 lies above the floor of 1 left by Installed.
            UpdateServer.Publish(boot.Release, "launcher-manifest.json", "Launcher.jar", UpdateServer.Jar(null), "2.0", 2);
            var p = boot.Start();
            Boot.WaitFor(Boot.ShowsFailure, "the failure");
            Assert.Equal(first, File.ReadAllBytes(boot.Jar));
            Assert.False(File.Exists(boot.Jar + ".pending"));
            Boot.Close(p);

            // Issued 3 keeps above the 2 that reading the previous manifest stored, even though
            // that update was rolled back.
            UpdateServer.Publish(boot.Release, "launcher-manifest.json", "Launcher.jar", UpdateServer.Jar("Launcher2"), "2.1", 3);
            boot.Run();
            Assert.Equal(File.ReadAllBytes(Path.Combine(boot.Release, "Launcher.jar")), File.ReadAllBytes(boot.Jar));
            // After a good start the replaced JAR is kept as .backup.
            Assert.Equal(first, File.ReadAllBytes(boot.Jar + ".backup"));
        }
    }

    [Fact]
    public void Job5_RuntimeUpdateLandsInItsOwnFolderAndIsUsed()
    {
        using (var boot = Installed())
        {
            var old = Directory.GetDirectories(Path.Combine(boot.AppDir, "jre")).Single();
            // The old runtime can no longer start anything, so a launcher start proves the new one ran.
            File.WriteAllText(Path.Combine(old, "bin", "javaw.exe"), "broken");
            // The archive's top folder is jdk-18, yet the assertion below expects bin/javaw.exe
            // directly under the new runtime folder.
            var archive = UpdateServer.Zip("jdk-18/bin/javaw.exe", File.ReadAllBytes(Boot.Javaw));
            UpdateServer.Publish(boot.Release, "jre/manifest.json", "jre-18.zip", archive, "18", 2);
            boot.Run("updated");
            var runtime = Path.Combine(boot.AppDir, "jre", "sha256-" + UpdateServer.Sha256(File.ReadAllBytes(Path.Combine(boot.Release, "jre", "jre-18.zip"))));
            Assert.True(File.Exists(Path.Combine(runtime, "bin", "javaw.exe")));
            // The old runtime folder is left beside the new one.
            Assert.True(Directory.Exists(old));
            Assert.Contains(" updated ", boot.LauncherLog(boot.AppDir, 2)[1]);
        }
    }

    [Fact]
    public void Job6_BootSelfUpdateReplacesTheExeAndStartsTheNewOne()
    {
        using (var boot = new Boot())
        {
            // The exe is copied to its own folder, so replacing it leaves the build output
            // untouched.
            var folder = Boot.NewFolder();
            var exe = Path.Combine(folder, "Glowshard.exe");
            File.Copy(Path.Combine(Boot.Bin, "Glowshard.exe"), exe);
            // Version 1.2.0 is above the 1.1.1 the built exe reports. The payload is the javaw
            // program, so the exe that gets started writes launcher.log into its working folder.
            UpdateServer.Publish(boot.Release, "boot-manifest.json", "Glowshard-1.2.0.exe", File.ReadAllBytes(Boot.Javaw), "1.2.0", 1);
            boot.Serve();
            var p = boot.Start(exe, "--user");
            Assert.True(p.WaitForExit(90_000));
            Assert.Equal(0, p.ExitCode);
            // The running exe is renamed to .old, and the downloaded one takes its name.
            Assert.Equal(File.ReadAllBytes(Path.Combine(Boot.Bin, "Glowshard.exe")), File.ReadAllBytes(exe + ".old"));
            Assert.Equal(File.ReadAllBytes(Boot.Javaw), File.ReadAllBytes(exe));
            // The new exe gets the same arguments; without -jar, javaw skips its JAR check and
            // only logs.
            Assert.StartsWith("--user ", boot.LauncherLog(folder, 1).Single());
        }
    }

    [Fact]
    public void Job7_OfflineStartUsesWhatIsInstalled()
    {
        using (var boot = Installed())
        {
            // With the server gone every manifest request fails, yet the installed runtime and JAR
            // must still start.
            boot.StopServing();
            boot.Run("offline");
            Assert.Contains(" offline ", boot.LauncherLog(boot.AppDir, 2)[1]);
        }
    }

    [Fact]
    public void Job8_ManifestWithABrokenSignatureIsRefused()
    {
        using (var boot = Installed())
        {
            var first = File.ReadAllBytes(boot.Jar);
            UpdateServer.Publish(boot.Release, "launcher-manifest.json", "Launcher.jar", UpdateServer.Jar("Launcher2"), "2.0", 2);
            // The appended space changes the manifest bytes after signing, so the signature no
            // longer matches them.
            File.AppendAllText(Path.Combine(boot.Release, "launcher-manifest.json"), " ");
            var p = boot.Start();
            Boot.WaitFor(Boot.ShowsFailure, "the failure");
            Assert.Equal(first, File.ReadAllBytes(boot.Jar));
            // No .backup shows the swap never began.
            Assert.False(File.Exists(boot.Jar + ".backup"));
            Boot.Close(p);
        }
    }

    [Fact]
    public void Job9_RetryRunsTheWholeCheckAgain()
    {
        using (var boot = new Boot())
        {
            // The first check fails with nothing served, and the release is published only after
            // the failure shows.
            var p = boot.Start();
            Boot.WaitFor(Boot.ShowsFailure, "the failure");
            UpdateServer.PublishRelease(boot.Release, Boot.Javaw, 1);
            boot.Serve();
            Boot.Click(393, 143);   // the middle of RetryRect in BootForm
            Assert.True(p.WaitForExit(90_000), "Glowshard did not close after the retry");
            // A first launcher.log line shows the retry installed and started the launcher.
            boot.LauncherLog(boot.AppDir, 1);
        }
    }

    [Fact]
    public void Job10_AnInterruptedLauncherSwapIsRolledBackFirst()
    {
        using (var boot = new Boot())
        {
            // These are the files a launcher swap leaves when stopped midway: the new JAR, the old
            // one as .backup, and a .pending marker saying replace.
            Directory.CreateDirectory(boot.AppDir);
            File.WriteAllText(boot.Jar, "new");
            File.WriteAllText(boot.Jar + ".backup", "old");
            File.WriteAllText(boot.Jar + ".pending", "replace");
            var p = boot.Start();
            Boot.WaitFor(Boot.ShowsFailure, "the failure");
            // The rollback takes place even though the update check fails, with nothing served.
            Assert.Equal("old", File.ReadAllText(boot.Jar));
            Assert.False(File.Exists(boot.Jar + ".pending"));
            Boot.Close(p);
        }
    }
}
