// Stand-in for the Glowshard update server (BASE), which can't be had here. It serves a release
// folder over HTTP on 127.0.0.1 and publishes files into it: each manifest describes the file as
// it is (size, lowercase SHA-256 hex) and is signed with the release private key beside this file,
// the pair of the public key embedded in Glowshard.exe.
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public sealed class UpdateServer : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    readonly string root;

    public UpdateServer(string root, int port)
    {
        this.root = root;
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        while (true)
        {
            HttpListenerContext context;
            try { context = listener.GetContext(); }
            catch (Exception) { return; }
            using (var response = context.Response)
            {
                // One request a connection: under load, Mono's HttpWebRequest now and then fails
                // with ReceiveFailure when it reuses a kept-alive connection to this listener.
                response.KeepAlive = false;
                var path = Path.Combine(root, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (!File.Exists(path)) { response.StatusCode = 404; continue; }
                var bytes = File.ReadAllBytes(path);
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }
    }

    public void Dispose() { listener.Close(); }

    /// <summary>
    /// Writes content as file beside the manifest (File is relative to the manifest's folder), then
    /// the manifest that describes it and its signature.
    /// </summary>
    public static void Publish(string root, string manifest, string file, byte[] content, string version, long issued)
    {
        var folder = Path.Combine(root, Path.GetDirectoryName(manifest));
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, file), content);
        var json = "{\"Version\":\"" + version + "\",\"File\":\"" + file + "\",\"Size\":" + content.Length
                   + ",\"Sha256\":\"" + Sha256(content) + "\",\"Issued\":" + issued + "}";
        var bytes = Encoding.UTF8.GetBytes(json);
        File.WriteAllBytes(Path.Combine(root, manifest), bytes);
        using (var key = Assembly.GetExecutingAssembly().GetManifestResourceStream("release-private-key.xml"))
        using (var reader = new StreamReader(key))
        using (var rsa = new RSACryptoServiceProvider())
        {
            rsa.PersistKeyInCsp = false;
            rsa.FromXmlString(reader.ReadToEnd());
            File.WriteAllText(Path.Combine(root, manifest + ".sig"), Convert.ToBase64String(rsa.SignData(bytes, "SHA256")));
        }
    }

    /// <summary>Lowercase SHA-256 hex, as a manifest gives it.</summary>
    public static string Sha256(byte[] content)
    {
        var hash = new StringBuilder();
        using (var sha = SHA256.Create())
            foreach (var b in sha.ComputeHash(content)) hash.Append(b.ToString("x2"));
        return hash.ToString();
    }

    /// <summary>A release: the runtime archive holding javaw as jre/bin/javaw.exe, and a launcher JAR.</summary>
    public static void PublishRelease(string root, string javaw, long issued)
    {
        Publish(root, "jre/manifest.json", "jre.zip", Zip("jre/bin/javaw.exe", File.ReadAllBytes(javaw)), "17", issued);
        Publish(root, "launcher-manifest.json", "Launcher.jar", Jar("Launcher"), "1.0", issued);
    }

    /// <summary>A JAR whose META-INF/MANIFEST.MF names mainClass, or no Main-Class when it is null.</summary>
    public static byte[] Jar(string mainClass)
    {
        return Zip("META-INF/MANIFEST.MF", Encoding.ASCII.GetBytes(
            "Manifest-Version: 1.0\r\n" + (mainClass == null ? "" : "Main-Class: " + mainClass + "\r\n")));
    }

    public static byte[] Zip(string entry, byte[] content)
    {
        using (var ms = new MemoryStream())
        {
            using (var archive = new ZipArchive(ms, ZipArchiveMode.Create))
            using (var s = archive.CreateEntry(entry).Open())
                s.Write(content, 0, content.Length);
            return ms.ToArray();
        }
    }

    // UpdateServer.exe <port> <folder>: publishes a release built from the javaw.exe beside this
    // program into an empty folder, then serves the folder until stopped.
    static void Main(string[] args)
    {
        var root = Path.GetFullPath(args[1]);
        if (!File.Exists(Path.Combine(root, "launcher-manifest.json")))
            PublishRelease(root, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "javaw.exe"),
                           DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        using (new UpdateServer(root, int.Parse(args[0])))
        {
            Console.WriteLine("Serving " + root + " at http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
