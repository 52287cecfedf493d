/*
 * Holds one audit event as five display strings, which Excel.Print copies into worksheet cells in
 * row order.
 */
using System;
using System.Runtime.CompilerServices;

// ReSharper disable once CheckNamespace
namespace DorriNor.Reports
{
    public class EventRow {
        public EventRow() {
        }

        public String TimeStamp { get; set; }
        public String Event { get; set; }
        public String User { get; set; }
        public String Client { get; set; }
        public String Notes { get; set; }
    }
}
