/*
 * Writes one audit Event row to the server database from a username, source text and event type.
 */
using SQLite.Net;
using DataObjects.Model;
using Utils;
using System;
using DataObjects;

namespace DataControllers
{
    public class EventController
    {
        public static void Add(string username, string source, EventType type)
        {
            try
            {
                Event newEvent = new Event()
                {
                    Username = username,
                    Type = (int)type,
                    Source = source
                };

                using (SQLiteConnection sqlCon = ServerDatabase.Instance.Connection )
                {
                    sqlCon.Insert(newEvent);
                }
            }
            catch (Exception exception)
            {
                // Failures are logged and swallowed, so the caller gets no sign that the event was
                // not stored.
                Logger.Instance.Log(exception, true);
            }
           
        }
    }
}
