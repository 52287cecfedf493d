/*
 * Groups credentials, event-type feature entries, an asset id and a paging range in one object.
 */
using System.Collections.Generic;

namespace Dto
{
    public class AuditEvents
    {
        public Authentication Authentication { get; set; }
        public List<AuditEventsFeature> AuditEventsFeatures { get; set; }
        public int AssetId { get; set; }
        public PagingRange PagingRange { get; set; }
    }
}
