namespace Galnelor.ValneLix.API.Dtos
{
    /// <summary>An authorization role by name, and whether it exists.</summary>
    public class RestAuthorizationRole
    {
        public string Name { get; set; }
        public bool Exists { get; set; }
    }
}
