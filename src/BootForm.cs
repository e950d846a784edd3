/*
 * Runs a borderless WinForms splash window whose background thread first updates the boot exe
 * itself, then ensures a Java runtime and the launcher JAR are current, starts the JAR with javaw
 * and closes. The boot, JRE and launcher manifests are each fetched with a detached signature,
 * checked against an RSA public key embedded as a resource, and rejected if their issued stamp is
 * older than the one stored locally. The worker reports through volatile fields that a 120 ms UI
 * timer repaints, and on failure a retry button starts the worker again. JAR replacement is
 * journaled with .pending and .backup files under an exclusive lock file, so a replacement cut
 * short is rolled back on the next run.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.IO.Compression;
using System.Web.Script.Serialization;

internal class BootForm : Form
{
    /// <summary>
    /// Prefix for every download: the environment variable overrides the built-in default, and file
    /// paths are appended by plain concatenation, so the value needs a trailing slash.
    /// </summary>
    static readonly string BASE = Environment.GetEnvironmentVariable("GLOWSHARD_BASE_URL") ?? "https://updates.example/";
    /// <summary>
    /// Compared against the boot manifest version in SelfUpdate and handed to the launcher through
    /// GLOWSHARD_BOOT_VERSION.
    /// </summary>
    const string BOOT_VERSION = "1.1.1";
    /// <summary>
    /// Palette for OnPaint: SLOT is the empty progress track and GOLD_HI marks the leading lit
    /// segments.
    /// </summary>
    static readonly Color BG = Color.FromArgb(18, 16, 20);
    static readonly Color RED = Color.FromArgb(133, 54, 67);
    static readonly Color GOLD = Color.FromArgb(253, 192, 112);
    static readonly Color GOLD_HI = Color.FromArgb(254, 232, 167);
    static readonly Color TEXT = Color.FromArgb(244, 239, 230);
    static readonly Color DIM = Color.FromArgb(167, 159, 168);
    static readonly Color SLOT = Color.FromArgb(13, 11, 15);

    /// <summary>
    /// Forwarded, with double quotes stripped, both to a restarted boot exe and to the launcher.
    /// </summary>
    readonly string[] args;
    /// <summary>
    /// Per-user folder under ApplicationData that holds the lock file, the JAR and its journal
    /// files, the JRE folders and the issued-stamp markers.
    /// </summary>
    readonly string appDir;
    Image logo;
    /// <summary>
    /// Written by the worker thread and read by OnPaint on the UI thread, so they are volatile
    /// rather than locked.
    /// </summary>
    volatile string status = "Подготовка…", sub = "";
    /// <summary>
    /// A fraction from 0 to 1; any negative value switches OnPaint to the running indeterminate
    /// bar.
    /// </summary>
    volatile float progress = -1;
    /// <summary>
    /// While set, OnPaint shows the retry button instead of the bar, and only then does a click in
    /// RetryRect restart the worker.
    /// </summary>
    volatile bool failed;
    /// <summary>
    /// Advanced once per timer tick and read only by the indeterminate animation.
    /// </summary>
    int tick;
    /// <summary>
    /// Press point in client coordinates, used to drag the borderless window.
    /// </summary>
    Point dragFrom;
    /// <summary>
    /// A WinForms timer, so Tick runs on the UI thread and can call Invalidate directly.
    /// </summary>
    readonly Timer anim = new Timer();

    public BootForm(string[] args)
    {
        this.args = args;
        appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Glowshard");

        Text = "Glowshard";
        // Without a border, closing and dragging are handled by the mouse handlers below and drawn
        // by OnPaint.
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(480, 176);
        BackColor = BG;
        // Avoids flicker, since the whole form is repainted every 120 ms.
        DoubleBuffered = true;
        ShowInTaskbar = true;
        // If the icon lookup fails, the form keeps its default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        try
        {
            // The logo is optional: if the resource is missing or cannot be read, logo stays null
            // and OnPaint skips it.
            var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
            if (s != null) logo = Image.FromStream(s);
        }
        catch { }

        // Repainting on every tick is the only way worker status changes reach the screen.
        anim.Interval = 120;
        anim.Tick += (o, e) => { tick++; Invalidate(); };
        anim.Start();

        MouseDown += (o, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // The 40×34 px top-right area matches the cross drawn in OnPaint, and a click there
            // ends the whole process, including a running worker.
            if (e.X > ClientSize.Width - 40 && e.Y < 34) Environment.Exit(0);
            // failed is cleared before a new worker thread starts, and the return keeps a retry
            // click from becoming a drag start.
            if (failed && RetryRect().Contains(e.Location)) { failed = false; StartWork(); return; }
            dragFrom = e.Location;
        };
        MouseMove += (o, e) =>
        {
            // Moves the form by the pointer's offset from the press point; the pressed spot stays
            // under the cursor, so dragFrom needs no update.
            if (e.Button == MouseButtons.Left)
                Location = new Point(Location.X + e.X - dragFrom.X, Location.Y + e.Y - dragFrom.Y);
        };

        // Work starts only after the form is visible, so the first status line gets painted.
        Shown += (o, e) => StartWork();
    }

    /// <summary>
    /// The same rectangle serves for hit-testing and drawing; it sits at y 128, where the progress
    /// bar otherwise is.
    /// </summary>
    Rectangle RetryRect() { return new Rectangle(ClientSize.Width - 150, 128, 126, 30); }

    /// <summary>
    /// A background thread, so closing or exiting does not wait for a download that is still
    /// running.
    /// </summary>
    void StartWork()
    {
        var th = new System.Threading.Thread(Work);
        th.IsBackground = true;
        th.Start();
    }

    /// <summary>
    /// The three writes are separate volatile stores; the next timer tick shows them.
    /// </summary>
    void Set(string status, string sub, float progress)
    {
        this.status = status; this.sub = sub; this.progress = progress;
    }

    /// <summary>
    /// Runs the boot sequence on the worker thread; every exception ends in the retry state instead
    /// of leaving the thread.
    /// </summary>
    void Work()
    {
        try
        {
            Directory.CreateDirectory(appDir);

            bool restartingSelf;
            // Any self-update failure, whether network, signature or manifest, is swallowed so the
            // current exe carries on.
            try
            {
                restartingSelf = SelfUpdate();
            }
            catch (Exception)
            {
                restartingSelf = false;
            }
            // A new exe has been started, so this instance closes; BeginInvoke is needed because
            // Close must run on the UI thread.
            if (restartingSelf) { BeginInvoke((MethodInvoker)Close); return; }             // запускается новый EXE

            // The lock stays held until the launcher has started or the update has failed, so two
            // boot instances cannot move the same files at once.
            using (FileStream installLock = AcquireInstallLock())
            {
                string jar = Path.Combine(appDir, "Launcher.jar");
                // Runs before the JAR is checked, so a replacement cut short on an earlier run is
                // rolled back first.
                RestoreInterruptedUpdate(jar);

                // --- Java (ставится один раз, дальше уже есть) ---
                Set("Проверяем Java…", "", -1);
                // A missing or rejected JRE manifest leaves this null, and then only a JRE that is
                // already installed can be used.
                Manifest jreManifest = null;
                try { jreManifest = ReadManifest("jre/manifest.json", ReadReleasePublicKey()); }
                catch (Exception) { }
                // With a manifest, only a JRE matching its hash counts; without one, any earlier
                // installed JRE is accepted.
                string javaw = FindJava(jreManifest);
                if (javaw == null && jreManifest != null)
                {
                    // If installing the manifest's JRE fails, any older installed JRE is used
                    // instead; the error is rethrown only when none exists.
                    try { javaw = InstallJava(jreManifest); }
                    catch (Exception)
                    {
                        javaw = FindJava(null);
                        if (javaw == null) throw;
                    }
                }
                // Reached only when no manifest could be read and no JRE is installed, so the
                // message points at the connection.
                if (javaw == null) throw new IOException("Нет связи с сервером Glowshard. Проверь интернет и нажми «Повторить».");

                // --- сам лаунчер ---
                Set("Проверяем обновления…", "", -1);
                bool restartingLauncher = false;
                // A network error is ignored only when a JAR exists and no replacement is pending,
                // and then that JAR starts; other errors, or any error on a first install, end in
                // the retry state.
                try { restartingLauncher = UpdateJar(jar, javaw); }
                catch (WebException) when (!File.Exists(jar + ".pending") && File.Exists(jar)) { }
                // When UpdateJar installed a new JAR, it has already started it and waited for it
                // to be ready, so it is not started twice.
                if (!restartingLauncher)
                {
                    Set("Запускаем лаунчер…", "", 1);
                    // With a null ready file, StartLauncher only checks for a crash right after
                    // start.
                    StartLauncher(javaw, jar, null);
                }
            }

            BeginInvoke((MethodInvoker)Close);
        }
        catch (Exception ex)
        {
            // Network errors get a general retry hint; other exceptions show their own message,
            // which for failures thrown here is already written for the user.
            var msg = ex is WebException ? "Не получилось скачать файлы. Проверь интернет и нажми «Повторить»."
                                         : ex.Message;
            Set("Что-то пошло не так", msg, 0);
            // Set last, after the error text, so the retry state is painted with its message.
            failed = true;
        }
    }

    /// <summary>
    /// The returned stream is the lock itself: FileShare.None blocks any other opener until the
    /// caller disposes it.
    /// </summary>
    FileStream AcquireInstallLock()
    {
        var path = Path.Combine(appDir, "update.lock");
        try
        {
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException ex)
        {
            // The low 16 bits of HResult hold the Win32 error code; 32 and 33 become the 'another
            // instance is updating' message, and any other failure is rethrown unchanged.
            int code = ex.HResult & 0xffff;
            if (code == 32 || code == 33)
                throw new IOException("Другой экземпляр уже обновляет Glowshard. Дождись его запуска и повтори.", ex);
            throw;
        }
    }

    /// <summary>
    /// Starts the JAR with javaw; with readyFile null it only watches for an early failure,
    /// otherwise it polls up to 45 s for the launcher to write "ready" into that file.
    /// </summary>
    void StartLauncher(string javaw, string jar, string readyFile)
    {
        var sb = new StringBuilder("-Dlauncher.noJavaCheck=true -Dfile.encoding=UTF-8 -jar \"" + jar + "\"");
        // Quotes are stripped, so each forwarded argument stays a single quoted argument.
        foreach (var a in args) sb.Append(" \"").Append(a.Replace("\"", "")).Append('"');
        var lp = new ProcessStartInfo(javaw, sb.ToString());
        lp.WorkingDirectory = appDir;
        lp.UseShellExecute = false;
        // Drops an inherited ready-file variable, so a normal start is never taken for a
        // verification run.
        lp.EnvironmentVariables.Remove("GLOWSHARD_READY_FILE");
        lp.EnvironmentVariables["GLOWSHARD_BOOT_VERSION"] = BOOT_VERSION;
        lp.EnvironmentVariables["GLOWSHARD_BOOT_PATH"] = Application.ExecutablePath;
        if (readyFile != null) lp.EnvironmentVariables["GLOWSHARD_READY_FILE"] = readyFile;
        using (var p = Process.Start(lp))
        {
            if (p == null) throw new IOException("Не удалось запустить лаунчер.");
            if (readyFile == null)
            {
                // Still running after 1500 ms counts as started, and so does an exit with code 0
                // within that time.
                if (p.WaitForExit(1500) && p.ExitCode != 0)
                    throw new IOException("Лаунчер завершился при запуске. Код " + p.ExitCode + ".");
                return;
            }
            bool ready = false;
            try
            {
                var timer = Stopwatch.StartNew();
                // Stops after 45 s or when the process exits; WaitForExit(100) also serves as the
                // 100 ms poll delay.
                while (timer.Elapsed < TimeSpan.FromSeconds(45) && !p.WaitForExit(100))
                {
                    // If the file cannot be read yet, for example while the launcher is still
                    // writing it, the next poll tries again.
                    try { ready = File.Exists(readyFile) && File.ReadAllText(readyFile) == "ready"; }
                    catch (IOException) { continue; }
                    // Readiness counts only while the process is still running.
                    if (ready && !p.HasExited) return;
                    ready = false;
                }
                // Reached on timeout or when the process exits without ever reporting ready; the
                // caller then rolls back.
                throw new IOException("Новая версия не запустилась.");
            }
            finally
            {
                // A launcher that never reported ready is killed and awaited, so the old JAR can
                // be put back without the new one running.
                if (!ready && !p.HasExited) { p.Kill(); p.WaitForExit(); }
            }
        }
    }

    /// <summary>
    /// Compares dot-separated numbers, with missing parts counted as 0: "1.2" against "1.2.0" gives
    /// 0 and "1.10" against "1.9" gives 1, and a non-numeric part throws.
    /// </summary>
    static int CompareVersion(string a, string b)
    {
        var aParts = a.Split('.');
        var bParts = b.Split('.');
        for (int i = 0; i < Math.Max(aParts.Length, bParts.Length); i++) {
            int x = 0, y = 0;
            if (i < aParts.Length && !int.TryParse(aParts[i], out x)) throw new IOException("Неверная версия: " + a);
            if (i < bParts.Length && !int.TryParse(bParts[i], out y)) throw new IOException("Неверная версия: " + b);
            if (x != y) return x.CompareTo(y);
        }
        return 0;
    }

    /// <summary>
    /// Returns true only when a newer exe is in place and started; false means this exe carries on.
    /// </summary>
    bool SelfUpdate()
    {
        string exe = Application.ExecutablePath;
        // The running exe is renamed to .old rather than overwritten, and that leftover is removed
        // on the next start by the TryDelete below.
        string backup = exe + ".old";
        string staged = exe + ".new";
        TryDelete(backup);
        Set("Проверяем загрузчик…", "", -1);
        var m = ReadManifest("boot-manifest.json", ReadReleasePublicKey());
        // Equal or older versions are skipped: a manifest version of 1.1.1 against BOOT_VERSION
        // 1.1.1 compares as 0.
        if (CompareVersion(m.Version, BOOT_VERSION) <= 0) return false;
        if (!m.File.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Манифест загрузчика должен ссылаться на EXE.");
        try
        {
            // The hash check is an exact string match against Download's lowercase hex, so the
            // manifest hash must be lowercase too.
            if (Download(BASE + m.File, staged, "Обновляем Glowshard…", m.Size) != m.Sha256)
                throw new IOException("Контрольная сумма загрузчика не совпадает.");
            // If moving the new exe into place fails, the old one is moved back, so the exe path
            // is never left empty.
            File.Move(exe, backup);
            try { File.Move(staged, exe); }
            catch { File.Move(backup, exe); throw; }
        }
        finally { TryDelete(staged); }
        // The new exe starts with the same arguments, quotes stripped, in its own folder.
        var lp = new ProcessStartInfo(exe, ""); var sb = new StringBuilder();
        foreach (var a in args) sb.Append(" \"").Append(a.Replace("\"", "")).Append('"');
        lp.Arguments = sb.ToString(); lp.UseShellExecute = false; lp.WorkingDirectory = Path.GetDirectoryName(exe);
        Process.Start(lp);
        return true;
    }

    // ---------- Java ----------
    string JreRoot() { return Path.Combine(appDir, "jre"); }
    /// <summary>
    /// Each JRE lives in a folder named after its archive hash, so a manifest with a new hash
    /// installs next to older JREs.
    /// </summary>
    string JreInstallDir(Manifest m) { return Path.Combine(JreRoot(), "sha256-" + m.Sha256); }

    /// <summary>
    /// A folder counts only if bin\javaw.exe exists and .ok holds 64 hex digits that match
    /// expectedHash, ignoring case, when one is given.
    /// </summary>
    static string InstalledJava(string dir, string expectedHash)
    {
        var javaw = Path.Combine(dir, "bin", "javaw.exe");
        // InstallJava writes .ok after extraction and before moving the folder into place, so a
        // partial extraction never has one.
        var ready = Path.Combine(dir, ".ok");
        if (!File.Exists(javaw) || !File.Exists(ready)) return null;
        var recorded = File.ReadAllText(ready).Trim();
        if (!Regex.IsMatch(recorded, "\\A[0-9a-fA-F]{64}\\z")
            || (expectedHash != null && !string.Equals(recorded, expectedHash, StringComparison.OrdinalIgnoreCase)))
            return null;
        return javaw;
    }

    string FindJava(Manifest m)
    {
        // Also checks a folder named after the manifest version, which is accepted only if its .ok
        // records the same hash.
        if (m != null)
            return InstalledJava(JreInstallDir(m), m.Sha256)
                ?? InstalledJava(Path.Combine(JreRoot(), m.Version), m.Sha256);
        if (!Directory.Exists(JreRoot())) return null;
        string newest = null;
        DateTime newestTime = DateTime.MinValue;
        foreach (var d in Directory.GetDirectories(JreRoot()))
        {
            // Skips staging folders left by installs that are running or were cut short.
            if (Path.GetFileName(d).StartsWith(".staging-", StringComparison.Ordinal)) continue;
            var j = InstalledJava(d, null);
            // Of several valid JREs, the one whose .ok was written most recently wins.
            var installedAt = File.GetLastWriteTimeUtc(Path.Combine(d, ".ok"));
            if (j != null && (newest == null || installedAt > newestTime)) { newest = j; newestTime = installedAt; }
        }
        return newest;
    }

    /// <summary>
    /// Downloads and extracts inside a unique staging folder under the JRE root and then moves the
    /// Java root into place, so the target folder only appears once complete.
    /// </summary>
    string InstallJava(Manifest m)
    {
        Directory.CreateDirectory(JreRoot());
        var target = JreInstallDir(m);
        var stage = Path.Combine(JreRoot(), ".staging-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(stage);
        try
        {
            var zip = Path.Combine(stage, "download.part");
            var hash = Download(BASE + "jre/" + m.File, zip, "Скачиваем Java (один раз)", m.Size);
            if (hash != m.Sha256) throw new IOException("Файл Java скачался с ошибкой. Нажми «Повторить».");
            Set("Распаковываем Java…", "это займёт несколько секунд", -1);
            var unpacked = Path.Combine(stage, "unpacked");
            ZipFile.ExtractToDirectory(zip, unpacked);
            string jroot = null;
            // Accepts javaw at the archive top level or inside a top-level folder; the first such
            // folder found is used.
            if (File.Exists(Path.Combine(unpacked, "bin", "javaw.exe"))) jroot = unpacked;
            else foreach (var d in Directory.GetDirectories(unpacked))
                    if (File.Exists(Path.Combine(d, "bin", "javaw.exe"))) { jroot = d; break; }
            if (jroot == null) throw new IOException("В архиве Java нет javaw.exe.");
            File.WriteAllText(Path.Combine(jroot, ".ok"), m.Sha256);
            // An existing target failed InstalledJava, so it is moved into staging to be deleted
            // with it, and moved back if the new move fails.
            if (Directory.Exists(target))
            {
                var old = Path.Combine(stage, "invalid");
                Directory.Move(target, old);
                try { Directory.Move(jroot, target); }
                catch { Directory.Move(old, target); throw; }
            }
            else Directory.Move(jroot, target);
            return Path.Combine(target, "bin", "javaw.exe");
        }
        finally { TryDeleteDir(stage); }
    }

    // ---------- сеть ----------
    static HttpWebRequest Request(string url, int timeout)
    {
        // Redirects are not followed, so a 3xx comes back as a non-200 status, which the callers
        // reject.
        var r = (HttpWebRequest)WebRequest.Create(url);
        r.UserAgent = "GlowshardBoot/1.1";
        r.AllowAutoRedirect = false;
        // Timeout limits the wait for the response, and ReadWriteTimeout limits each stream read.
        r.Timeout = timeout; r.ReadWriteTimeout = timeout;
        return r;
    }

    /// <summary>
    /// Reads a body of at most 64 KiB, used for manifests and signatures; a larger body or a
    /// non-200 status throws.
    /// </summary>
    static byte[] GetSmallFile(string url)
    {
        using (var resp = (HttpWebResponse)Request(url, 15_000).GetResponse())
        using (var rs = resp.GetResponseStream())
        using (var ms = new MemoryStream())
        {
            if (resp.StatusCode != HttpStatusCode.OK) throw new IOException("Не удалось получить манифест.");
            var buf = new byte[4096];
            int n;
            while ((n = rs.Read(buf, 0, buf.Length)) != 0)
            {
                // Checked before each write, so the buffer never grows past 65,536 bytes.
                if (ms.Length + n > 64 * 1024) throw new IOException("Манифест слишком большой.");
                ms.Write(buf, 0, n);
            }
            return ms.ToArray();
        }
    }

    // ---------- скачивание файла, возвращает sha256 ----------
    string Download(string url, string path, string title, long expectedSize)
    {
        // Streams the body into path, which FileMode.Create truncates, while hashing and reporting
        // progress; returns the SHA-256 as lowercase hex.
        using (var resp = (HttpWebResponse)Request(url, 30_000).GetResponse())
        using (var rs = resp.GetResponseStream())
        using (var fs = new FileStream(path, FileMode.Create, FileAccess.Write))
        using (var sha = SHA256.Create())
        {
            if (resp.StatusCode != HttpStatusCode.OK) throw new IOException("Сервер не выдал файл обновления.");
            // Size is checked up front only when both the manifest and Content-Length give one,
            // since -1 means the header is absent.
            if (expectedSize > 0 && resp.ContentLength >= 0 && resp.ContentLength != expectedSize)
                throw new IOException("Размер файла не совпадает с манифестом.");
            // With expectedSize 0 and no header, total is -1, which turns off the length checks
            // and shows an indeterminate bar.
            long total = expectedSize > 0 ? expectedSize : resp.ContentLength;
            long done = 0;
            var buf = new byte[8192 * 8];
            int n;
            var started = DateTime.UtcNow;
            while ((n = rs.Read(buf, 0, buf.Length)) > 0)
            {
                done += n;
                // Throws as soon as the body runs past the expected length, before the extra bytes
                // are written.
                if (total > 0 && done > total) throw new IOException("Файл обновления длиннее ожидаемого.");
                fs.Write(buf, 0, n);
                sha.TransformBlock(buf, 0, n, null, 0);
                // The 0.5 s floor keeps early speed readings down: 3 MiB received after 0.2 s
                // shows as 6.0 MiB/s.
                var secs = Math.Max(0.5, (DateTime.UtcNow - started).TotalSeconds);
                var spd = (done / 1048576.0 / secs).ToString("0.0");
                // MiB counts use integer division, so 5,500,000 of 52,428,800 bytes shows as 5 of
                // 50.
                Set(title, total > 0 ? (done / 1048576) + " из " + (total / 1048576) + " МБ · " + spd + " МБ/с"
                                     : (done / 1048576) + " МБ",
                    total > 0 ? (float)done / total : -1);
            }
            // A body that is too short is rejected too, so a hash is returned only for a complete
            // file.
            if (total > 0 && done != total) throw new IOException("Файл обновления скачался не полностью.");
            // Flush(true) writes the data to disk before callers rename the file into place.
            fs.Flush(true);
            // Closes the hash with an empty final block; buf only has to be a non-null array here.
            sha.TransformFinalBlock(buf, 0, 0);
            return Hex(sha.Hash);
        }
    }

    static string Hex(byte[] hash)
    {
        var sb = new StringBuilder(hash.Length * 2);
        // "x2" gives lowercase digits, which the == comparisons with manifest hashes depend on.
        foreach (byte b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    static bool MatchesManifest(string path, Manifest manifest)
    {
        // The size check comes first, so a file that cannot match is never hashed.
        if (!File.Exists(path) || new FileInfo(path).Length != manifest.Size) return false;
        using (var fs = File.OpenRead(path)) using (var sha = SHA256.Create())
            return Hex(sha.ComputeHash(fs)) == manifest.Sha256;
    }

    /// <summary>
    /// The key ships inside the exe; if it is missing, whichever update asked for it fails.
    /// </summary>
    static string ReadReleasePublicKey()
    {
        using (var resource = Assembly.GetExecutingAssembly()
                   .GetManifestResourceStream("launcher-release-public-key.xml"))
        {
            if (resource == null) throw new IOException("В загрузчике нет ключа проверки обновлений.");
            using (var reader = new StreamReader(resource)) return reader.ReadToEnd();
        }
    }

    /// <summary>
    /// Fetches the resource and its .sig, checks the RSA signature over the raw bytes before
    /// parsing, then applies a per-resource floor on the issued stamp.
    /// </summary>
    Manifest ReadManifest(string resource, string publicKey)
    {
        var bytes = GetSmallFile(BASE + resource);
        var signatureText = Encoding.UTF8.GetString(GetSmallFile(BASE + resource + ".sig"));
        // The signature is base64 text; surrounding whitespace and a leading BOM are removed
        // first.
        var signature = Convert.FromBase64String(signatureText.Trim().TrimStart('\uFEFF'));
        VerifyManifestSignature(bytes, signature, publicKey);
        var manifest = Manifest.Parse(Encoding.UTF8.GetString(bytes));
        // The marker name comes from the resource path: "jre/manifest.json" becomes
        // "release-jre-manifest.json.issued".
        var marker = Path.Combine(appDir, "release-" + resource.Replace('/', '-') + ".issued");
        long lastIssued = 0;
        try
        {
            if (File.Exists(marker))
                long.TryParse(File.ReadAllText(marker).Trim(), out lastIssued);
        }
        catch (IOException) { /* first seen timestamp becomes the local rollback floor */ }
        // An equal stamp passes, so the same manifest can be fetched again; an older one is
        // refused and a newer one raises the floor. An unreadable marker leaves 0, which accepts
        // any stamp.
        if (manifest.Issued < lastIssued)
            throw new IOException("Сервер выдал устаревший манифест обновления.");
        if (manifest.Issued > lastIssued)
            File.WriteAllText(marker, manifest.Issued.ToString());
        return manifest;
    }

    static void VerifyManifestSignature(byte[] bytes, byte[] signature, string publicKey)
    {
        // The key is loaded into a throwaway provider that is not saved in the key store.
        using (var rsa = new RSACryptoServiceProvider(new CspParameters(24)))
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(publicKey);
            // A key under 2048 bits fails whatever the signature; VerifyData checks a PKCS#1 v1.5
            // RSA signature over SHA-256.
            if (rsa.KeySize < 2048 ||
                !rsa.VerifyData(bytes, CryptoConfig.MapNameToOID("SHA256"), signature))
                throw new IOException("Подпись манифеста не прошла проверку.");
        }
    }

    /// <summary>
    /// Only confirms that the file opens as a zip with a JAR manifest entry; a file that is not a
    /// zip throws from OpenRead.
    /// </summary>
    static void ValidateJar(string path)
    {
        using (var archive = ZipFile.OpenRead(path))
        {
            if (archive.GetEntry("META-INF/MANIFEST.MF") == null)
                throw new IOException("В файле лаунчера нет манифеста JAR.");
        }
    }

    /// <summary>
    /// .pending exists only while a replacement is under way: with a .backup the old JAR goes back;
    /// with no backup and "fresh", the new JAR goes because none existed before; with "replace" and
    /// no backup, the swap never happened and the JAR stays.
    /// </summary>
    static void RestoreInterruptedUpdate(string jar)
    {
        var pending = jar + ".pending";
        var backup = jar + ".backup";
        if (!File.Exists(pending)) return;
        if (File.Exists(backup))
        {
            // File.Replace puts the backup in the JAR's place, and the displaced new JAR is
            // discarded because no backup name is given.
            if (File.Exists(jar)) File.Replace(backup, jar, null);
            else File.Move(backup, jar);
        }
        else if (File.ReadAllText(pending) == "fresh")
            File.Delete(jar);
        File.Delete(pending);
    }

    // ---------- JAR ----------
    bool UpdateJar(string jar, string javaw)
    {
        // The public key is embedded in the boot program, never fetched from the server.
        var m = ReadManifest("launcher-manifest.json", ReadReleasePublicKey());
        // Refuses a manifest that does not point to a .jar.
        if (!m.File.EndsWith(".jar", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Манифест должен ссылаться на JAR.");
        // Returns false, so the caller starts the existing JAR, when the file on disk already has
        // the manifest's size and hash.
        if (MatchesManifest(jar, m)) return false;
        var part = jar + ".part";
        try
        {
            // Downloads to .part next to the JAR, so the final rename stays in one folder; the
            // title depends on whether a JAR exists.
            var hash = Download(BASE + m.File, part, File.Exists(jar)? "Обновляем лаунчер…" : "Скачиваем лаунчер…", m.Size);
            if (hash != m.Sha256) throw new IOException("Контрольная сумма новой версии не совпадает.");
            ValidateJar(part);
            // Installing also starts the new JAR and waits until it is ready, so true means a
            // launcher is already running.
            InstallLauncher(javaw, jar, part, true);
            return true;
        }
        finally { TryDelete(part); }
    }

    /// <summary>
    /// Replaces the JAR under a journal: it writes .pending, swaps the files, starts the launcher,
    /// and on any failure restores from .backup.
    /// </summary>
    void InstallLauncher(string javaw, string jar, string part, bool verifyStartup)
    {
        // Unique for each attempt, so a stale file from an earlier run cannot count as ready.
        var readyMarker = Path.Combine(appDir, "ready-" + Guid.NewGuid().ToString("N"));
        var pending = jar + ".pending";
        var backup = jar + ".backup";
        var previous = jar + ".previous";
        var hadJar = File.Exists(jar);
        try
        {
            // The .backup left by the last successful update is kept as .previous, freeing the
            // name for File.Replace.
            if (File.Exists(backup)) { if (File.Exists(previous)) File.Replace(backup, previous, null); else File.Move(backup, previous); }
            // CreateNew throws if a .pending is already present.
            using (var stateFile = new FileStream(pending, FileMode.CreateNew,
                       FileAccess.Write, FileShare.None))
            {
                var state = Encoding.ASCII.GetBytes(hadJar ? "replace" : "fresh");
                stateFile.Write(state, 0, state.Length);
                // Written to disk before any file moves, so a crash during the swap always leaves
                // the journal behind.
                stateFile.Flush(true);
            }
            try
            {
                // File.Replace keeps the current JAR as .backup, which RestoreInterruptedUpdate
                // uses for rollback.
                if (hadJar)
                    File.Replace(part, jar, backup);
                else
                    File.Move(part, jar);
                Set("Запускаем лаунчер…", "", 1);
                StartLauncher(javaw, jar, verifyStartup ? readyMarker : null);
            }
            catch
            {
                Set("Восстанавливаем предыдущую версию…", "", -1);
                // Rolls back at once instead of waiting for the next start; the journal is deleted
                // there as well.
                RestoreInterruptedUpdate(jar);
                throw;
            }
            // The journal is removed only after the launcher reports ready, which makes the new
            // JAR final; .backup stays until the next update.
            File.Delete(pending);
        }
        finally { TryDelete(readyMarker); }
    }

    /// <summary>
    /// Cleanup helpers that swallow every error.
    /// </summary>
    static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }
    static void TryDeleteDir(string p) { try { if (Directory.Exists(p)) Directory.Delete(p, true); } catch { } }

    // ---------- отрисовка ----------
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // Nearest-neighbour scaling keeps the logo's pixels sharp.
        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
        g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        int w = ClientSize.Width, h = ClientSize.Height;

        // фирменный фон — те же шахматные клетки, что в лаунчере
        using (var b = new SolidBrush(Color.FromArgb(22, 19, 24)))
            for (int y = 0; y < h; y += 16)
                for (int x = (y / 16 % 2) * 16; x < w; x += 32)
                    g.FillRectangle(b, x, y, 16, 16);

        // A red strip across the top and a 3 px black frame are drawn over the checkerboard.
        using (var br = new SolidBrush(RED)) g.FillRectangle(br, 0, 0, w, 6);
        using (var bp = new Pen(Color.Black, 3)) g.DrawRectangle(bp, 1, 1, w - 3, h - 3);

        // логотип
        if (logo != null) g.DrawImage(logo, 24, 28, 56, 59);

        using (var f = new Font("Segoe UI Black", 18, GraphicsUnit.Pixel))
        using (var br = new SolidBrush(TEXT))
            g.DrawString("GLOWSHARD", f, br, 96, 30);

        // The status text turns pale red in the failed state.
        using (var f = new Font("Segoe UI", 15, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var br = new SolidBrush(failed ? Color.FromArgb(255, 176, 160) : GOLD))
            g.DrawString(status, f, br, 96, 58);
        // The sub text wraps inside a 40 px tall box to the right of the logo.
        using (var f = new Font("Segoe UI", 13, FontStyle.Regular, GraphicsUnit.Pixel))
        using (var br = new SolidBrush(DIM))
            g.DrawString(sub, f, br, new RectangleF(96, 80, w - 120, 40));

        // крестик
        using (var p = new Pen(DIM, 2))
        {
            // The cross is centred inside the 40×34 px area that MouseDown treats as close.
            int cx = w - 22, cy = 20;
            g.DrawLine(p, cx - 5, cy - 5, cx + 5, cy + 5);
            g.DrawLine(p, cx + 5, cy - 5, cx - 5, cy + 5);
        }

        // In the failed state the retry button takes the progress bar's place, and painting ends
        // here.
        if (failed)
        {
            var rr = RetryRect();
            using (var b = new SolidBrush(GOLD)) g.FillRectangle(b, rr);
            using (var p = new Pen(Color.Black, 3)) g.DrawRectangle(p, rr);
            using (var f = new Font("Segoe UI Black", 13, GraphicsUnit.Pixel))
            using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
                g.DrawString("ПОВТОРИТЬ", f, Brushes.Black, rr, sf);
            return;
        }

        // полоска прогресса
        int x0 = 24, y0 = 128, maxW = w - 48, segH = 22;
        // A black 3 px border around the track.
        g.FillRectangle(Brushes.Black, x0 - 3, y0 - 3, maxW + 6, segH + 6);
        using (var b = new SolidBrush(SLOT)) g.FillRectangle(b, x0, y0, maxW, segH);

        // One segment per 10 px: a width of 480 gives maxW 432 and 43 segments, each 7 px wide
        // with a 3 px gap.
        int segs = maxW / 10;
        using (var fill = new SolidBrush(GOLD))
        using (var hi = new SolidBrush(GOLD_HI))
        {
            float p = progress;
            for (int i = 0; i < segs; i++)
            {
                bool on = false, top = false;
                if (p < 0)
                {
                    // бесконечный слайдер — бегущая жёлтая секция, как в лаунчере
                    int head = (tick % (segs + 6));
                    // A band of 6 segments ends at head and moves one segment per tick; head runs
                    // from 0 to segs+5, so the band enters on the left and leaves fully on the
                    // right before it wraps. At head 10, segments 4 to 9 light and 9 is
                    // highlighted.
                    on = i >= head - 6 && i < head;
                    top = (i == head - 1);
                }
                else
                {
                    // A segment lights when its left-edge fraction is below progress: at 0.5 with
                    // 43 segments, segments 0 to 21 light.
                    on = (float)i / segs < p;
                    // Highlights lit segments whose right edge lies within 3% of the fill edge; at
                    // 0.5 with 43 segments, that is segments 20 and 21.
                    top = on && (float)(i + 1) / segs >= p - 0.03f;
                }
                if (!on) continue;
                g.FillRectangle(top ? hi : fill, x0 + i * 10 + 2, y0 + 3, 7, segH - 6);
            }
        }
    }
}
