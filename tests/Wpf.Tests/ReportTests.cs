using System;
using DataObjects.Model;
using DorriNor.Reports;
using Xunit;

namespace Wpf.Tests
{
    /// <summary>
    /// The Event column of the audit reports: each history event reads its text from the client's
    /// resources.
    /// </summary>
    public class ReportTests
    {
        [Fact]
        public void AuditEventsReadTheirTextFromTheResources()
        {
            Assert.Equal("Opened for editing", AuditEventToString.GetFileHistoryEventType(new FileHistory { EventType = (int)FileHistory.FileHistoryEventType.Edited }));
            Assert.Equal("Moved", AuditEventToString.GetFolderHistoryEventType(new FolderHistory { EventType = FolderHistory.FolderHistoryEventType.Moved }));
            Assert.Equal("Logged on", AuditEventToString.GetUserHistoryEventType(UserHistory.UserHistoryEventType.Loggon));

            // A key missing from the resources gives null; an event with no case gives "".
            foreach (UserHistory.UserHistoryEventType type in Enum.GetValues(typeof(UserHistory.UserHistoryEventType)))
            {
                Assert.True(AuditEventToString.GetUserHistoryEventType(type) != null, type.ToString());
            }
            foreach (FolderHistory.FolderHistoryEventType type in Enum.GetValues(typeof(FolderHistory.FolderHistoryEventType)))
            {
                Assert.True(AuditEventToString.GetFolderHistoryFromEventType(type) != null, type.ToString());
            }
            foreach (FileHistory.FileHistoryEventType type in Enum.GetValues(typeof(FileHistory.FileHistoryEventType)))
            {
                Assert.True(AuditEventToString.GetFileHistoryEventFromType(type) != null, type.ToString());
            }
        }
    }
}
