/*
 * Decides whether to prompt for a backup and shows the backup form loaded from the config
 * assembly. The form is owned by the main window when one exists. Both members use the date
 * captured at construction.
 */
using System;
using System.Windows.Forms;
using Quanedex.LegacyConfiguration;
using Quanedex.LegacyConfiguration.LegacyInformation;

namespace Quanedex.Common.StartSupport;

/// <summary>
/// Ruft das Backupprogramm auf.
/// </summary>
public class Backup
{
    private readonly DateTime _currentTimestamp = DateTime.Now.Date;

    public bool IsBackupRequired
    {
        get
        {
            DateTime borderdate = this._currentTimestamp - TimeSpan.FromDays(60d);
            if (DConfiguration.SysBackupDlg)
            {
                // A backup is required when the prompt is enabled and either no backup is recorded
                // or the last one is on or before the date 60 days back: exactly 60 days counts,
                // 59 does not.
                return DConfiguration.SysLastBackup != null && DConfiguration.SysLastBackup <= borderdate
                       || DConfiguration.SysLastBackup == null;
            }
            return false;
        }
    }

    public void Show()
    {
        // The date is stored before the form opens, so the prompt counts as done however the
        // dialog ends.
        DConfiguration.SysLastBackup = this._currentTimestamp;
        using Form frm = (Form)Activator.CreateInstance(Configurator.GetConfigType("Quanedex.BackupInfoForm"));
        var testForm = DOffice.MainWindow;
        switch (testForm)
        {
            case null:
                frm.ShowDialog();
                break;
            default:
                frm.ShowDialog(testForm);
                break;
        }
    }
}
