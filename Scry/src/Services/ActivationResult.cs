/*
 * Carries one activation outcome: its result type, optional plan, message and URL, and a pro flag.
 */
namespace Scry.Services
{
    public class ActivationResult
    {
        public ActivationResultType Type { get; set; }
        public string? Plan { get; set; }
        public string? Message { get; set; }
        public string? Url { get; set; }
        public bool IsPro { get; set; }
    }
}
