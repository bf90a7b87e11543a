using System.DirectoryServices.AccountManagement;

namespace Welronix.Util
{
    public class WinAuthUtil
    {
        public static bool Authenticate(string domainAndUsername, string password)
        {
            string[] domainAndUsernameArry = domainAndUsername.Split(new char[] { '\\' }, System.StringSplitOptions.RemoveEmptyEntries);
            if (null == domainAndUsernameArry || domainAndUsernameArry.Length != 2)
                return false; //Needs to have domain\username

            string domain = domainAndUsernameArry[0];
            ContextType cType = (domain.ToLower() == System.Environment.MachineName.ToLower()) ? ContextType.Machine : ContextType.Domain;
            using (PrincipalContext context = new PrincipalContext(cType))
            {
                if (context.ValidateCredentials(domainAndUsername, password))
                    return true;
            }
            return false;
        }
    }
}
