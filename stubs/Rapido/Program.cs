// Stand-in for the product's release files, which this repository does not hold: the setup embeds
// this program's build as Meta.ExeName, and Launch starts it, so it only opens a window with its name.
using System.Drawing;
using System.Windows.Forms;

static class Program {
    static void Main() {
        Application.Run(new Form {
            Text = "Rapido",
            Controls = { new Label { Text = "Rapido", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter } }
        });
    }
}
