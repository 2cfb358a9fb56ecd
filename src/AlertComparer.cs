/*
 * Treats two phone-home alert results as equal when their ServiceTag values match; every object
 * hashes to 0, so hashed collections decide membership by Equals alone.
 */
using System.Collections.Generic;

namespace Torritix.Services.PHome.Common
{
    public class AlertComparer : IEqualityComparer<SharedLibrary.PhoneHomeAlertsResult>
    {
        public bool Equals(SharedLibrary.PhoneHomeAlertsResult x, SharedLibrary.PhoneHomeAlertsResult y)
        {
            if (x.ServiceTag == y.ServiceTag)
                return true;
            return false;
        }

        public int GetHashCode(SharedLibrary.PhoneHomeAlertsResult obj)
        {
            return 0;
        }
    }
}
