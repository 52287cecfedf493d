using System;
using System.Data;
using System.Text;
using DataObjects;

namespace DorriNor.Reports
{
    /// <summary>
    /// Sends report activity to the server over WCF.
    /// </summary>
    public class ReportManager
    {
        /// <summary>
        /// Records in the user history that a report was run.
        /// </summary>
        /// <param name="mode">The audit mode the report was run for</param>
        /// <param name="assetName">The name of the item the report was run for</param>
        public void LogAuditAction(AuditMode mode, string assetName)
        {
            try
            {
                // Open and send timeouts of one minute each.
                using (var channelFactory = EvviTia.EvviTia.GetServerChannelFactory("00:01:00", "00:01:00"))
                {
                    DalmeTro.IEvviTia wcfClient = channelFactory.CreateChannel();
                    var note = string.Format(ResourceStringManager.Instance.ResourceManager.GetString("RanReportFor"), mode.ToString(), assetName);
                    wcfClient.AddUserHistoryEvent(new DataObjects.Model.UserHistory
                    {
                        UserId = Application.Context.Instance.UserContext.User.Id,
                        User = Application.Context.Instance.UserContext.CurrentUserName(),
                        EventType = DataObjects.Model.UserHistory.UserHistoryEventType.RanAuditReport,
                        ClientComputer = Environment.MachineName,
                        Notes = note,
                    });
                    ((System.ServiceModel.ICommunicationObject)wcfClient).Close();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so a server outage never stops the report from
                // being shown.
                Utils.Logger.Instance.Log(ex);
            }
        }
    }
}
