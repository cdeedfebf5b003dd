namespace Quasar.Remoting
{
    /// <summary>
    /// Handle of an authenticated user of a server, returned by IServer.AuthenticateUser and
    /// passed back to identify the user; only the server reads its contents.
    /// </summary>
    public interface IAuthenticationInfo
    {
    }
}
