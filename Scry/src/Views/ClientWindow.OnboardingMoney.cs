/*
 * Money-surface state shared with `RefreshAccountUi`: the mounted surface, offers-page flags and
 * origin, whether the nudge is open, lazily built surface controls that are reused across
 * refreshes, the busy flag mirrored to all of them, and the current card set.
 */
using BravelyAccount.Onboarding;
using System.Windows;

namespace Scry.Views;

public partial class ClientWindow
{
    private MoneySurface _moneySurface;

    private bool _offersOpen;

    private OffersOrigin _offersOrigin;

    private bool _nudgeOpen;

    private GalviRex.BravelyTrialChooser? _trialChooser;

    private GalviRex.BravelyOffersPage? _offersPage;

    private GalviRex.BravelyTrialExpiryChooser? _expiryChooser;

    private GalviRex.BravelyFinalPaywall? _finalPaywall;

    private GalviRex.BravelyTrialNudge? _trialNudge;

    private bool _moneyBusy;

    private BravelyAccount.Offer.OfferCardSet? _cards;

    private bool _offersMountedAsSheet;

    private bool _offersMounted;

    private bool _offersDirect;

}
