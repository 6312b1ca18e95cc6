/*
 * Provider, configuration-key and sync-status codes. Outlook is 2 in both provider enums, and
 * Synced is 1.
 */
namespace GalbeLor.EmailServiceProviders.Model.Helpers
{
    public enum GalbelorEmailServiceProviders
    {
        Outlook = 2
    }

    public enum OutlookConfigKeys
    {
        OutlookScope = 1
    }

    /// <summary>The provider of a meeting's event (MeetMaster.IntegratedProviderType).</summary>
    public enum EmailServiceProviderTypes
    {
        Outlook = 2
    }

    public enum TeledivitEmailSyncedStatues
    {
        Synced = 1
    }
}
