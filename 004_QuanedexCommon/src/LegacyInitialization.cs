/*
 * Holds the application's configuration root in static state and passes it on to the legacy
 * settings and office layers. SetConfiguration stores the root, applies it once and subscribes to
 * its reload token. Each reload applies the configuration again and renews the subscription. Until
 * a root is set, Configuration and TryGetConfiguration return one shared empty root.
 */
using System;
using System.Collections.Generic;
using Quanedex.AppConfiguration;
using Microsoft.Extensions.Configuration;

namespace Quanedex.Common;

public static class LegacyInitialization
{
    public static bool ConfigurationIsSet => _configuration != null;

    public static IConfigurationRoot Configuration => _configuration ?? _emptyConfiguration;

    public static bool TryGetConfiguration(out IConfigurationRoot? configuration)
    {
        if (_configuration != null)
        {
            configuration = _configuration;
            return true;
        }

        configuration = _emptyConfiguration;
        return false;
    }

    public static void SetConfiguration(IConfigurationRoot configuration)
    {
        _configuration = configuration;

        ApplyConfiguration(configuration);
        RegisterSettingsDatabases(configuration);
    }

    public static IConfiguration DefaultConfiguration
    {
        // Built lazily on the first read from an office environment with no arguments, unless a
        // value was assigned first.
        get => _defaultConfiguration ??= DOffice.CreateDefaultConfiguration(DOffice.GetOfficeEnvironment(Array.Empty<string>(), null));
        set => _defaultConfiguration = value;
    }

    private static void ApplyConfiguration(IConfigurationRoot configuration)
    {
        LegacySettings.ApplyConfiguration(configuration);
        DOffice.ApplyConfiguration(configuration);
    }

    private static void RegisterSettingsDatabases(IConfigurationRoot configuration)
    {
        _changeRegistration?.Dispose();
        // A reload token fires only once, so the callback disposes its registration, reapplies the
        // settings and registers on the new token. Disposing the earlier registration first keeps
        // repeated SetConfiguration calls to a single subscription.
        _changeRegistration = configuration.GetReloadToken().RegisterChangeCallback(
            _ =>
            {
                _changeRegistration?.Dispose();
                ApplyConfiguration(configuration);
                RegisterSettingsDatabases(configuration);
            },
            null!
        );
    }

    private static IConfigurationRoot? _configuration;
    private static readonly IConfigurationRoot _emptyConfiguration = new ConfigurationRoot(new List<IConfigurationProvider>());
    private static IDisposable? _changeRegistration;
    private static IConfiguration? _defaultConfiguration;
}
