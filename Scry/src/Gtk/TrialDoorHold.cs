using BravelyAccount.Onboarding;
using BravelyAccountGtk;
using Gtk;
using ScryLinuxHost.Services;

namespace Scry.Gtk;

/// <summary>
/// Applies the first-run session gate to the shared chooser's trial doors.
/// <see cref="Apply"/> decides a door's resting state on every gate-bearing re-render: enabled
/// only while <see cref="TrialChooserPolicy.CanStartPurchase"/> AND the gate is armed. While a door
/// sits waiting for its session, a CSS class dims it.
/// </summary>
internal static class TrialDoorHold
{
    /// <summary>CSS class marking a door that sits waiting for its session.</summary>
    internal const string WaitingClass = "trial-door-waiting";

    /// <summary>Styles a door in the waiting state: dimmed.</summary>
    private const string WaitingCss = "button.trial-door-waiting { opacity: 0.45; }";

    /// <summary>
    /// The named door under <paramref name="root"/>, matched by its tooltip text and given the
    /// waiting style; null (and logged) when there is none.
    /// </summary>
    public static Button? Find(Widget root, string name)
    {
        // Depth-first search; the first button whose tooltip equals name wins.
        Button? found = FindButton(root, name);
        if (found is null)
        {
            DiagnosticLogBuffer.Shared.Add("warn", "onboarding",
                "TrialDoorHold: no '" + name + "' door in the shared chooser; both doors wait instead (#1916)");
        }
        else
        {
            // The style is attached to the door but only applies once Apply adds the waiting
            // class.
            GtkUi.AddInlineCss(found, WaitingCss, 602);
        }
        return found;
    }

    /// <summary>
    /// The single resting-state decision: a door can start a purchase only while
    /// <see cref="TrialChooserPolicy.CanStartPurchase"/> AND the gate is armed; a door that isn't
    /// armed carries the waiting class. A null door is a no-op.
    /// </summary>
    public static void Apply(Button? door, bool busy, bool armed)
    {
        // A missing door is left alone; Find has already logged it.
        if (door is null)
        {
            return;
        }
        // Both conditions must hold: the policy's busy check and the gate. Example: busy=false,
        // armed=false gives a disabled, dimmed door.
        door.Sensitive = TrialChooserPolicy.CanStartPurchase(busy) && armed;
        // The dim follows only the gate; a door that is busy but armed is disabled without being
        // dimmed.
        if (armed)
        {
            door.RemoveCssClass(WaitingClass);
        }
        else
        {
            door.AddCssClass(WaitingClass);
        }
    }

    private static Button? FindButton(Widget root, string name)
    {
        for (Widget? child = root.GetFirstChild(); child is not null; child = child.GetNextSibling())
        {
            if (child is Button button && button.GetTooltipText() == name)
                return button;

            Button? nested = FindButton(child, name);
            if (nested is not null)
                return nested;
        }

        return null;
    }
}
