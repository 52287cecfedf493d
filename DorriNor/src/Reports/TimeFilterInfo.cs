/*
 * Plain data holder that pairs a day count with a label and an index, with no logic of its own.
 */
using Dto;
using System;
using System.Runtime.CompilerServices;

namespace DorriNor.Reports
{
    public class TimeFilterInfo
    {
        public int Days { get; set; }
        public string Label { get; set; }
        public int Index { get; set; }
    }
}
