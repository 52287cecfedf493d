/*
 * Builds the SQL fragment that limits history queries to the enabled audit event types, meant to
 * be appended after an existing WHERE condition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dto;

namespace DataControllers
{
    public static class AuditEventFilter
    {
        public static string GetEventTypeFilter(List<AuditEventsFeature> auditEventsUserFeatures)
        {
            string sqlFilter = string.Empty;
            if (auditEventsUserFeatures != null && auditEventsUserFeatures.Count > 0)
            {
                // Null, empty or all-disabled lists give an empty string, so the query keeps every
                // event type.
                if (auditEventsUserFeatures.Where(x => x.Enabled == true).Count() > 0)
                {
                    sqlFilter = string.Format("AND EventType IN (");

                    foreach (AuditEventsFeature auditEventsUserFeature in auditEventsUserFeatures)
                    {
                        if (auditEventsUserFeature.Enabled)
                        {
                            sqlFilter += Convert.ToString(auditEventsUserFeature.EventType) + ",";
                        }
                    }
                    // For enabled entries whose EventType converts to 3 and 7, the loop builds
                    // "AND EventType IN (3,7,", and trimming the comma and appending gives "AND
                    // EventType IN (3,7 )".
                    if (sqlFilter.EndsWith(","))
                        sqlFilter = sqlFilter.Remove(sqlFilter.Count() - 1);
                    sqlFilter += " )";
                }
            }
            return sqlFilter;
        }
    }
}
