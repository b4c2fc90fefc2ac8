/*
 * Connects MelretixConnection to the finance database with the settings StandIns.Reset stores and
 * checks how dates map to year codes. It then shows that a wrong stored password makes the
 * connection fail, with the database's login error in the messages.
 */
using System;
using OnlineSyncCommon.Enums;
using Xunit;

namespace OnlineSyncCommon.Tests
{
    [Collection("StandIns")]
    public class FinanceDbTest
    {
        private readonly StandIns _standIns;

        public FinanceDbTest(StandIns standIns)
        {
            _standIns = standIns;
            _standIns.Reset();
        }

        [Fact]
        public void ConnectsWithTheStoredPasswordAndReadsTheYearCodes()
        {
            Assert.Equal((int)ConnectionStatus.Succeeded, _standIns.Melretix.AttemptConnection(true));
            // The year code changes between August and September 2025, so the financial year
            // starts in September.
            Assert.Equal("2526", _standIns.Melretix.GetYearCode(new DateTime(2025, 9, 1)));
            Assert.Equal("2425", _standIns.Melretix.GetYearCode(new DateTime(2025, 8, 1)));

            _standIns.Settings.Set("MELRETIX_DB_password", _standIns.Encrypter.EncryptString("wrong"));
            Assert.Equal((int)ConnectionStatus.Failed, _standIns.Melretix.AttemptConnection(true));
            Assert.Contains("Login failed for user 'sync'", _standIns.Messages.MessageString);
        }
    }
}
