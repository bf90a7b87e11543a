namespace Galnelor.ValneLix.Domain
{ 
    public class PowershellCommandExtension
    {
        public int Id { get; set; }
        public string CommandName { get; set; }
        public string Module { get; set; }
        public string MutexName { get; set; }
        public string Dependencies { get; set; }
        public string ProxyScript { get; set; }
    }
}
