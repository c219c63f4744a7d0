/*
 * Accepts work as an Action for the implementation to run later.
 */
using System;
namespace Scry.Core.Entitlement
{
    public interface IEntitlementDispatcher
    {
        void Post(Action work);
    }
}
