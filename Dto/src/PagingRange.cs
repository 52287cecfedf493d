/*
 * Holds a page number, a record count and a from/to date window.
 */
using System;

namespace Dto
{
    public class PagingRange
    {
        public Int32 NumberOfRecords { get; set; }
        public Int32 Page { get; set; }
        public DateTime FromDate { get; set; }
        public DateTime ToDate { get; set; }
    }
}
