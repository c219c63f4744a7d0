#if WINDOWS
namespace Scry.Services;

/// <summary>
/// One video decoder of a session, made by its factory on <see cref="Open"/> and disposed on
/// <see cref="Retire"/>. Decoding and retiring share a lock, so a frame in flight never meets a
/// disposed decoder. A factory that gives null (e.g. FFmpeg missing) leaves the slot empty, and
/// its frames decode to nothing.
/// </summary>
internal sealed class DecoderSlot<T>(Func<T?> factory) where T : class, IDisposable
{
    private readonly object _gate = new();
    private T? _decoder;

    /// <summary>Makes a fresh decoder for a new connection, retiring the previous one.</summary>
    public void Open()
    {
        var fresh = factory();
        T? old;
        lock (_gate) { old = _decoder; _decoder = fresh; }
        old?.Dispose();
    }

    /// <summary>Runs <paramref name="decode"/> on the current decoder; default when the slot is empty.</summary>
    public TResult? Decode<TResult>(Func<T, TResult> decode)
    {
        lock (_gate) return _decoder is { } d ? decode(d) : default;
    }

    public void Retire()
    {
        T? old;
        lock (_gate) { old = _decoder; _decoder = null; }
        old?.Dispose();
    }
}
#endif
