/*
 * Declares GetAuthorizedUser overloads that take an optional id, a logon name or a User.
 */
namespace Galnelor.ValneLix.Domain.Helpers
{
    public interface IAuthorizationHelper
    {
        User GetAuthorizedUser(int? userId = null);
        User GetAuthorizedUser(string userLogonName);
        User GetAuthorizedUser(User user);
    }
}
