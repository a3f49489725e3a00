namespace Obnevio.WebAccessMobile.Util
{
    /// <summary>
    /// One run of a business process on an entry, as listed for the client.
    /// </summary>
    public class BpEntity
    {
        public long BpeId { get; set; }
        public string Name { get; set; }
        public object Status { get; set; }
        public string StartTime { get; set; }
        public string IconClass { get; set; }
        public bool IsComplete { get; set; }
    }
}
