using System.Collections.Generic;
using System.IO;
using System.Security.Principal;

namespace RapidoSetup {

// A row of the welcome page's prerequisites. Only one that fails and is Fatal blocks the install.
class Prereq {
    public string Name;
    public string Detail;
    public bool Ok;
    public bool Fatal;

    /// <summary>
    /// The checks that the install steps rely on, in the order shown.
    /// </summary>
    public static List<Prereq> All() {
        // The install writes under Program Files, into HKLM and into the firewall.
        bool admin = new WindowsPrincipal(WindowsIdentity.GetCurrent())
            .IsInRole(WindowsBuiltInRole.Administrator);
        // The product's files and the uninstaller, a copy of this exe.
        long need = Payload.Size() + new FileInfo(typeof(Prereq).Assembly.Location).Length;
        // The drive of the default folder (on Mono, the mount that holds it).
        long free = new DriveInfo(Path.GetFullPath(Meta.DefaultDir)).AvailableFreeSpace;

        return new List<Prereq> {
            new Prereq {
                Name = "دسترسی مدیر", Fatal = true, Ok = admin,
                Detail = admin ? "هست" : "نیست؛ با Run as administrator باز کنید"
            },
            new Prereq {
                Name = "فضای خالی", Fatal = false, Ok = free >= need,
                Detail = string.Format("{0:0.#} MB آزاد، {1:0.##} MB لازم", free / 1048576.0, need / 1048576.0)
            }
        };
    }
}
}
