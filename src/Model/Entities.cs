/*
 * Stored rows for calendar integration. EspUserInformation is one user's link to a provider
 * account, holding its tokens, expiry, and flags for active, deleted, write-back and re-sign-in.
 * EspMasterParam holds a provider's OAuth client id, secret and scope, keyed by provider and
 * parameter ids.
 */
using Alpata.Model.General;

namespace GalbeLor.EmailServiceProviders.Model.Entities
{
    /// <summary>A user's calendar link (TblEspUserInformation).</summary>
    public class EspUserInformation : BaseEntity
    {
        public long IsletmeId { get; set; }
        public long? FirmaId { get; set; }
        public long? SubeId { get; set; }
        public long UserId { get; set; }
        public string? Email { get; set; }
        public string? AccessToken { get; set; }
        public string? RefreshToken { get; set; }
        public string? IdToken { get; set; }
        public string? Data { get; set; }
        /// <summary>
        /// ExpireDate is not nullable, so a link inserted without one stores DateTime.MinValue.
        /// </summary>
        public DateTime ExpireDate { get; set; }
        public bool Aktif { get; set; }
        public bool Silindi { get; set; }
        public bool WriteToProvider { get; set; }
        public bool ReLoginRequired { get; set; }
    }

    /// <summary>A provider's client parameters (TblEspMasterParam).</summary>
    public class EspMasterParam : BaseEntity
    {
        public int? ProviderType { get; set; }
        public int? GmailParamId { get; set; }
        public int? ParamTypeId { get; set; }
        public int? ParamKey { get; set; }
        public string? ClientId { get; set; }
        public string? ClientSecret { get; set; }
        public string? Scope { get; set; }
        public bool IsDeleted { get; set; }
        public bool Pasif { get; set; }
    }
}
