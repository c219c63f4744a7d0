/*
 * Joins the palette colour definitions with an embedded dark stylesheet into one CSS string and
 * registers it for the default display. Registration happens at most once, and any failure is
 * swallowed.
 */
using Gdk;
using Gtk;

namespace Scry.Gtk;

/// <summary>Registers the standard widget CSS (embedded resource) together with the Scry palette colours.</summary>
internal static class LinuxChromeTheme
{
    /// <summary>
    /// Set only after a successful registration; a non-null value turns later Install calls into
    /// no-ops.
    /// </summary>
    private static CssProvider? _provider;

    // Palette colours placed ahead of the standard-widget stylesheet:
    // canvas #18181B, surface #1F1F24, text #FFFFFF, muted #B0B0B6.
    private const string PaletteTokens = """

        @define-color canvas rgb(24,24,27);
        @define-color surface rgb(31,31,36);
        @define-color text rgb(255,255,255);
        @define-color muted rgb(176,176,182);
        @define-color border rgb(60,60,66);
        @define-color accent rgb(167,139,250);
        @define-color onaccent rgb(11,7,22);

        """;

    public static void Install()
    {
        if (_provider != null) return;
        try
        {
            var display = Display.GetDefault();
            // With no default display, Install returns without setting _provider, so a later call
            // can try again.
            if (display == null) return;

            var styles = PaletteTokens + LoadStandardWidgetCss();
            if (string.IsNullOrEmpty(styles)) return;

            var provider = CssProvider.New();
            // The length passed is the UTF-8 byte count, not the character count, which differs
            // for non-ASCII text.
            provider.LoadFromData(styles, System.Text.Encoding.UTF8.GetByteCount(styles));
            StyleContext.AddProviderForDisplay(display, provider, 599);
            _provider = provider;
        }
        catch
        {
            /* ignore theme registration failures */
        }
    }

    /// <summary>
    /// A missing resource or read error yields an empty string, so only the palette definitions get
    /// installed.
    /// </summary>
    private static string LoadStandardWidgetCss()
    {
        try
        {
            using var stream = System.Reflection.Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Scry.Assets.gtk-standard-dark.css");
            if (stream == null) return string.Empty;
            using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch
        {
            return string.Empty;
        }
    }
}
