/*
 * Wraps one list of event-type feature entries.
 */
using System.Collections.Generic;

namespace Dto
{
    public class AuditEventsFileFeatures
    {
        public List<AuditEventsFeature> AuditEventsFilter { get; set; }

        public AuditEventsFileFeatures()
        {
            // The list starts empty, so callers can add entries without a null check.
            AuditEventsFilter = new List<AuditEventsFeature>();
        }
    }
}
