namespace Ixtelin.Emily.UI
{
    /// <summary>
    /// Why an update check was asked for; App acts on the result by category.
    /// </summary>
    public enum UpdateCategory
    {
        forceUpdates,
        installConfigurator,
        UpdaterCheckTimerExpired,
        ConfiguratorWantsUpdates,
    }
}
