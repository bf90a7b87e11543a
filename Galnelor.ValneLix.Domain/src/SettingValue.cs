/*
 * One stored value of a Setting, linked by SettingId; a setting can hold several.
 */
namespace Galnelor.ValneLix.Domain
{ 
    public class SettingValue
    {
        public int Id { get; set; }
        public string Value { get; set; }
        public int SettingId { get; set; }
    
        public virtual Setting Setting { get; set; }
    }
}
