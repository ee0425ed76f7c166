/*
 * Checks the sign-in password rule, the refusal of a wrong activation code, the form and stability
 * of the machine identifier, and the expiry cut-off, each against a freshly created database. The
 * local helper repeats the window's exact string comparison, so no window is needed.
 */
using System;
using Zensalix.Services;
using Xunit;

namespace Zensalix.Tests
{
    public class LoginTests
    {
        /// <summary>LoginWindow.TryLogin: the typed text must equal GetLoginPassword exactly.</summary>
        private static bool TryLogin(string typed) => typed == AppSettingsService.GetLoginPassword();

        [Fact]
        public void NewDatabaseLogsInWith1234Only()
        {
            // A new database accepts only the default password; an empty string and a longer
            // string both fail because the whole string must match.
            TestDb.Fresh();

            Assert.True(TryLogin("1234"));
            Assert.False(TryLogin(""));
            Assert.False(TryLogin("12345"));
        }

        [Fact]
        public void SetLoginPasswordReplacesTheComparedPassword()
        {
            TestDb.Fresh();

            // Setting a new password replaces the stored one. The default then stops working, and
            // a variant that differs only in letter case is refused.
            AppSettingsService.SetLoginPassword("Sirr2027");

            Assert.True(TryLogin("Sirr2027"));
            Assert.False(TryLogin("1234"));
            Assert.False(TryLogin("sirr2027"));
        }

        [Fact]
        public void TryActivateRefusesAWrongCodeAndStaysUnactivated()
        {
            TestDb.Fresh();

            // A code that does not match is refused, and the message returned for the user
            // includes this machine's identifier.
            var ok = ActivationService.TryActivate("ABCD-EF01-2345-6789", ActivationService.EditionBeta, out var message);

            Assert.False(ok);
            Assert.Contains(MachineIdService.GetMachineId(), message);
            Assert.False(ActivationService.IsActivated());
        }

        [Fact]
        public void MachineIdIsTheSameOnTwoCalls()
        {
            TestDb.Fresh();

            var first = MachineIdService.GetMachineId();

            // The identifier is four groups of four uppercase hexadecimal digits joined by
            // hyphens, and a second call returns the same value.
            Assert.Matches("^[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}$", first);
            Assert.Equal(first, MachineIdService.GetMachineId());
        }

        [Fact]
        public void ExpiryAnswersFromTheCarriedDate()
        {
            TestDb.Fresh();

            // The expiry date itself still counts as valid; IsExpired turns true only from the day
            // after.
            Assert.False(AppExpiryService.IsExpired(AppExpiryService.ExpiryDate));
            Assert.True(AppExpiryService.IsExpired(AppExpiryService.ExpiryDate.AddDays(1)));
        }
    }
}
