/*
 * Checks that a secret with a space and a non-ASCII letter survives the trip through a
 * SecureString, that an empty string gives a zero-length SecureString that converts back to empty,
 * and which cultures are kept for date formatting.
 */
using System.Globalization;
using Xunit;

namespace Torritix.Services.PHome.Common.Tests
{
    /// <summary>
    /// PluginExtension: secrets in a SecureString, and the culture for date formatting.
    /// </summary>
    public class PluginExtensionTests
    {
        [Fact]
        public void SecureString_RoundTripsTheSecret_AndEmptyGivesEmpty()
        {
            using (var secret = "p@ss wörd".CreateSecureString())
            {
                Assert.Equal("p@ss wörd", secret.ConvertSecureStringToString());
            }
            using (var empty = string.Empty.CreateSecureString())
            {
                Assert.Equal(0, empty.Length);
                Assert.Equal(string.Empty, empty.ConvertSecureStringToString());
            }
        }

        [Fact]
        public void GetCultureForDateFormatting_KeepsSupportedCulture_ElseGivesEnUs()
        {
            var german = new CultureInfo("de-DE");
            // Assert.Same requires the same instance back, not an equal copy.
            Assert.Same(german, german.GetCultureForDateFormatting());

            // A specific culture (en-GB), a neutral one and the invariant culture all map to
            // en-US.
            foreach (var other in new[] { new CultureInfo("en-GB"), new CultureInfo("en"), CultureInfo.InvariantCulture })
            {
                Assert.Equal("en-US", other.GetCultureForDateFormatting().Name);
            }
        }
    }
}
