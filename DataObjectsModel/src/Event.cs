/*
 * Log row with an auto-incremented Id, a username, a source and a raw integer Type.
 */
using SQLite.Net.Attributes;
using System;

namespace DataObjects.Model
{
    public class Event
    {
        public Event()
        {
            // The "f" pattern gives a long date and short time in the current culture, so the
            // stored text varies by locale and does not sort as a date.
            Timestamp = $"{DateTime.Now:f}";
        }

        [PrimaryKey, AutoIncrement] public int Id { get; set; }
        public string Timestamp { get; set; }
        public string Username { get; set; }
        public string Source { get; set; }
        public int Type { get; set; }
    }
}
