using Galnelor.ValneLix.Domain;

namespace Galnelor.ValneLix.API.Dtos
{
    /// <summary>A service account as the ValneLix API returns it.</summary>
    public class RestServiceAccount
    {
        public int Id { get; set; }
        public string AccountName { get; set; }
        public string Password { get; set; }

        public ServiceAccount GetServiceAccount()
        {
            return new ServiceAccount { Id = Id, AccountName = AccountName, Password = Password };
        }
    }
}
