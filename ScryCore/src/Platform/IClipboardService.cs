namespace Scry.Core.Platform
{
    /// <summary>
    /// OS clipboard bridge for remote-control sessions.
    /// </summary>
    public interface IClipboardService
    {
        /// <summary>
        /// Reads and writes should be attempted only when true.
        /// </summary>
        bool IsAvailable { get; }
        string? TryReadText();
        void WriteText(string? text);
    }
}
