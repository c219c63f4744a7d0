using Gdk;
using Gtk;

namespace Scry.Gtk;

/// Dims disabled controls on top of the host theme so that disabled form controls read as
/// inactive. One provider just above application priority so it beats the theme's own disabled
/// rule. Every window that holds form rows calls <see cref="Install"/>; it applies to the whole
/// default display exactly once.
internal static class DisabledStateTheme
{
    private const string DisabledOpacity = "0.45";

    private static CssProvider? _provider;

    private const string DisabledStateCss = $$"""

        button:disabled,
        entry:disabled,
        text:disabled,
        checkbutton:disabled,
        switch:disabled,
        scale:disabled {
          opacity: {{DisabledOpacity}};
        }

        """;

    public static void Install()
    {
        // The provider is stored only after it was added successfully, so a run that failed or had
        // no display will try again on the next call.
        if (_provider is not null)
        {
            return;
        }

        try
        {
            Display? display = Display.GetDefault();
            if (display is null)
            {
                return;
            }

            CssProvider provider = CssProvider.New();
            // The length passed is the UTF-8 byte count, not the string length, so any non-ASCII
            // text in the CSS is loaded in full.
            provider.LoadFromData(DisabledStateCss, System.Text.Encoding.UTF8.GetByteCount(DisabledStateCss));
            // 601 ranks just above application priority (600), so this rule overrides both the
            // theme's and the application's disabled styling.
            StyleContext.AddProviderForDisplay(display, provider, 601);
            _provider = provider;
        }
        catch
        {
            // A missing display/provider falls back to the stock dimming, never a crash.
        }
    }
}
