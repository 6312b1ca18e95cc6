using Alpata.Data;
using Microsoft.Extensions.Configuration;

namespace GalbeLor.MEET.Model.Helpers
{
    public static class DbContextHelper
    {
        /// <summary>A meeting's database: its connection string in the NoSQL store under ConferenceDb / the Guid, with the security suffix.</summary>
        public static TSqlContext GetContextByConferenceGuid(Guid guid, INoSqlService noSqlService, IConfiguration configuration) =>
            new TSqlContext(noSqlService.GetString("ConferenceDb", guid.ToString()).Result + configuration["Alpata.Data:DbSecurity"], ConnectionType.SqlServer);
    }

    public enum MeetTypes
    {
        Meeting = 1
    }

    /// <summary>A participant's role (MeetParticipant.RoleId); Member equals ConferenceRolEnum.Participant.</summary>
    public enum MeetParticipantTypes
    {
        Member = 2
    }
}
