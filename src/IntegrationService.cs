/*
 * Manages a user's email service provider integration rows in TblEspUserInformation through a SQL
 * Server context created in the constructor. A user's current integration is the row matching the
 * business id, user id, Silindi=0 and Aktif=1. Activating an integration first deactivates that
 * current row, if one exists, and carries its WriteToProvider flag over to the new one. Both
 * changes are sent in a single execute call. Removal and deactivation only change flags, so the
 * rows stay in the table.
 */
using Alpata.Data;
using Alpata.Helper;
using Alpata.Model.General;
using Microsoft.Extensions.Configuration;
using GalbeLor.EmailServiceProviders.Model.Entities;
using GalbeLor.EmailServiceProviders.Model.Interfaces;
using System.Data;

namespace GalbeLor.EmailServiceProviders.Services
{
    public class IntegrationService : IIntegrationService
    {
        private readonly TSqlContext _galbelorDbContext;
        private readonly INoSqlService _noSqlService;
        private readonly IConfiguration _configuration;

        public IntegrationService
            (
            INoSqlService noSqlService,
            IConfiguration configuration)
        {
            _noSqlService = noSqlService;
            // The connection string is the stored "DbInfo:0" value with the configured DbSecurity
            // value appended; the constructor waits synchronously for the lookup.
            var conn = _noSqlService.GetString("DbInfo:0", "main").Result + configuration["Alpata.Data:DbSecurity"];
            _galbelorDbContext = new TSqlContext(conn, ConnectionType.SqlServer);
            _configuration = configuration;
        }

        /// <summary>
        /// Flips WriteToProvider on the user's current integration, so true becomes false and false
        /// becomes true. Returns false when there is no current integration.
        /// </summary>
        public async Task<bool> ChangeIntegrationWriteToProviderState(TokenInfo tokenInfo)
        {
            List<TSqlExec> sqlExec = new();
            var usersActiveIntegration = await _galbelorDbContext
                .FirstAsync<EspUserInformation>(new { IsletmeId = tokenInfo.IsletmeKodu, tokenInfo.UserId, Silindi = 0, Aktif = 1 });//active one
            if (usersActiveIntegration != null)
            {
                usersActiveIntegration.WriteToProvider = !usersActiveIntegration.WriteToProvider;
                sqlExec.Add(new TSqlExec()
                {
                    Command = DatabaseCommandHelper.TakeUpdateCommand(usersActiveIntegration),
                    Item = usersActiveIntegration
                });
                // Returns true only when the execute call reports at least one affected row.
                return await _galbelorDbContext.ExecuteAsync(sqlExec, true) > 0 ? true : false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns both active and passive integrations for the user, but leaves out soft-deleted
        /// ones.
        /// </summary>
        public async Task<IEnumerable<EspUserInformation>> GetAllIntegrationsByUserId(long userId)
        {
            return await _galbelorDbContext
                .QueryAsync<EspUserInformation>
                ($"SELECT * FROM TblEspUserInformation WHERE Silindi=0 AND UserId={userId}");
        }

        /// <summary>
        /// Uses the same match as the toggle method, which checks the result for null, so callers
        /// should expect null when there is no current integration.
        /// </summary>
        public async Task<EspUserInformation> GetUserIntegrationsByIsletme(TokenInfo tokenInfo)
        {
            return await _galbelorDbContext
               .FirstAsync<EspUserInformation>(new
               {
                   IsletmeId = tokenInfo.IsletmeKodu,
                   tokenInfo.UserId,
                   Silindi = 0,
                   Aktif = 1
               });
        }

        /// <summary>
        /// Soft delete: the row stays in the table but is marked deleted, inactive and not writing
        /// to the provider.
        /// </summary>
        public async Task<long> RemoveIntegration(EspUserInformation espUserInformation)
        {
            return await _galbelorDbContext.ExecuteAsync
              ($"Update TblEspUserInformation Set Silindi=1, Aktif=0,WriteToProvider=0 WHERE Id={espUserInformation.Id}");
        }

        /// <summary>
        /// Clears only Aktif, so Silindi and WriteToProvider keep their values.
        /// </summary>
        public async Task<long> SetIntegrationAsPassive(EspUserInformation espUserInformation)
        {
            return await _galbelorDbContext.ExecuteAsync
              ($"Update TblEspUserInformation Set Aktif=0 WHERE Id={espUserInformation.Id}");
        }

        public async Task<long> UpdateIntegrationStatus(EspUserInformation espUserInformation, TokenInfo tokenInfo)
        {
            List<TSqlExec> sqlExec = new();
            var otherActiveIntegratedMail = await _galbelorDbContext
                .FirstAsync<EspUserInformation>(new
                {
                    espUserInformation.IsletmeId,
                    espUserInformation.UserId,
                    Silindi = 0,
                    Aktif = 1
                });
            // WriteToProvider is copied before it is cleared, so the new integration inherits the
            // old setting. If the found row has the same Id as espUserInformation, both updates
            // hit one row and the later update leaves it active.
            if (otherActiveIntegratedMail != null)//if already another integration is active
            {
                espUserInformation.WriteToProvider = otherActiveIntegratedMail.WriteToProvider;
                otherActiveIntegratedMail.SetTokenForUpdate(tokenInfo);
                otherActiveIntegratedMail.Aktif = false;
                otherActiveIntegratedMail.WriteToProvider = false;
                sqlExec.Add(new TSqlExec()
                {
                    Command = DatabaseCommandHelper.TakeUpdateCommand(otherActiveIntegratedMail),
                    Item = otherActiveIntegratedMail
                });
            }
            espUserInformation.SetTokenForUpdate(tokenInfo);
            espUserInformation.Aktif = true;
            sqlExec.Add(new TSqlExec()
            {
                Command = DatabaseCommandHelper.TakeUpdateCommand(espUserInformation),
                Item = espUserInformation
            });
            // The deactivation, if any, is queued before the activation, and the call returns the
            // execute result.
            return await _galbelorDbContext.ExecuteAsync(sqlExec, true);
        }
    }
}
