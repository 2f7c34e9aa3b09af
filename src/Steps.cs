using System;
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using Microsoft.Win32;

namespace RapidoSetup {

// The work of the install and the uninstall. Each step says one line; a step that fails throws,
// and the exception's Message is the reason shown and logged.
static class Steps {
    public delegate void Say(string line);

    const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\" + Meta.Product;
    const string Uninstaller = "uninstall.exe";
    // Each adapter's DNS servers before the install, a line "name<TAB>servers", empty when automatic.
    const string DnsFile = "dns.txt";

    static string Link(Environment.SpecialFolder folder) {
        return Path.GetFullPath(Path.Combine(Environment.GetFolderPath(folder), Meta.Product + ".url"));
    }

    public static void Install(string dir, bool desktop, bool startMenu, Say say) {
        dir = Path.GetFullPath(dir);
        Directory.CreateDirectory(dir);
        say("Folder " + dir);
        foreach (string f in Payload.Files()) {
            Payload.Write(f, dir);
            say("Wrote " + f);
        }
        string exe = Path.Combine(dir, Meta.ExeName), un = Path.Combine(dir, Uninstaller);
        File.Copy(typeof(Steps).Assembly.Location, un, true);
        say("Wrote " + Uninstaller);

        Netsh("advfirewall firewall add rule name=\"" + Meta.Product +
              "\" dir=in action=allow program=\"" + exe + "\" enable=yes");
        say("Firewall: allowed " + Meta.ExeName);

        using (StreamWriter w = new StreamWriter(Path.Combine(dir, DnsFile)))
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces()) {
                // Loopback and tunnels have no DNS servers of their own.
                if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                    n.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                string servers;
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(
                        @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + n.Id))
                    servers = k == null ? "" : (k.GetValue("NameServer") as string ?? "");
                servers = string.Join(",", servers.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries));
                w.WriteLine(n.Name + "\t" + servers);
                say("DNS of " + n.Name + ": " + (servers.Length > 0 ? servers : "automatic"));
            }

        foreach (string link in new[] { startMenu ? Link(Environment.SpecialFolder.Programs) : null,
                                          desktop ? Link(Environment.SpecialFolder.DesktopDirectory) : null }) {
            if (link == null) continue;
            // The shell folder is made when missing, as Mono's ~/Desktop may be. An Internet
            // shortcut is one that the shell opens without COM.
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            File.WriteAllText(link, "[InternetShortcut]\r\nURL=" + new Uri(exe).AbsoluteUri +
                "\r\nIconFile=" + exe + "\r\nIconIndex=0\r\n");
            say("Shortcut " + link);
        }

        using (RegistryKey k = Registry.LocalMachine.CreateSubKey(Key)) {
            k.SetValue("DisplayName", Meta.Product);
            k.SetValue("DisplayVersion", Meta.Version);
            k.SetValue("InstallLocation", dir);
            k.SetValue("DisplayIcon", exe);
            k.SetValue("UninstallString", "\"" + un + "\" /uninstall");
            k.SetValue("QuietUninstallString", "\"" + un + "\" /uninstall /silent");
        }
        say("Registered in Add/Remove Programs");
    }

    public static void Uninstall(Say say) {
        string dir;
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Key))
            dir = k == null ? null : k.GetValue("InstallLocation") as string;
        if (dir == null) throw new Exception(Meta.Product + " روی این کامپیوتر نصب نیست.");
        say("Found " + dir);

        foreach (string line in File.ReadAllLines(Path.Combine(dir, DnsFile))) {
            string[] p = line.Split('\t');
            string[] servers = p[1].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            string on = " dns name=\"" + p[0] + "\" ";
            if (servers.Length == 0) Netsh("interface ip set" + on + "dhcp");
            for (int i = 0; i < servers.Length; i++)
                Netsh(i == 0 ? "interface ip set" + on + "static " + servers[0]
                             : "interface ip add" + on + servers[i] + " index=" + (i + 1));
            say("DNS of " + p[0] + " set back to " + (servers.Length > 0 ? p[1] : "automatic"));
        }

        Netsh("advfirewall firewall delete rule name=\"" + Meta.Product + "\"");
        say("Firewall rule deleted");

        foreach (string link in new[] { Link(Environment.SpecialFolder.Programs),
                                          Link(Environment.SpecialFolder.DesktopDirectory) })
            if (File.Exists(link)) {
                File.Delete(link);
                say("Deleted " + link);
            }

        try {
            Directory.Delete(dir, true);
            say("Deleted " + dir);
        } catch (UnauthorizedAccessException) {
            // On Windows the running uninstaller can't delete its own file, so the folder goes
            // once this process has ended.
            Process.Start(new ProcessStartInfo("powershell", "-NoProfile -Command \"Wait-Process -Id " +
                Process.GetCurrentProcess().Id + "; Remove-Item -LiteralPath '" + dir + "' -Recurse -Force\"") {
                UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath()
            });
            say("Deleting " + dir + " once the uninstaller ends");
        }

        Registry.LocalMachine.DeleteSubKey(Key);
        say("Removed from Add/Remove Programs");
    }

    // Windows' netsh; an exit code other than 0 fails the step.
    static void Netsh(string args) {
        using (Process p = Process.Start(new ProcessStartInfo("netsh", args) {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true })) {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception("netsh " + args + ": " + output.Trim());
        }
    }
}
}
