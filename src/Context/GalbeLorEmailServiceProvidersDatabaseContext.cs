using Microsoft.EntityFrameworkCore;

namespace GalbeLor.EmailServiceProviders.Context
{
    /// <summary>The provider database's context; OutlookIntegrationService takes its connection.</summary>
    public class GalbeLorEmailServiceProvidersDatabaseContext : DbContext
    {
        public GalbeLorEmailServiceProvidersDatabaseContext(DbContextOptions<GalbeLorEmailServiceProvidersDatabaseContext> options) : base(options) { }
    }
}
