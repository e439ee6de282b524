/*
 * Checks the form styling DDialog.SetLayout applies for each office variant. It also checks how
 * DProgress and DTransferProgress map steps or byte counts onto a DProgressbar and write the
 * transfer rate into a label.
 */
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Backend.Tests.Settings;
using Quanedex.Common;
using Xunit;

namespace Backend.Tests;

public class DialogTests
{
    [Fact]
    public void SetLayout_GivesEachProductItsLook()
    {
        using var folders = new SettingsFolders();
        using (var form = new Form())
        {
            DDialog.SetLayout(form, fixedSize: true, showLogo: true);
            Assert.Equal(Color.FromArgb(208, 224, 240), form.BackColor);
            Assert.StartsWith(DOffice.MainTitle + " - ", form.Text);
            Assert.Equal(FormBorderStyle.FixedSingle, form.FormBorderStyle);
            Assert.NotNull(form.Icon);
            Assert.Single(form.Controls.OfType<PictureBox>());
        }

        // Another office variant gives another background colour and still a logo that carries an
        // image.
        DConfiguration.SysOfficeVariant = DOfficeVariant.TalrotorLohn;
        using (var form = new Form())
        {
            DDialog.SetLayout(form, fixedSize: false, showLogo: true);
            Assert.Equal(Color.FromArgb(224, 224, 224), form.BackColor);
            Assert.NotNull(form.Controls.OfType<PictureBox>().Single().Image);
        }
    }

    [Fact]
    public void Progress_MapsStepsIntoItsRange_AndDropsOvershoot()
    {
        using var form = new Form();
        var bar = new DProgressbar(form, 10, 10, 200);
        // Shown so that the bar's Visible can read true; WinForms reports controls of a hidden
        // form as not visible.
        form.Show();

        // Maps 10 steps onto bar values 20 to 60: after 5 steps the bar is at 20 + 5/10 × 40 = 40.
        var progress = new DProgress(bar, 20, 60);
        progress.Init(10);
        for (int i = 0; i < 5; i++)
            progress.SetProgress();
        Assert.Equal(40, bar.Value);
        Assert.True(bar.Visible);

        // Step 11 lies beyond the 10 set by Init and is dropped; adding 5 to the 5 already done
        // reaches step 10, the top of the range, 60.
        progress.SetProgress(11);
        Assert.Equal(40, bar.Value);
        progress.AddProgress(5);
        Assert.Equal(60, bar.Value);

        // Back at 0 the bar and its label disappear.
        new DProgress(bar);
        Assert.False(bar.Visible);
    }

    [Fact]
    public void TransferProgress_ShowsTheRate_AndTheReconnect()
    {
        using var form = new Form();
        var bar = new DProgressbar(form, 10, 10, 200);
        var label = new Label { Parent = form, Text = "Senden" };
        form.Show();

        var progress = new DTransferProgress(bar, label);
        Assert.False(progress.Initialized);
        progress.Init(1000);
        progress.SetProgress(500, 12);
        Assert.Equal(50, bar.Value);
        Assert.Equal("Senden (Transfer: 12 KB/s)", label.Text);

        // A negative rate keeps the last shown rate in the label while the bar still moves to 600
        // of 1000.
        progress.SetProgress(600, -1);
        Assert.Equal(60, bar.Value);
        Assert.Equal("Senden (Transfer: 12 KB/s)", label.Text);

        // The reconnect message replaces the label text, and the next rate restores the original
        // Senden text with the new rate.
        progress.ReconnectMsg();
        Assert.StartsWith("Verbindungsabbruch", label.Text);
        progress.SetProgress(700, 8);
        Assert.Equal("Senden (Transfer: 8 KB/s)", label.Text);
    }
}
