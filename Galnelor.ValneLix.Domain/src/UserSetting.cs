/*
 * Key-value setting stored for one user and linked by UserId.
 */
namespace Galnelor.ValneLix.Domain
{ 
    public class UserSetting
    {
        public int Id { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int UserId { get; set; }
    
        public virtual User User { get; set; }
    }
}
