/*
 * Calls private static and instance methods of BootForm in the built Glowshard assembly by
 * reflection, on objects made without running the constructor, so each rule is checked without a
 * window. The static constructor points GLOWSHARD_BASE_URL at one local server for the whole
 * process before the tests use it. Every test publishes into the same Release folder, so each
 * rewrites the manifest it reads just before reading it. Per-form data, such as issued markers,
 * goes to a fresh temporary appDir.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using Xunit;

/// <summary>
/// The rules and error paths that the jobs rest on, through BootForm's own methods by reflection,
/// against one stand-in update server that BASE points at for this whole process.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Passing true makes a missing type throw at once instead of yielding null.
    /// </summary>
    static readonly Type Form = Type.GetType("BootForm, Glowshard", true);
    static readonly string Release = Boot.NewFolder();

    static RuleTests()
    {
        int port = Boot.FreePort();
        Environment.SetEnvironmentVariable("GLOWSHARD_BASE_URL", "http://127.0.0.1:" + port + "/");
        // The server is never disposed; its listener thread is a background one, so it lasts until
        // the test process ends.
        new UpdateServer(Release, port);
    }

    /// <summary>A BootForm with its data folder in a fresh temporary folder and no window.</summary>
    static object NewForm(out string appDir)
    {
        // Skipping the constructor means no window is made; only the fields set below hold values,
        // and the others keep their defaults.
        var form = FormatterServices.GetUninitializedObject(Form);
        // Otherwise the finalizer would run on an object whose constructor never ran.
        GC.SuppressFinalize(form);
        appDir = Boot.NewFolder();
        Form.GetField("appDir", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, appDir);
        return form;
    }

    static object Call(object target, string name, params object[] args)
    {
        // These flags find both static and instance methods; static ones are called with a null
        // target.
        var method = Form.GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);
        // Unwrapping TargetInvocationException lets Assert.Throws see the method's own exception
        // type, with its stack kept; the trailing throw never runs but lets the block end.
        try { return method.Invoke(target, args); }
        catch (TargetInvocationException ex) { ExceptionDispatchInfo.Capture(ex.InnerException).Throw(); throw; }
    }

    [Fact]
    public void CompareVersion_MissingPartsCountAsZeroAndTextIsAnError()
    {
        // Missing parts count as 0, so 1.1 equals 1.1.0. Parts compare as numbers, so 10 beats 9,
        // where text order would not.
        Assert.Equal(0, Call(null, "CompareVersion", "1.1", "1.1.0"));
        Assert.True((int)Call(null, "CompareVersion", "1.10", "1.9") > 0);
        // A non-numeric part gives an IOException.
        Assert.Throws<IOException>(() => Call(null, "CompareVersion", "1.1.1", "1.1.x"));
    }

    [Fact]
    public void InstalledJava_NeedsAnOkFileWithTheExpectedHash()
    {
        var dir = Boot.NewFolder();
        Directory.CreateDirectory(Path.Combine(dir, "bin"));
        File.WriteAllText(Path.Combine(dir, "bin", "javaw.exe"), "");
        var hash = new string('a', 64);
        // bin/javaw.exe alone is not enough: without .ok the result is null.
        Assert.Null(Call(null, "InstalledJava", dir, hash));
        File.WriteAllText(Path.Combine(dir, ".ok"), "abc");
        // With no expected hash, .ok text of abc is still refused, while 64 b characters pass
        // below.
        Assert.Null(Call(null, "InstalledJava", dir, null));
        File.WriteAllText(Path.Combine(dir, ".ok"), new string('b', 64));
        // A 64-character .ok that differs from the expected hash is refused.
        Assert.Null(Call(null, "InstalledJava", dir, hash));
        Assert.NotNull(Call(null, "InstalledJava", dir, null));
    }

    [Fact]
    public void ReadManifest_RefusesAnOlderIssuedAndStoresANewerOne()
    {
        var form = NewForm(out var appDir);
        var key = (string)Call(null, "ReadReleasePublicKey");
        // ReadManifest keeps the accepted Issued as decimal text in release- plus the manifest
        // name plus .issued, under appDir.
        var marker = Path.Combine(appDir, "release-launcher-manifest.json.issued");
        UpdateServer.Publish(Release, "launcher-manifest.json", "Launcher.jar", UpdateServer.Jar("L"), "1.0", 5);
        Call(form, "ReadManifest", "launcher-manifest.json", key);
        Assert.Equal("5", File.ReadAllText(marker));
        UpdateServer.Publish(Release, "launcher-manifest.json", "Launcher.jar", UpdateServer.Jar("L"), "0.9", 4);
        // Issued 4 is below the stored 5, so it is refused and the marker keeps 5.
        Assert.Throws<IOException>(() => Call(form, "ReadManifest", "launcher-manifest.json", key));
        Assert.Equal("5", File.ReadAllText(marker));
        UpdateServer.Publish(Release, "launcher-manifest.json", "Launcher.jar", UpdateServer.Jar("L"), "1.1", 6);
        Call(form, "ReadManifest", "launcher-manifest.json", key);
        Assert.Equal("6", File.ReadAllText(marker));
    }

    [Fact]
    public void UpdateJar_RefusesAFileReplacedAfterPublishing()
    {
        var form = NewForm(out var appDir);
        var jar = Path.Combine(appDir, "Launcher.jar");
        UpdateServer.Publish(Release, "launcher-manifest.json", "Launcher.jar", UpdateServer.Jar("L"), "1.0", 1);
        var published = Path.Combine(Release, "Launcher.jar");
        var length = new FileInfo(published).Length;
        // Zeros of the original length pass the size check and fail the hash check.
        File.WriteAllBytes(published, new byte[length]);
        var ex = Assert.Throws<IOException>(() => Call(form, "UpdateJar", jar, "javaw.exe"));
        Assert.Contains("Контрольная сумма", ex.Message);
        // One byte longer fails on size.
        File.WriteAllBytes(published, new byte[length + 1]);
        ex = Assert.Throws<IOException>(() => Call(form, "UpdateJar", jar, "javaw.exe"));
        Assert.Contains("Размер файла", ex.Message);
        // After both refusals only the issued marker remains: no JAR and no partial download is
        // left in appDir.
        Assert.Equal(new[] { "release-launcher-manifest.json.issued" },
                     Array.ConvertAll(Directory.GetFiles(appDir), Path.GetFileName));
    }

    [Fact]
    public void ValidateJar_RefusesAJarWithoutManifest()
    {
        var path = Path.Combine(Boot.NewFolder(), "Launcher.jar");
        File.WriteAllBytes(path, UpdateServer.Jar(null));
        // A manifest with no Main-Class is accepted here, while a ZIP without META-INF/MANIFEST.MF
        // is not.
        Call(null, "ValidateJar", path);
        File.WriteAllBytes(path, UpdateServer.Zip("Main.class", new byte[1]));
        Assert.Throws<IOException>(() => Call(null, "ValidateJar", path));
    }

    [Fact]
    public void RestoreInterruptedUpdate_RollsBackAndRemovesTheMarkerLast()
    {
        var jar = Path.Combine(Boot.NewFolder(), "Launcher.jar");
        File.WriteAllText(jar, "new");
        File.WriteAllText(jar + ".pending", "fresh");
        // A fresh marker with no .backup means there was no earlier JAR, so the new one is deleted
        // and then the marker.
        Call(null, "RestoreInterruptedUpdate", jar);
        Assert.False(File.Exists(jar));
        Assert.False(File.Exists(jar + ".pending"));

        File.WriteAllText(jar, "new");
        File.WriteAllText(jar + ".backup", "old");
        File.WriteAllText(jar + ".pending", "replace");
        // A replace marker puts .backup back over the JAR and removes both extra files.
        Call(null, "RestoreInterruptedUpdate", jar);
        Assert.Equal("old", File.ReadAllText(jar));
        Assert.False(File.Exists(jar + ".backup") || File.Exists(jar + ".pending"));

        // A rollback that fails keeps the marker, so the next start repeats it.
        File.Delete(jar);
        // A directory at the JAR path makes the rollback fail.
        Directory.CreateDirectory(jar);
        File.WriteAllText(jar + ".pending", "fresh");
        Assert.ThrowsAny<Exception>(() => Call(null, "RestoreInterruptedUpdate", jar));
        Assert.True(File.Exists(jar + ".pending"));
    }

    [Fact]
    public void VerifyManifestSignature_RefusesAKeyUnder2048Bits()
    {
        var bytes = Encoding.UTF8.GetBytes("{}");
        using (var rsa = new RSACryptoServiceProvider(1024))
        {
            var signature = rsa.SignData(bytes, "SHA256");
            // The signature itself is valid; the refusal comes from the 1024-bit public key alone.
            Assert.Throws<IOException>(() => Call(null, "VerifyManifestSignature", bytes, signature, rsa.ToXmlString(false)));
        }
    }

    [Fact]
    public void AcquireInstallLock_RefusesASecondHolder()
    {
        var form = NewForm(out _);
        // The returned lock is IDisposable and is held until the using block ends.
        using ((IDisposable)Call(form, "AcquireInstallLock"))
        {
            // A second acquire from the same process and folder is refused while the first is
            // held.
            var ex = Assert.Throws<IOException>(() => Call(form, "AcquireInstallLock"));
            Assert.Contains("Другой экземпляр", ex.Message);
        }
    }
}
