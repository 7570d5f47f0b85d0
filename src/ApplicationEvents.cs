/*
 * Keeps one licence context for the whole process, created on first request under a lock, and
 * turns process exit into the YJm event so exit handlers need not subscribe to the AppDomain
 * themselves. LicenseLost is raised with a null sender, and RemoveSession passes a key on to the
 * channel session registry.
 */
using System;
using Licensing;

/// <summary>
/// Holds the one licence context of the process and the events raised around it.
/// </summary>
internal static class ApplicationEvents
{
    internal delegate void ExitHandler();

    internal static event ExitHandler YJm;

    internal static event EventHandler LicenseLost;

    private static readonly object instanceLock = new object();
    private static LicenseModel.LicenseContext context;

    static ApplicationEvents()
    {
        AppDomain.CurrentDomain.ProcessExit += (sender, args) => YJm?.Invoke();
    }

    internal static LicenseModel.LicenseContext Instance()
    {
        // The lock makes concurrent first calls share a single context instead of each creating
        // one.
        lock (instanceLock)
        {
            if (context == null)
                context = new LicenseModel.LicenseContext();
            return context;
        }
    }

    internal static void RaiseLicenseLost() => LicenseLost?.Invoke(null, EventArgs.Empty);

    internal static void RemoveSession(string key) => ActivationLicenseProvider.ChannelSession.CloseSession(key);
}
