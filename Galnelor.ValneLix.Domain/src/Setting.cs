/*
 * Configuration key entity with category, type, display metadata, origin and a protection flag;
 * its values are stored as separate SettingValue rows.
 */
namespace Galnelor.ValneLix.Domain
{ 
    using System;
    using System.Collections.Generic;
    
    public class Setting
    {
        public Setting()
        {
            // A new setting starts unprotected and with no values.
            this.Protected = false;
            this.SettingValues = new HashSet<SettingValue>();
        }
    
        public int Id { get; set; }
        public string Key { get; set; }
        public string Category { get; set; }
        public string Type { get; set; }
        public bool Protected { get; set; }
        public string KeyDisplayName { get; set; }
        public string KeyDescription { get; set; }
        public string Origin { get; set; }
    
        public virtual ICollection<SettingValue> SettingValues { get; set; }
    }
}
