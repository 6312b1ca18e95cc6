// Stand-in for the maker's data library (Alpata.Model.General): the caller's token and the
// base of the entities.
namespace Alpata.Model.General
{
    public class TokenInfo
    {
        public long IsletmeKodu { get; set; }
        public long UserId { get; set; }
    }

    public class BaseEntity
    {
        public long Id { get; set; }
        public long? GuncelleyenId { get; set; }
        public DateTime? GuncellemeTarihi { get; set; }

        /// <summary>Records who updates the row and when.</summary>
        public void SetTokenForUpdate(TokenInfo tokenInfo)
        {
            GuncelleyenId = tokenInfo.UserId;
            GuncellemeTarihi = DateTime.UtcNow;
        }
    }
}
