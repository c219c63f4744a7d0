/*
 * A three-way entitlement read-out: entitled, not entitled, or unknown.
 */
namespace Scry.Gtk;

internal enum EntitlementReadout
{
    Entitled,
    NotEntitled,
    Unknown,
}
