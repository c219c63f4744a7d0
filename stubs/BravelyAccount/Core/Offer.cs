// Stand-in for the maker's account and billing library (offer catalogue, screens and purchase), written from
// this project's calls. The catalogue is a small fixed one; no purchase completes here (there is no checkout
// service behind the stand-in), so every purchase ends Failed.
using System.Globalization;

namespace BravelyAccount.Offer;

/// <summary>What kind of value the app gives, which picks the sales voice.</summary>
public enum AppValueType
{
    App,
    Desktop,
    Gain,
}

/// <summary>A paid plan position on the offer screens.</summary>
public enum OfferSlot
{
    Hook,
    GsoBackup,
    FrontLtv,
    Monthly,
    Annual,
    Lifetime,
    ProAnnual,
}

/// <summary>A bonus that rides a plan (other apps of the suite).</summary>
public sealed record OfferBonus(string ValuePill, IReadOnlyList<BonusApp> Apps);

public sealed record BonusApp(string Slug, string Name);

/// <summary>The copy of one plan row, as the offer screens draw it.</summary>
public sealed record OfferSlotCopy(OfferSlot Slot, string CardId, string? OfferProduct, string Title, string Price,
    string? Detail, OfferBonus? Bonus);

/// <summary>The store product behind a card.</summary>
public sealed record OfferProduct(string? StoreId, string Price);

/// <summary>One purchasable card of the resolved screens.</summary>
public sealed record ResolvedOfferCard(string Id, OfferSlot Slot, OfferProduct Product, string Title, string? Detail,
    OfferBonus? Bonus);

/// <summary>The footer and chrome labels of the money screens.</summary>
public sealed record OfferChromeLabels(string Quit, string SignOut, string UseAnotherAccount, string SyncPurchases,
    string Terms, string Privacy, string SignedInFormat)
{
    public static OfferChromeLabels Builtin { get; } = new("Quit", "Sign out", "Use another account", "Restore purchases",
        "Terms", "Privacy", "Signed in as {0}");

    public string SignedIn(string? email) => string.Format(CultureInfo.InvariantCulture, SignedInFormat, email);
}

/// <summary>A remote offer setup (none reach the local stand-in).</summary>
public sealed record OfferSetupSnapshot(string Name, IReadOnlyList<ResolvedOfferCard> Offers);

/// <summary>The app's built-in offer screens: its name, voice and links.</summary>
public sealed record OfferScreensBuiltin(string AppName, string Slug, AppValueType ValueType, bool ShowAlreadyPaidLink,
    string? TermsUri, string? PrivacyUri, string? SupportUri, bool PreselectProduct)
{
    public static OfferScreensBuiltin Desktop(string appName, string slug, AppValueType valueType, bool showAlreadyPaidLink = false,
        string? termsUri = null, string? privacyUri = null, string? supportUri = null, bool preselectProduct = false)
        => new(appName, slug, valueType, showAlreadyPaidLink, termsUri, privacyUri, supportUri, preselectProduct);
}

/// <summary>The offer screens of one app, resolved from its built-ins and any remote setup.</summary>
public sealed class ResolvedOfferScreens
{
    public enum DoorKind
    {
        Offers,
        NoCard,
    }

    public enum ExpiryDoorKind
    {
        Extend,
        SeeOffers,
    }

    public sealed record ChooserDoor(DoorKind Kind, string Title);

    /// <summary>An expiry-screen door; <see cref="Tag"/> is its small pill text (none when null).</summary>
    public sealed record ExpiryDoor(ExpiryDoorKind Kind, string Title, string? Tag = null);

    public sealed record ChooserScreen(string Headline, string Sub, IReadOnlyList<ChooserDoor> Doors);

    public sealed record ExpiryScreen(string? Headline, string? Sub, IReadOnlyList<ExpiryDoor> Doors);

    /// <summary>When the trial nudge first shows and how often it comes back.</summary>
    public sealed record NudgeCadence(TimeSpan FirstAfter, TimeSpan Every);

    public sealed record NudgeScreen(NudgeCadence Cadence, IReadOnlyList<ResolvedOfferCard> Cards);

    /// <summary>Which setup the screens came from.</summary>
    public sealed record SourceInfo(string Setup)
    {
        public static SourceInfo Builtin { get; } = new("builtin");
    }

    internal ResolvedOfferScreens(OfferScreensBuiltin builtin, SourceInfo source, IReadOnlyList<ResolvedOfferCard> offers,
        IReadOnlyList<ResolvedOfferCard> final, ChooserScreen chooser, ExpiryScreen expiry, NudgeScreen nudge)
    {
        Builtin = builtin;
        Source = source;
        Offers = offers;
        Final = final;
        Chooser = chooser;
        Expiry = expiry;
        Nudge = nudge;
    }

    public OfferScreensBuiltin Builtin { get; }
    public SourceInfo Source { get; }
    public IReadOnlyList<ResolvedOfferCard> Offers { get; }
    public IReadOnlyList<ResolvedOfferCard> Final { get; }
    public ChooserScreen Chooser { get; }
    public ExpiryScreen Expiry { get; }
    public NudgeScreen Nudge { get; }
    public OfferChromeLabels Labels { get; } = OfferChromeLabels.Builtin;
}

public static class OfferScreens
{
    /// <summary>
    /// The screens of <paramref name="builtin"/>: the fixed plan cards, unless a remote
    /// <paramref name="offerSetup"/> supplies its own offers.
    /// </summary>
    public static ResolvedOfferScreens Resolve(OfferScreensBuiltin builtin, OfferSetupSnapshot? offerSetup = null)
    {
        ArgumentNullException.ThrowIfNull(builtin);
        var offers = offerSetup is { Offers.Count: > 0 } ? offerSetup.Offers : OfferCatalogue.Cards(builtin.Slug);
        var source = offerSetup is null ? ResolvedOfferScreens.SourceInfo.Builtin : new ResolvedOfferScreens.SourceInfo(offerSetup.Name);
        var name = builtin.AppName;
        var chooser = new ResolvedOfferScreens.ChooserScreen(
            $"Keep using {name}",
            builtin.ValueType == AppValueType.Gain ? $"Pick how you want to keep {name} working for you." : $"Pick a plan for {name}.",
            [new(ResolvedOfferScreens.DoorKind.NoCard, "Try it free"), new(ResolvedOfferScreens.DoorKind.Offers, "See plans")]);
        var expiry = new ResolvedOfferScreens.ExpiryScreen(
            "Your trial has ended",
            $"Add a day to your trial, or pick a plan to keep {name}.",
            [new(ResolvedOfferScreens.ExpiryDoorKind.Extend, "+24 Hours", "1 time only"), new(ResolvedOfferScreens.ExpiryDoorKind.SeeOffers, "See plans")]);
        var final = offers.Where(c => c.Slot != OfferSlot.Hook).ToList();
        var nudge = new ResolvedOfferScreens.NudgeScreen(
            new ResolvedOfferScreens.NudgeCadence(TimeSpan.FromDays(1), TimeSpan.FromDays(1)),
            offers.Take(1).ToList());
        return new ResolvedOfferScreens(builtin, source, offers, final, chooser, expiry, nudge);
    }
}

/// <summary>The cards of the resolved screens, grouped by where they show.</summary>
public sealed class OfferCardSet(IReadOnlyList<ResolvedOfferCard> offers, IReadOnlyList<ResolvedOfferCard> final,
    IReadOnlyList<ResolvedOfferCard> nudge)
{
    public IReadOnlyList<ResolvedOfferCard> Offers { get; } = offers;
    public IReadOnlyList<ResolvedOfferCard> Final { get; } = final;
    public IReadOnlyList<ResolvedOfferCard> Nudge { get; } = nudge;

    /// <summary>The card a row copy was built from, by card id.</summary>
    public ResolvedOfferCard? CardFor(OfferSlotCopy copy)
        => Offers.Concat(Final).Concat(Nudge).FirstOrDefault(c => c.Id == copy.CardId);

    /// <summary>The row copies of <paramref name="cards"/>, in order.</summary>
    public static IReadOnlyList<OfferSlotCopy> Copies(IReadOnlyList<ResolvedOfferCard> cards)
        => cards.Select(c => new OfferSlotCopy(c.Slot, c.Id, c.Product.StoreId, c.Title, c.Product.Price, c.Detail, c.Bonus)).ToList();
}

public static class OfferCards
{
    public static OfferCardSet Build(ResolvedOfferScreens screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        return new OfferCardSet(screens.Offers, screens.Final, screens.Nudge.Cards);
    }
}

/// <summary>The fixed plan catalogue of the suite.</summary>
public static class BravelyOffer
{
    /// <summary>The suite's other apps that come with the premium plans of <paramref name="slug"/>.</summary>
    public static IReadOnlyList<BonusApp> BonusApps(string slug)
        => OfferCatalogue.SuiteApps.Where(a => !string.Equals(a.Slug, slug, StringComparison.OrdinalIgnoreCase)).ToList();
}

internal static class OfferCatalogue
{
    public static readonly IReadOnlyList<BonusApp> SuiteApps =
        [new("scry", "Scry"), new("notewell", "Notewell"), new("pixmend", "Pixmend"), new("tallyho", "Tallyho")];

    public static IReadOnlyList<ResolvedOfferCard> Cards(string slug)
    {
        var bonus = new OfferBonus("+ 3 apps", BravelyOffer.BonusApps(slug));
        return
        [
            new($"{slug}.hook", OfferSlot.Hook, new($"{slug}_pro_monthly", "$4.99 / month"), "Monthly", "Cancel anytime", null),
            new($"{slug}.gso", OfferSlot.GsoBackup, new($"{slug}_premium_annual", "$39.99 / year"), "Annual", "Save 33%", bonus),
            new($"{slug}.front_ltv", OfferSlot.FrontLtv, new($"{slug}_premium_lifetime", "$99.99 once"), "Lifetime", "Pay once", bonus),
        ];
    }
}

public enum OfferPurchaseFailure
{
    Network,
    CheckoutUnavailable,
    Cancelled,
}

/// <summary>How a purchase run ended.</summary>
public abstract record OfferPurchaseOutcome
{
    public sealed record Purchased : OfferPurchaseOutcome;

    public sealed record Pending : OfferPurchaseOutcome;

    public sealed record Failed(OfferPurchaseFailure Reason) : OfferPurchaseOutcome;
}

/// <summary>
/// Carries a tapped card to its outcome through hosted checkout. The stand-in has no checkout
/// service, so no checkout address exists and each run ends Failed (CheckoutUnavailable) without
/// opening the browser.
/// </summary>
public sealed class OfferPurchaseRunner(BravelyAccountManager manager, Func<Uri, CancellationToken, Task> openCheckout)
{
    /// <summary>The browser opener a checkout address would be handed to.</summary>
    public Func<Uri, CancellationToken, Task> OpenCheckout { get; } = openCheckout;

    /// <summary>Raised once the checkout page is open in the browser (never here: no checkout opens).</summary>
    public event EventHandler? CheckoutOpened { add { } remove { } }

    public Task<OfferPurchaseOutcome> RunAsync(ResolvedOfferCard card, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(card);
        ct.ThrowIfCancellationRequested();
        OfferPurchaseOutcome outcome = manager.Account is null
            ? new OfferPurchaseOutcome.Failed(OfferPurchaseFailure.Network)
            : new OfferPurchaseOutcome.Failed(OfferPurchaseFailure.CheckoutUnavailable);
        return Task.FromResult(outcome);
    }
}

/// <summary>The result of binding a pay-first purchase to the signed-in account.</summary>
public sealed record PayFirstClaimResult(bool Bound, string? NotBoundReason, string? Message)
{
    public static PayFirstClaimResult Recoverable(string message) => new(false, null, message);
}

/// <summary>Which money window layout is showing (sizes the window).</summary>
public enum OfferWindowStep
{
    Welcome,
    WelcomePersuasion,
    SignIn,
    Chooser,
    ChooserForm,
    Offer,
    Offers,
    PlanForm,
    NormalForm,
}

public readonly record struct OfferWindowSize(double Width, double Height);

public static class BravelyOfferWindowSizer
{
    /// <summary>The window size a step wants, kept inside 90% of the work area.</summary>
    public static OfferWindowSize Preferred(double workWidth, double workHeight, OfferWindowStep step)
    {
        var (w, h) = step switch
        {
            OfferWindowStep.SignIn => (520d, 640d),
            OfferWindowStep.Welcome or OfferWindowStep.WelcomePersuasion => (560d, 680d),
            OfferWindowStep.Chooser or OfferWindowStep.ChooserForm => (600d, 700d),
            OfferWindowStep.Offer or OfferWindowStep.Offers or OfferWindowStep.PlanForm => (880d, 720d),
            _ => (960d, 640d),
        };
        return new OfferWindowSize(
            workWidth > 0 ? Math.Min(w, workWidth * 0.9) : w,
            workHeight > 0 ? Math.Min(h, workHeight * 0.9) : h);
    }
}

/// <summary>Colours of an app's money screens.</summary>
public sealed record OfferTheme(string AppSlug, string Accent, string AccentStrong, string Cyan)
{
    public static OfferTheme For(string? appSlug) => (appSlug ?? "").ToLowerInvariant() switch
    {
        "scry" => new("scry", "#4F7CFF", "#2F5BE8", "#22D3EE"),
        var other => new(other, "#7C5CFF", "#5B3DF5", "#22D3EE"),
    };
}

/// <summary>Which ink a money-screen control draws with.</summary>
public enum OfferInkRole
{
    Primary,
    Secondary,
    Accent,
}

/// <summary>The offer setups of the app (remote configuration; the local stand-in has none).</summary>
public sealed class OfferSetupStore
{
    /// <summary>Whether remote setups are fetched at all.</summary>
    public bool Enabled { get; set; }

    /// <summary>Whether a lab setup is pinned on this install.</summary>
    public bool IsPinned => false;

    /// <summary>The latest fetched setup, null until one lands (never, locally).</summary>
    public OfferSetupSnapshot? Latest => null;

    public ResolvedOfferScreens ScreensNow(OfferScreensBuiltin builtin) => OfferScreens.Resolve(builtin, Latest);

    public Task<ResolvedOfferScreens> ScreensAsync(OfferScreensBuiltin builtin) => Task.FromResult(ScreensNow(builtin));
}
