using Alpata.Model.General;

namespace GalbeLor.General.Model.Entities
{
    /// <summary>A time zone (TblGeneralTimeZone); Offset is "±HH:MM", TzCode a system time zone id.</summary>
    public class GeneralTimeZone : BaseEntity
    {
        public string? TzCode { get; set; }
        public string? Offset { get; set; }
        public string? Description { get; set; }
    }

    /// <summary>A registered user (TblSSOKullanici); TimeZone holds a TzCode.</summary>
    public class SSOKullanici : BaseEntity
    {
        public string? UserName { get; set; }
        public string? Name { get; set; }
        public string? SurName { get; set; }
        public string? TimeZone { get; set; }
        public bool Silindi { get; set; }
    }
}
