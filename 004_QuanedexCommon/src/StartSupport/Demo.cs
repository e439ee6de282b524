using System;

namespace Quanedex.Common.StartSupport;

/// <summary>
/// Stellt den Demo-Dialog "DemoStart" im Konfigurator zur Verfügung.
/// </summary>
public class Demo
{
    private readonly IntPtr _hwndOwner;

    public Demo(IntPtr hwndOwner)
    {
        _hwndOwner = hwndOwner;
    }

    /// <summary>
    /// Zeigt den Demo-Dialog als modales Fenster an.
    /// </summary>
    public void Show()
    {
        // Late-bound creation; the type must have a constructor taking the owner handle.
        dynamic txtf = Activator.CreateInstance(Configurator.GetConfigType("Quanedex.DemoStart"), this._hwndOwner);
        txtf.ShowDialog();
    }
}
