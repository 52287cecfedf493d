using System.Collections.Generic;

namespace Dto
{
    public class AuditEventsCount
    {
        /// <summary>
        /// Gets or sets the asset identifier.
        /// </summary>
        /// <value>The asset identifier.</value>
        public int AssetId { get; set; }
        /// <summary>
        /// Left null unless the caller assigns it; unlike AuditEventsFileFeatures, no constructor
        /// creates the list.
        /// </summary>
        public List<AuditEventsFeature> AuditEventsUserFeatures { get; set; }
        public bool Enabled { get; set; }
        public PagingRange PagingRange { get; set; }
    }
}
