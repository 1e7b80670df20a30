/*
 * Tests ApiClient.Login, RefreshSession and Logout against Endpoints.ApiBaseUrl. A good login
 * fills the company, user, realtime URL and client token into Settings. While the token lives,
 * RefreshSession restores fields that were cleared. After Logout the same call fails with
 * "unauthorized". Each refused login carries its own code and Strings message and leaves Token
 * null. An unreachable host reports "network", and a sixth failed try on one phone is "throttled".
 */
using System;
using Ralverio.Core;
using Xunit;

namespace Ralverio.Tests
{
    public class SignInTests : ProfileTest
    {
        /// <summary>
        /// xUnit creates a new class instance for each test, so this client is not shared between
        /// tests.
        /// </summary>
        readonly ApiClient _api = new ApiClient(Endpoints.ApiBaseUrl);

        [Fact]
        public void LoginFillsSettingsAndTheSessionLastsUntilLogout()
        {
            var s = Settings.Load();
            _api.Login(StandIn.CashierPhone, StandIn.CashierPassword, "tests", s);
            Assert.True(s.IsLoggedIn);
            Assert.Equal("17", s.CompanyId);
            Assert.Equal("Nile Corner", s.CompanyName);
            Assert.Equal("both", s.CompanyCategory);
            Assert.Equal("Mona Cashier", s.UserName);
            Assert.Equal("wss://rt.ralverio.com", s.RealtimeUrl);
            Assert.Equal("ct-nile-corner-7f3a", s.ClientToken);

            // These two fields are cleared so that only RefreshSession can bring them back.
            s.CompanyName = null;
            s.ClientToken = null;
            _api.RefreshSession(s);
            Assert.Equal("Nile Corner", s.CompanyName);
            Assert.Equal("ct-nile-corner-7f3a", s.ClientToken);

            _api.Logout(s.Token);
            // Logout revokes the token itself, so the unchanged Settings can no longer refresh.
            Assert.Equal("unauthorized", Assert.Throws<ApiException>(() => _api.RefreshSession(s)).Code);
        }

        [Theory]
        [InlineData(StandIn.CashierPhone, "wrong", "unauthorized", Strings.LoginFailed)]
        [InlineData("01000000002", "banned-1234", "banned", Strings.AccountBanned)]
        [InlineData("01000000003", "alone-1234", "no_company", Strings.NoCompany)]
        [InlineData("01000000004", "waiter-1234", "not_cashier", Strings.CashierOnly)]
        public void RefusedSignInsGiveTheirMessages(string phone, string password, string code, string message)
        {
            var s = Settings.Load();
            var ex = Assert.Throws<ApiException>(() => _api.Login(phone, password, "tests", s));
            Assert.Equal(code, ex.Code);
            Assert.Equal(message, ex.Message);
            // A refused login must not leave a token behind in Settings.
            Assert.Null(s.Token);
        }

        [Fact]
        public void AnUnreachableServerIsANetworkError()
        {
            // Nothing normally listens on port 1 of localhost, so the connection fails and the
            // client reports the "network" code.
            var ex = Assert.Throws<ApiException>(() => new ApiClient("https://localhost:1").Login(StandIn.CashierPhone, StandIn.CashierPassword, "tests", Settings.Load()));
            Assert.Equal("network", ex.Code);
            Assert.Equal(Strings.NoConnection, ex.Message);
        }

        [Fact]
        public void FiveFailedTriesThrottleThePhone()
        {
            // A random eight-digit suffix gives a phone unlikely to carry failure counts left over
            // from earlier runs.
            string phone = "019" + new Random().Next(10000000, 99999999);
            for (int i = 0; i < 5; i++)
                Assert.Equal("unauthorized", Assert.Throws<ApiException>(() => _api.Login(phone, "x", null, Settings.Load())).Code);
            // The sixth try on the same phone is answered "throttled" instead of "unauthorized".
            Assert.Equal("throttled", Assert.Throws<ApiException>(() => _api.Login(phone, "x", null, Settings.Load())).Code);
        }
    }
}
