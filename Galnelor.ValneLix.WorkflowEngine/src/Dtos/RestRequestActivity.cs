namespace Galnelor.ValneLix.API.Dtos
{
    /// <summary>A request activity as the ValneLix API refers to it, by id.</summary>
    public class RestRequestActivity
    {
        public int Id { get; set; }
    }
}
