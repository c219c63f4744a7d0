namespace Scry.Host.Relay;

/// <summary>
/// The version-skew recovery seam: a capture-codec renegotiation records the
/// new desired codec, forwards the codec offer to the current worker, and waits
/// for confirmation. If no confirmation arrives within <paramref name="wait"/>
/// (for example a worker that drops the unknown envelope type), or sending the
/// offer fails, <paramref name="rollBack"/> restores the previous desired codec.
/// </summary>
public static class CodecRenegotiation
{
    public static async Task<bool> RunAsync(
        Action swapIn,
        Func<Task> sendOffer,
        Task answered,
        TimeSpan wait,
        Action rollBack)
    {
        // The new codec is recorded before the offer is sent, so a worker spawned meanwhile
        // already starts with it; every failure path below undoes it.
        swapIn();            // record new desired codec (future spawns use it)
        try
        {
            await sendOffer().ConfigureAwait(false); // forward offer to current worker
            // A zero wait times out right away unless answered has already completed. WaitAsync
            // does not cancel answered itself, which may still complete later.
            await answered.WaitAsync(wait).ConfigureAwait(false);
            return true;
        }
        catch (TimeoutException)
        {
            rollBack();      // revert desired → previous codec
            return false;
        }
        catch
        {
            rollBack();
            throw;
        }
    }
}
