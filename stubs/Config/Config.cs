// Stand-in for config.exe, the product's configurator. The program loads it as an assembly for the
// forms Quanedex.BackupInfoForm and Quanedex.DemoStart, and starts it with /k for the
// registration, which never succeeds here: it ends with the exit code of a cancelled dialog.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Quanedex
{
    public static class Config
    {
        public static int Main(string[] args)
        {
            if (Array.IndexOf(args, "/k") >= 0)
            {
                Console.Error.WriteLine("Die Registrierung ist mit diesem Konfigurator nicht möglich.");
                return (int)DialogResult.Cancel;
            }

            Console.Error.WriteLine("usage: config.exe /k");
            return 1;
        }
    }

    /// <summary>
    /// The reminder to back up the data.
    /// </summary>
    public class BackupInfoForm : Form
    {
        public BackupInfoForm()
        {
            Text = "Datensicherung";
            ClientSize = new Size(400, 120);
            Controls.Add(new Label { Text = "Bitte sichern Sie Ihre Daten.", Bounds = new Rectangle(16, 16, 368, 40) });
            var ok = new Button { Text = "OK", Bounds = new Rectangle(150, 72, 100, 28), DialogResult = DialogResult.OK };
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }

    /// <summary>
    /// The notice shown when the demo version starts; owner is the window it belongs to.
    /// </summary>
    public class DemoStart : Form
    {
        public DemoStart(IntPtr owner)
        {
            Owner = owner == IntPtr.Zero ? null : FromHandle(owner) as Form;
            Text = "Demoversion";
            ClientSize = new Size(400, 120);
            Controls.Add(new Label { Text = "Dies ist die Demoversion.", Bounds = new Rectangle(16, 16, 368, 40) });
            var ok = new Button { Text = "OK", Bounds = new Rectangle(150, 72, 100, 28), DialogResult = DialogResult.OK };
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
