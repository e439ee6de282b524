/*
 * Maps a count of finished steps onto a slice of a progress bar from worker threads. Every bar
 * update is marshalled to the bar's UI thread through Invoke. A caller builds it with an optional
 * bar and percent range, calls Init with the total step count, then advances with SetProgress or
 * AddProgress. All three share the stored current step.
 */
using System.Windows.Forms;

namespace Quanedex.Common;

/// <summary>
/// Progressbar für andere Threads
/// </summary>
public class DProgress : IDProgress
{
    private readonly DProgressbar? progressbar;
    private readonly int minpercent = 0;
    /// <summary>
    /// Together with minpercent this bounds the bar value; the single-argument constructor uses 0
    /// to 100.
    /// </summary>
    private readonly int maxpercent;
    private long maxvalue = 0;
    private long value = 0;

    public DProgress(DProgressbar? progressbar)
    {
        this.progressbar = progressbar;
        this.maxpercent = 100;

        // Achtung muss letzlich im ersten Progress passieren (Bug)
        progressbar?.Invoke(new MethodInvoker(() => { progressbar.Value = 0; }));
    }

    public DProgress(DProgressbar? progressbar, int minpercent, int maxpercent)
    {
        this.progressbar = progressbar;
        this.minpercent = minpercent;
        this.maxpercent = maxpercent;

        // Achtung muss letzlich im ersten Progress passieren (Bug)
        progressbar?.Invoke(new MethodInvoker(() => { progressbar.Value = minpercent; }));
    }

    #region IDProgress Members

    public void Init(long maxvalue)
    {
        this.maxvalue = maxvalue;
    }

    public void SetProgress()
    {
        if (this.value < this.maxvalue)
        {
            this.value++;
            // Example: range 0..100, maxvalue 200, value 50 gives 50 * 100 / 200 + 0 = 25;
            // multiplying before the long division keeps precision.
            this.progressbar?.Invoke(new MethodInvoker(() => { progressbar.Value = (int)(this.value * (this.maxpercent - this.minpercent) / this.maxvalue + this.minpercent); }));
        }
    }

    public void SetProgress(long value)
    {
        // A value above the total is ignored entirely, so both the stored step and the bar keep
        // their previous state.
        if (value <= this.maxvalue)
        {
            this.value = value;
            this.progressbar?.Invoke(new MethodInvoker(() => { progressbar.Value = (int)(value * (this.maxpercent - this.minpercent) / this.maxvalue + this.minpercent); }));
        }
    }

    public void AddProgress(long value)
    {
        // Adds to the last stored step, so an addition that would pass the total is dropped as a
        // whole.
        SetProgress(this.value + value);
    }

    #endregion
}
