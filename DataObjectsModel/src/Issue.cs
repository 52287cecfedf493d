/*
 * Log row for a message whose severity is an IssueType number stored as an int. The constructor
 * stamps Timestamp with local time in the culture-dependent "f" format.
 */
using SQLite.Net.Attributes;
using System;

namespace DataObjects.Model
{
    public class Issue
    {
        public enum IssueType
        {
            Information,
            Warning,
            Error,
            Exception
        }

        public Issue()
        {
            Timestamp = $"{DateTime.Now:f}";
        }

        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string Timestamp { get; set; }
        public string Message { get; set; }
        public int Type { get; set; }
    }
}
