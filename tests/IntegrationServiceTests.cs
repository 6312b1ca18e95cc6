/*
 * Tests IntegrationService's bookkeeping of a user's provider links directly on the database rows.
 * Each test inserts EspUserInformation rows for business 1 and user 5, calls one method, and reads
 * the rows back. Together they require that a user has only one active link at a time and that
 * write-back moves with the active link. They also require that removing a link is a soft delete
 * that clears its flags.
 */
using Alpata.Model.General;
using GalbeLor.EmailServiceProviders.Model.Entities;
using GalbeLor.EmailServiceProviders.Services;

namespace GalbeLor.EmailServiceProviders.Tests
{
    public class IntegrationServiceTests
    {
        private readonly TestDatabase _db = new();
        private readonly IntegrationService _service;
        /// <summary>
        /// Business 1 and user 5 match the rows that Link inserts, so the methods taking this token
        /// find them.
        /// </summary>
        private readonly TokenInfo _token = new() { IsletmeKodu = 1, UserId = 5 };

        public IntegrationServiceTests() => _service = new IntegrationService(_db.NoSql, _db.Configuration);

        private EspUserInformation Link(string email, bool active = false, bool writeBack = false, bool deleted = false) =>
            _db.Insert(new EspUserInformation { IsletmeId = 1, UserId = 5, Email = email, Aktif = active, WriteToProvider = writeBack, Silindi = deleted });

        [Fact]
        public async Task ListsTheUsersUndeletedLinks()
        {
            Link("a@example.com");
            Link("b@example.com", deleted: true);
            // A row for user 6 in the same business must not appear in user 5's list.
            _db.Insert(new EspUserInformation { IsletmeId = 1, UserId = 6, Email = "c@example.com" });

            var links = await _service.GetAllIntegrationsByUserId(5);

            Assert.Equal("a@example.com", Assert.Single(links).Email);
        }

        [Fact]
        public async Task ReadsTheActiveLink()
        {
            Link("a@example.com");
            var active = Link("b@example.com", active: true);

            // The non-active link was inserted first, so this checks that the Aktif row is chosen,
            // not the first one.
            Assert.Equal(active.Id, (await _service.GetUserIntegrationsByIsletme(_token)).Id);
        }

        [Fact]
        public async Task FlipsWriteBackOfTheActiveLink()
        {
            var active = Link("a@example.com", active: true);

            // Each call returns true and inverts the flag, so two calls bring it back to false.
            Assert.True(await _service.ChangeIntegrationWriteToProviderState(_token));
            Assert.True(_db.Get<EspUserInformation>(active.Id).WriteToProvider);
            Assert.True(await _service.ChangeIntegrationWriteToProviderState(_token));
            Assert.False(_db.Get<EspUserInformation>(active.Id).WriteToProvider);
        }

        [Fact]
        public async Task FlippingWithNoActiveLinkWritesNothing()
        {
            var passive = Link("a@example.com");

            // With no active link the call returns false and no row changes.
            Assert.False(await _service.ChangeIntegrationWriteToProviderState(_token));
            Assert.False(_db.Get<EspUserInformation>(passive.Id).WriteToProvider);
        }

        [Fact]
        public async Task ActivatesALink()
        {
            var link = Link("a@example.com");

            Assert.Equal(1, await _service.UpdateIntegrationStatus(link, _token));
            var row = _db.Get<EspUserInformation>(link.Id);
            Assert.True(row.Aktif);
            // The updater id is taken from the token's UserId, 5.
            Assert.Equal(5, row.GuncelleyenId);
        }

        [Fact]
        public async Task ActivatingRetiresTheOtherActiveLinkAndTakesItsWriteBack()
        {
            var old = Link("a@example.com", active: true, writeBack: true);
            var link = Link("b@example.com");

            // Two rows are written: the old active link is retired and the new one activated.
            // Write-back moves over with activation.
            Assert.Equal(2, await _service.UpdateIntegrationStatus(link, _token));
            var retired = _db.Get<EspUserInformation>(old.Id);
            var activated = _db.Get<EspUserInformation>(link.Id);
            Assert.False(retired.Aktif);
            Assert.False(retired.WriteToProvider);
            Assert.True(activated.Aktif);
            Assert.True(activated.WriteToProvider);
        }

        [Fact]
        public async Task SetsALinkPassiveKeepingItsWriteBack()
        {
            var link = Link("a@example.com", active: true, writeBack: true);

            // Going passive changes only Aktif and leaves write-back as it was.
            Assert.Equal(1, await _service.SetIntegrationAsPassive(link));
            var row = _db.Get<EspUserInformation>(link.Id);
            Assert.False(row.Aktif);
            Assert.True(row.WriteToProvider);
        }

        [Fact]
        public async Task RemovesALink()
        {
            var link = Link("a@example.com", active: true, writeBack: true);

            Assert.Equal(1, await _service.RemoveIntegration(link));
            var row = _db.Get<EspUserInformation>(link.Id);
            Assert.True(row.Silindi);
            Assert.False(row.Aktif);
            Assert.False(row.WriteToProvider);
            // The soft-deleted row drops out of the user's list.
            Assert.Empty(await _service.GetAllIntegrationsByUserId(5));
        }
    }
}
