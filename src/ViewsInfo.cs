using System;

namespace Solralia.Maplytics.BatchGeocoding
{
    /// <summary>
    /// One system or user view of an entity, with the query it runs.
    /// </summary>
    public class ViewsInfo
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string FetchXML { get; set; }
    }
}
