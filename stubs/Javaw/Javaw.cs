// Stand-in for the Java runtime's javaw.exe and the launcher it runs: both are separate programs
// that can't be had here. Like `java -jar`, it opens the JAR given after -jar and refuses one
// whose manifest names no Main-Class; otherwise it logs its start to launcher.log in its working
// folder, says "ready" through GLOWSHARD_READY_FILE and keeps running a few seconds.
using System;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading;

internal static class Javaw
{
    static int Main(string[] args)
    {
        int jar = Array.IndexOf(args, "-jar") + 1;
        if (jar > 0)
        {
            string manifest = "";
            using (var archive = ZipFile.OpenRead(args[jar]))
            {
                var entry = archive.GetEntry("META-INF/MANIFEST.MF");
                if (entry != null) using (var reader = new StreamReader(entry.Open())) manifest = reader.ReadToEnd();
            }
            if (!Regex.IsMatch(manifest, @"^Main-Class: *\S", RegexOptions.Multiline))
            {
                Console.Error.WriteLine("no main manifest attribute, in " + args[jar]);
                return 1;
            }
        }
        File.AppendAllText("launcher.log", string.Join(" ", args)
            + " GLOWSHARD_BOOT_VERSION=" + Environment.GetEnvironmentVariable("GLOWSHARD_BOOT_VERSION") + "\n");
        var ready = Environment.GetEnvironmentVariable("GLOWSHARD_READY_FILE");
        if (ready != null) File.WriteAllText(ready, "ready");
        Thread.Sleep(3000);
        return 0;
    }
}
