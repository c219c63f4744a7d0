using System.Threading.Tasks;
using Tmds.DBus;

namespace ScryLinuxHost.Service.Services;

/// <summary>
/// D-Bus proxy surface for the systemd-logind manager interface.
/// </summary>
[DBusInterface("org.freedesktop.login1.Manager")]
public interface ILogindManager : IDBusObject
{
    /// <summary>
    /// invokes the logind manager method <c>ListSessions</c>, which enumerates all current user sessions.
    /// </summary>
    /// <returns>a tuple of session id, login UID, username, seat id, and session object path.</returns>
    Task<(string SessionId, uint Uid, string UserName, string SeatId, ObjectPath Path)[]> ListSessionsAsync();

    /// <summary>
    /// invokes <c>GetSeat</c> to resolve a seat identifier into its seat object path.
    /// </summary>
    /// <param name="seatId">identifier of the logind seat whose object path is being resolved.</param>
    /// <returns>the seat object path advertised by logind.</returns>
    Task<ObjectPath> GetSeatAsync(string seatId);

    /// <summary>
    /// invokes <c>GetSession</c> to resolve a session identifier into its session object path.
    /// </summary>
    /// <param name="sessionId">identifier of the logind session whose object path is being resolved.</param>
    /// <returns>the session object path advertised by logind.</returns>
    Task<ObjectPath> GetSessionAsync(string sessionId);

    /// <summary>
    /// subscribes to the logind manager's <c>SessionNew</c> signal.
    /// </summary>
    /// <param name="handler">callback receiving the new session's identifier and object path.</param>
    /// <returns>a subscription handle; disposing it cancels the signal subscription.</returns>
    Task<System.IDisposable> WatchSessionNewAsync(System.Action<(string Id, ObjectPath Path)> handler);

    /// <summary>
    /// subscribes to the logind manager's <c>SessionRemoved</c> signal.
    /// </summary>
    /// <param name="handler">callback receiving the removed session's identifier and object path.</param>
    /// <returns>a subscription handle; disposing it cancels the signal subscription.</returns>
    Task<System.IDisposable> WatchSessionRemovedAsync(System.Action<(string Id, ObjectPath Path)> handler);
}

/// <summary>
/// D-Bus proxy surface for the systemd-logind seat-object interface.
/// </summary>
[DBusInterface("org.freedesktop.login1.Seat")]
public interface ILogindSeat : IDBusObject
{
    /// <summary>
    /// reads one typed property from the logind seat object.
    /// </summary>
    /// <typeparam name="T">the property type expected by the logind D-Bus property getter.</typeparam>
    /// <param name="prop">logind seat property whose current value is being read.</param>
    /// <returns>the property value converted to the requested type.</returns>
    Task<T> GetAsync<T>(string prop);

    /// <summary>
    /// subscribes to <c>PropertiesChanged</c> on this seat object.
    /// </summary>
    /// <param name="handler">callback receiving each batch of changed/invalidated properties.</param>
    /// <returns>a subscription handle; disposing it cancels the signal subscription.</returns>
    Task<System.IDisposable> WatchPropertiesAsync(System.Action<PropertyChanges> handler);
}

/// <summary>
/// D-Bus proxy surface for the systemd-logind session-object interface.
/// </summary>
[DBusInterface("org.freedesktop.login1.Session")]
public interface ILogindSession : IDBusObject
{
    /// <summary>
    /// subscribes to the session object's <c>Lock</c> signal.
    /// </summary>
    /// <param name="handler">callback invoked when the session is asked to lock.</param>
    /// <returns>a subscription handle; disposing it cancels the signal subscription.</returns>
    Task<System.IDisposable> WatchLockAsync(System.Action handler);

    /// <summary>
    /// subscribes to the session object's <c>Unlock</c> signal.
    /// </summary>
    /// <param name="handler">callback invoked when the session is asked to unlock.</param>
    /// <returns>a subscription handle; disposing it cancels the signal subscription.</returns>
    Task<System.IDisposable> WatchUnlockAsync(System.Action handler);

    /// <summary>
    /// reads one typed property from the logind session object.
    /// </summary>
    /// <typeparam name="T">the property type expected by the logind D-Bus property getter.</typeparam>
    /// <param name="prop">property name whose current value is being read.</param>
    /// <returns>the property value converted to the requested type.</returns>
    Task<T> GetAsync<T>(string prop);
}

/// <summary>
/// Which kind of seat session an incoming session is.
/// </summary>
public enum IncomingSessionKind
{
    /// <summary>A graphical user session.</summary>
    GraphicalUser,

    /// <summary>A greeter session.</summary>
    Greeter,

    /// <summary>Not a graphical session.</summary>
    NonGraphical,
}

/// <summary>
/// Which worker process currently owns the presentation.
/// </summary>
public enum WorkerPosture
{
    /// <summary>No worker.</summary>
    None,

    /// <summary>A user worker.</summary>
    User,

    /// <summary>A greeter worker.</summary>
    Greeter,
}
