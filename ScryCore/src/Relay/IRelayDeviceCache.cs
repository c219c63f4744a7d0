namespace Scry.Core.Relay
{
    /// <summary>
    /// On-disk cache of the relay device credentials.
    /// </summary>
    public interface IRelayDeviceCache
    {
        /// <summary>
        /// Returns null when nothing is cached.
        /// </summary>
        CachedDevice? TryLoad();
        void Save(CachedDevice device);
        void Clear();
    }
}
