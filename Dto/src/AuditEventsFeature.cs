/*
 * Pairs a numeric event type with a text label and an enabled flag.
 */
using System;

namespace Dto
{
    public class AuditEventsFeature
    {
        public bool Enabled { get; set; }
        public Int32 EventType { get; set; }
        public String Label { get; set; }
    }
}
