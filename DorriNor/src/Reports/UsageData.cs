/*
 * Plain data holder for a user name, three counts named views, edits and shared, and a date, with
 * no logic of its own.
 */
using Dto;
using System;
using System.Runtime.CompilerServices;

namespace DorriNor.Reports
{
    public class UsageData
    {
        public string Username { get; set; }
        public int Views { get; set; }
        public int Edits { get; set; }
        public int Shared { get; set; }
        public DateTime Date { get; set; }
    }
}
