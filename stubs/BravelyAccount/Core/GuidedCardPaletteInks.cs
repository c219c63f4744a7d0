// Stand-in for the maker's account library (guided step card colours: the step label and skip link), written from this
// project's calls.
namespace BravelyAccount.Onboarding;

public static class GuidedCardPaletteInks
{
    extension(GuidedCardPalette palette)
    {
        /// <summary>The "Step n of m" label: the card's body colour.</summary>
        public string Step => palette.Body;

        /// <summary>The Skip link: the card's body colour.</summary>
        public string Skip => palette.Body;
    }
}
