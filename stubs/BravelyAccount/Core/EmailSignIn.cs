// Stand-in for the maker's account library: the hand-over of the address typed on the sign-in screen's email button
// (written for the GTK sign-in screen stand-in; the account manager's email sign-in takes it).
namespace BravelyAccount;

/// <summary>
/// The email address the sign-in screen offers for the next email sign-in. The screen sets it just before it raises
/// its Email provider tap; the account manager takes it (once) when it signs in with the email provider.
/// </summary>
public static class EmailSignIn
{
    private static string? _pending;

    /// <summary>A non-empty address with one '@' and a dot after it.</summary>
    public static bool IsPlausible(string? email)
    {
        if (string.IsNullOrWhiteSpace(email)) return false;
        int at = email.IndexOf('@');
        return at > 0 && at == email.LastIndexOf('@') && email.IndexOf('.', at) > at + 1 && !email.EndsWith('.');
    }

    public static void Offer(string email) => Interlocked.Exchange(ref _pending, email.Trim());

    /// <summary>The offered address, cleared so a later sign-in must offer again; null when none was offered.</summary>
    public static string? Take() => Interlocked.Exchange(ref _pending, null);
}
