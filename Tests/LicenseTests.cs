/*
 * Writes a license for another user name at the license path, which ValidLicense(false) refuses.
 * ValidLicense(true) then writes a license for the current user, and after that the plain check
 * passes. The test writes to the environment's real license path.
 */
using System;
using System.IO;
using MiriRio;
using Xunit;

namespace Tests
{
    public class LicenseTests
    {
        [Fact]
        public void LicenseOfAnotherUserIsRefusedAndAValidOneIsWrittenForThisUser()
        {
            string path = EnvironmentHandler.LicensePath;
            LicenseHandler.GenerateLicense(path, EnvironmentHandler.ApplicationName, "another" + Environment.UserName, Environment.MachineName);

            Assert.False(LicenseHandler.ValidLicense(false));
            Assert.True(LicenseHandler.ValidLicense(true));
            Assert.Contains($"<name>{Environment.UserName}</name>", File.ReadAllText(path));
            Assert.True(LicenseHandler.ValidLicense(false));
        }
    }
}
