namespace Solralia.Maplytics.BatchGeocoding
{
    /// <summary>
    /// One geocoded record to write back. The values are text, as the geocoding table holds
    /// them, and Id is the record's GUID.
    /// </summary>
    public class EntityInfo
    {
        public string EntityName { get; set; }

        public string Latitude { get; set; }

        public string Longitude { get; set; }

        public string Id { get; set; }
    }
}
