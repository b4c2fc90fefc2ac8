/*
 * Exercises DaltetecOnlineConnection against the planner process: signing in, reading the school,
 * child schools and default budget, and failing when the address or password is wrong. It also
 * checks that the connection manager records each side's status. Each test starts from Reset
 * because the StandIns instance is shared by the whole collection.
 */
using OnlineSyncCommon.Enums;
using Xunit;

namespace OnlineSyncCommon.Tests
{
    [Collection("StandIns")]
    public class PlannerTest
    {
        private readonly StandIns _standIns;

        public PlannerTest(StandIns standIns)
        {
            _standIns = standIns;
            _standIns.Reset();
        }

        [Fact]
        public void SignsInWithTheStoredPasswordAndReadsSchoolAndBudget()
        {
            Assert.Equal((int)ConnectionStatus.Succeeded, _standIns.Daltetec.AttemptConnection(true));
            Assert.Equal("Alder Academy", _standIns.Daltetec.GetSchool().Name);
            // Assert.Single also fails on zero or several child schools, so exactly one child
            // school is expected.
            Assert.Equal("Birch Primary", Assert.Single(_standIns.Daltetec.ChildSchools).Name);
            Assert.Equal(7, _standIns.Daltetec.GetDefaultBudget().Id);
            Assert.Equal(9, _standIns.Daltetec.GetDefaultBudget().financial_year_start);
            // Shortening to 32 characters keeps the end of the name behind "...": 3 dots plus 29
            // characters make 32.
            Assert.Equal("...25-26 (approved by governors)", _standIns.Daltetec.GetDefaultBudget().GetShortName(32));

            // Nothing answers on this address: reads after sign-in give nothing, and a sign-in fails.
            _standIns.Settings.Set("SBSO_url", "https://127.0.0.2");
            Assert.Null(_standIns.Daltetec.GetSchool(true));
            Assert.Null(_standIns.Daltetec.GetDefaultBudget(true));
            Assert.Equal((int)ConnectionStatus.Failed, _standIns.Daltetec.AttemptConnection(true));

            _standIns.Settings.Set("SBSO_url", "http://localhost/planner");
            Assert.Equal((int)ConnectionStatus.Succeeded, _standIns.Daltetec.AttemptConnection(true));

            _standIns.Settings.Set("SBSO_password", _standIns.Encrypter.EncryptString("wrong"));
            // The planner answers 401 to an unknown name or password, and the connection then
            // reports Failed with the bad status message.
            Assert.Equal((int)ConnectionStatus.Failed, _standIns.Daltetec.AttemptConnection(true));
            Assert.Contains(new StatusMessages().StatusMessageBad, _standIns.Messages.MessageString);
        }

        [Fact]
        public void TheManagerRecordsEachSidesConnectionStatus()
        {
            _standIns.Connect();
            Assert.True(_standIns.Connections.IsConnected((int)Client.ClientDaltetec));
            Assert.True(_standIns.Connections.IsConnected((int)Client.ClientMelretix));

            _standIns.Settings.Set("SBSO_password", _standIns.Encrypter.EncryptString("wrong"));
            _standIns.Connect();
            // Only the planner side fails while the finance side stays connected, so the manager
            // keeps a separate status for each client.
            Assert.True(_standIns.Connections.HasStatus((int)Client.ClientDaltetec, (int)ConnectionStatus.Failed));
            Assert.True(_standIns.Connections.IsConnected((int)Client.ClientMelretix));
        }
    }
}
