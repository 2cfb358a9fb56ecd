/*
 * Checks that AlertComparer treats alerts with equal ServiceTag as equal, so Distinct keeps the
 * first alert of each tag in order.
 */
using System.Linq;
using Torritix.Services.PHome.SharedLibrary;
using Xunit;

namespace Torritix.Services.PHome.Common.Tests
{
    /// <summary>
    /// AlertComparer: one alert per device tag.
    /// </summary>
    public class AlertComparerTests
    {
        private static PhoneHomeAlertsResult Alert(string tag)
        {
            return new PhoneHomeAlertsResult { ServiceTag = tag };
        }

        [Fact]
        public void SetOperations_KeepOneAlertPerServiceTag()
        {
            var alerts = new[] { Alert("A"), Alert("B"), Alert("A") };

            var distinct = alerts.Distinct(new AlertComparer()).Select(a => a.ServiceTag);
            // Except is given a new alert object, so "A" is removed by tag rather than by
            // reference, which leaves only "B".
            var rest = alerts.Except(new[] { Alert("A") }, new AlertComparer()).Select(a => a.ServiceTag);

            Assert.Equal(new[] { "A", "B" }, distinct);
            Assert.Equal(new[] { "B" }, rest);
        }
    }
}
