using System.Collections.Concurrent;
using System.Linq;
using Bravely.RevenueCat.Models;
namespace Scry.Core.Entitlement
{
    /// <summary>Where the current entitlement snapshot came from.</summary>
    public enum EntitlementSource
    {
        /// <summary>
        /// No entitlement snapshot yet.
        /// </summary>
        None,
        /// <summary>Bravely identity only.</summary>
        Identity,
        RevenueCat,
        /// <summary>Disk snapshot from a prior entitlement check.</summary>
        OfflineCache,
    }
}
