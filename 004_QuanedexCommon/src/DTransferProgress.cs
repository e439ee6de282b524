/*
 * Shows transferred bytes as a slice of a progress bar from worker threads, optionally adding the
 * transfer rate or a reconnect notice to a label. Every bar and label access is marshalled to the
 * bar's UI thread through Invoke. Callers construct it, call Init with the total size, which also
 * sets Initialized, and then report sizes through SetProgress. The label's text at construction
 * serves as the base that rate messages are appended to.
 */
using System.Windows.Forms;

namespace Quanedex.Common;

/// <summary>
/// Progressbar für andere Threads
/// </summary>
public class DTransferProgress : ITransferProgress
{
    private readonly DProgressbar? progressbar;
    /// <summary>
    /// Captured on the UI thread by the constructors that take a label; each rate update rebuilds
    /// the text from it, so suffixes do not pile up.
    /// </summary>
    private string? labeltext;
    private readonly Label? label;
    private readonly int minpercent = 0;
    private readonly int maxpercent;
    private long maxsize = 0;
    /// <summary>
    /// Set only by Init, so Initialized tells callers whether the total size is known yet.
    /// </summary>
    private bool initialized;

    public DTransferProgress(DProgressbar progressbar)
    {
        this.progressbar = progressbar;
        this.maxpercent = 100;

        // Achtung muss letzlich im ersten Progress passieren (Bug)
        progressbar.Invoke(new MethodInvoker(() => { progressbar.Value = 0; }));
    }

    public DTransferProgress(DProgressbar progressbar, Label label)
    {
        this.progressbar = progressbar;
        this.maxpercent = 100;
        this.label = label;

        // Achtung muss letzlich im ersten Progress passieren (Bug)
        progressbar.Invoke(new MethodInvoker(
                               () =>
                               {
                                   progressbar.Value = 0;
                                   this.labeltext = label.Text;
                               }
                           )
        );
    }

    public DTransferProgress(DProgressbar progressbar, int minpercent, int maxpercent)
    {
        this.progressbar = progressbar;
        this.minpercent = minpercent;
        this.maxpercent = maxpercent;

        // Achtung muss letzlich im ersten Progress passieren (Bug)
        progressbar.Invoke(new MethodInvoker(() => { progressbar.Value = minpercent; }));
    }

    public DTransferProgress(DProgressbar progressbar, Label label, int minpercent, int maxpercent)
    {
        this.progressbar = progressbar;
        this.minpercent = minpercent;
        this.maxpercent = maxpercent;
        this.label = label;

        // Achtung muss letzlich im ersten Progress passieren (Bug)
        progressbar.Invoke(new MethodInvoker(
                               () =>
                               {
                                   progressbar.Value = minpercent;
                                   this.labeltext = label.Text;
                               }
                           )
        );
    }

    #region Members

    public void Init(long maxsize)
    {
        this.maxsize = maxsize;
        this.initialized = true;
    }

    public void SetProgress(long size, int rate)
    {
        progressbar!.Invoke(new MethodInvoker(
                               () =>
                               {
                                   // Example: range 20..80, maxsize 1000, size 500 gives 500 * 60
                                   // / 1000 + 20 = 50.
                                   progressbar.Value = (int)(size * (this.maxpercent - this.minpercent) / this.maxsize + this.minpercent);
                                   // A rate of -1 updates only the bar and leaves the label text
                                   // unchanged.
                                   if ((this.label != null) && (rate != -1))
                                   {
                                       this.label.Text = this.labeltext + " (Transfer: " + rate + " KB/s)";
                                       // Update repaints the label right away instead of waiting
                                       // for the message loop.
                                       this.label.Update();
                                   }
                               }
                           )
        );
    }

    public void ReconnectMsg()
    {
        progressbar!.Invoke(new MethodInvoker(
                               () =>
                               {
                                   if (this.label != null)
                                   {
                                       // Replaces the whole label text; the next SetProgress with
                                       // a rate restores the saved base text plus the rate.
                                       this.label.Text = "Verbindungsabbruch. Die Verbindung wird neu aufgebaut.";
                                       this.label.Update();
                                   }
                               }
                           )
        );
    }

    public bool Initialized => this.initialized;

    #endregion
}
