/*
 * Carries the relay's HTTP status code in an exception. DeviceActionErrors turns those codes into
 * messages shown to users when renaming or removing a device.
 */
namespace Scry.Shell
{
    public sealed class RelayHttpException : Exception
    {
        public int StatusCode { get; }

        public RelayHttpException(int statusCode, string body)
            : base($"relay {statusCode}: {body}")
        {
            StatusCode = statusCode;
        }

        /// <summary>
        /// Any other exception type gives 0, which falls through to the connection message in both
        /// mappers.
        /// </summary>
        public static int StatusOf(Exception ex) => ex is RelayHttpException http ? http.StatusCode : 0;
    }

    public static class DeviceActionErrors
    {
        public const string RenameNoSession = "Sign in again to rename devices.";
        public const string RemoveNoSession = "Sign in again to remove devices.";
        public const string SessionExpired = "Your session expired. Sign in again.";
        public const string NoLongerOnAccount = "That device is no longer on your account.";

        /// <summary>
        /// Only rename has its own message for 400; remove treats 400 like any other unlisted
        /// status.
        /// </summary>
        public static string ForRename(int status) => status switch
        {
            401 => SessionExpired,
            400 => "Couldn't rename that device. Check the name and try again.",
            404 => NoLongerOnAccount,
            _ => "Couldn't rename that device. Check your connection.",
        };

        public static string ForRemove(int status) => status switch
        {
            401 => SessionExpired,
            404 => NoLongerOnAccount,
            _ => "Couldn't remove that device. Check your connection.",
        };
    }
}
