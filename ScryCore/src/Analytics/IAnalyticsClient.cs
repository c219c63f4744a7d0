/*
 * The void analytics surface: Capture records a named event with optional properties and distinct
 * id, and Identify links an anonymous id to an account id.
 */
using System.Collections.Generic;
namespace Scry.Core.Analytics
{
    public interface IAnalyticsClient
    {
        void Capture(
            string eventName,
            IReadOnlyDictionary<string, object>? properties = null,
            string? overrideDistinctId = null);
        void Identify(
            string anonymousDistinctId,
            string bravelyAccountId,
            IReadOnlyDictionary<string, object>? properties = null);
    }
}
