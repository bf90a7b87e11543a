/*
 * Localized text entry identified by resource type, culture code and resource key.
 */
namespace Galnelor.ValneLix.Domain
{ 
    public class StringResource
    {
        public int Id { get; set; }
        public string ResourceType { get; set; }
        public string CultureCode { get; set; }
        public string ResourceKey { get; set; }
        public string ResourceValue { get; set; }
    }
}
