using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace RapidoSetup {

static class Meta {
    public const string Product = "Rapido";
    public const string Version = "1.0.0";
    public const string DirName = Product;
    public const string ExeName = Product + ".exe";
    // Mono gives "" for Program Files, so there this is relative to the working directory.
    public static string DefaultDir {
        get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), DirName); }
    }
}

// What the build embeds in this exe: the header logo and, as payload/NAME, the product's files.
static class Payload {
    const string Prefix = "payload/";
    static readonly Assembly Exe = typeof(Payload).Assembly;

    public static Image Logo() { return Image.FromStream(Exe.GetManifestResourceStream("logo.png")); }

    public static IEnumerable<string> Files() {
        foreach (string r in Exe.GetManifestResourceNames())
            if (r.StartsWith(Prefix)) yield return r.Substring(Prefix.Length);
    }

    public static long Size() {
        long n = 0;
        foreach (string f in Files())
            using (Stream s = Exe.GetManifestResourceStream(Prefix + f)) n += s.Length;
        return n;
    }

    public static void Write(string file, string dir) {
        using (Stream s = Exe.GetManifestResourceStream(Prefix + file))
        using (FileStream o = File.Create(Path.Combine(dir, file)))
            s.CopyTo(o);
    }
}
}
