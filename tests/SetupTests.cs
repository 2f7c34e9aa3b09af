using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share HKLM, netsh's state and the working directory, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RapidoSetup {

// Run as root, under Xvfb, with stubs/ first on PATH (the README's test command).
public class SetupTests : IDisposable {
    const string Key = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Rapido";
    readonly string _dir = Path.Combine(Path.GetTempPath(), "rapido-test-" + Guid.NewGuid().ToString("N"));
    readonly List<string> _lines = new List<string>();

    public SetupTests() {
        Directory.CreateDirectory(_dir);
        Environment.SetEnvironmentVariable("NETSH_STATE", Path.Combine(_dir, "netsh.state"));
        // Mono's Program Files and Programs folders are the working directory.
        Environment.CurrentDirectory = _dir;
    }

    public void Dispose() {
        Environment.CurrentDirectory = Path.GetTempPath();
        Registry.LocalMachine.DeleteSubKeyTree(Key, false);
        Directory.Delete(_dir, true);
    }

    static T Get<T>(Wizard w, string field) {
        return (T)typeof(Wizard).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(w);
    }

    static Wizard Open(bool removing) {
        Wizard w = new Wizard(removing);
        w.Show();
        return w;
    }

    // Clicks the main button and pumps messages until the done page (2) or the failure page (3).
    static int Go(Wizard w) {
        typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(Get<Flat>(w, "_go"), new object[] { EventArgs.Empty });
        Stopwatch t = Stopwatch.StartNew();
        while (Get<int>(w, "_page") < 2 && t.Elapsed.TotalSeconds < 60) {
            Application.DoEvents();
            Thread.Sleep(20);
        }
        return Get<int>(w, "_page");
    }

    static int[] Marks(Wizard w) {
        return Get<Panel>(w, "_body").Controls.OfType<Mark>().Select(m => m.State).ToArray();
    }

    string Netsh() { return File.ReadAllText(Path.Combine(_dir, "netsh.state")); }

    int Run(string args) {
        using (Process p = Process.Start(new ProcessStartInfo(typeof(Wizard).Assembly.Location, args) {
                UseShellExecute = false, WorkingDirectory = _dir })) {
            p.WaitForExit();
            return p.ExitCode;
        }
    }

    [Fact]
    public void Wizard_installs_into_the_chosen_folder() {
        string app = Path.Combine(_dir, "app");
        using (Wizard w = Open(false)) {
            Assert.Equal("نصب", Get<Flat>(w, "_go").Text);
            Assert.Equal(Meta.DefaultDir, Get<TextBox>(w, "_path").Text);
            Get<TextBox>(w, "_path").Text = app;
            Get<Tick>(w, "_desktop").Checked = false;
            Assert.Equal(2, Go(w));
            Assert.Contains("Registered in Add/Remove Programs", Get<TextBox>(w, "_log").Text);
        }
        Assert.True(File.Exists(Path.Combine(app, Meta.ExeName)));
        Assert.True(File.Exists(Path.Combine(app, "uninstall.exe")));
        Assert.True(File.Exists(Path.Combine(_dir, "Rapido.url")));
        Assert.Contains("rule\tRapido\t", Netsh());
        using (RegistryKey k = Registry.LocalMachine.OpenSubKey(Key))
            Assert.Equal("\"" + Path.Combine(app, "uninstall.exe") + "\" /uninstall", k.GetValue("UninstallString"));
    }

    [Fact]
    public void Wizard_removes_what_was_installed() {
        string app = Path.Combine(_dir, "app");
        Steps.Install(app, false, true, _lines.Add);
        using (Wizard w = Open(true)) {
            Assert.Equal(Theme.Danger, Get<Flat>(w, "_go").Fill);
            Assert.Equal(2, Go(w));
        }
        Assert.False(Directory.Exists(app));
        Assert.False(File.Exists(Path.Combine(_dir, "Rapido.url")));
        Assert.DoesNotContain("rule\t", Netsh());
        Assert.Null(Registry.LocalMachine.OpenSubKey(Key));
    }

    [Fact]
    public void Wizard_shows_the_reason_when_a_step_fails() {
        File.WriteAllText(Path.Combine(_dir, "file"), "");
        using (Wizard w = Open(false)) {
            Get<TextBox>(w, "_path").Text = Path.Combine(_dir, "file", "app");
            Assert.Equal(3, Go(w));
            Assert.Contains("FAILED: " + Get<Label>(w, "_sub").Text, Get<TextBox>(w, "_log").Text);
        }
        Assert.Null(Registry.LocalMachine.OpenSubKey(Key));
    }

    [Fact]
    public void Silent_install_and_uninstall_exit_with_their_codes() {
        Assert.Equal(0, Run("/S"));
        Assert.True(File.Exists(Path.Combine(_dir, Meta.DirName, Meta.ExeName)));
        Assert.Equal(0, Run("/uninstall /silent"));
        Assert.False(Directory.Exists(Path.Combine(_dir, Meta.DirName)));
        Assert.Equal(2, Run("/SILENT /Uninstall"));
        Assert.Contains("Rapido روی این کامپیوتر نصب نیست.",
            File.ReadAllText(Path.Combine(Path.GetTempPath(), "rapido-setup.log")));
    }

    [Theory]
    [InlineData("1.1.1.1 8.8.8.8", "1.1.1.1,8.8.8.8")]
    [InlineData(null, "dhcp")]
    public void Uninstall_sets_each_adapters_dns_back(string recorded, string back) {
        NetworkInterface n = NetworkInterface.GetAllNetworkInterfaces()
            .First(i => i.NetworkInterfaceType != NetworkInterfaceType.Loopback);
        string key = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + n.Id;
        try {
            if (recorded != null) Registry.LocalMachine.CreateSubKey(key).SetValue("NameServer", recorded);
            Steps.Install(Path.Combine(_dir, "app"), false, false, _lines.Add);
            Steps.Uninstall(_lines.Add);
        } finally {
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
        }
        Assert.Contains("dns\t" + n.Name + "\t" + back + "\n", Netsh());
    }

    [DllImport("libc")] static extern int seteuid(int uid);

    [Fact]
    public void Welcome_page_blocks_the_install_without_administrator_rights() {
        using (Wizard w = Open(false)) {
            Assert.Equal(new[] { 1, 1 }, Marks(w));
            Assert.True(Get<Flat>(w, "_go").Enabled);
        }
        // As nobody, the user that Mono counts as no administrator.
        Assert.Equal(0, seteuid(65534));
        Wizard u;
        try { u = Open(false); } finally { seteuid(0); }
        using (u) {
            Assert.Equal(new[] { 3, 1 }, Marks(u));
            Assert.False(Get<Flat>(u, "_go").Enabled);
            Assert.Equal("این کامپیوتر یکی از پیش‌نیازها را ندارد — ردیف قرمز بالا.", Get<Label>(u, "_sub").Text);
        }
    }

    [Fact]
    public void Welcome_page_warns_of_too_little_space_and_still_allows_the_install() {
        // A full 1 MB drive, mounted where Mono's Program Files is.
        string small = Path.Combine(_dir, "small");
        Directory.CreateDirectory(small);
        Process.Start("sh", "-c 'truncate -s 1M img && mkfs.ext2 -q img && mount -o loop img small && " +
            "(cat /dev/zero > small/fill; true)'").WaitForExit();
        try {
            Environment.CurrentDirectory = small;
            using (Wizard w = Open(false)) {
                Assert.Equal(new[] { 1, 2 }, Marks(w));
                Assert.True(Get<Flat>(w, "_go").Enabled);
            }
        } finally {
            Environment.CurrentDirectory = _dir;
            Process.Start("umount", small).WaitForExit();
        }
    }

    [Theory]
    [InlineData("پیش‌نیازها", true)]
    [InlineData("Run as administrator", false)]
    [InlineData("12.5 MB آزاد", true)]
    public void Rtl_has_right_to_left_letters(string text, bool has) {
        Assert.Equal(has, Rtl.Has(text));
    }
}
}
