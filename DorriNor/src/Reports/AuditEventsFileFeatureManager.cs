/*
 * Builds the list of audit event filters for reports: each supported event enum adds one enabled
 * entry per value, labelled through AuditEventToString. SetupDefaults clears the list and fills it
 * for the chosen audit mode. Add then drops entries with empty labels, which also removes values
 * of enum types that GetEventTypeAsString does not recognise.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Dto;
using DalmeTro;
using EvviTia;
using Microsoft.Win32;
using PdfFileWriter;
using DataControllers;
using DataObjects.Model;


using Utils;

using DorriNor.Common;

namespace DorriNor.Reports
{
    public class AuditEventsFileFeatureManager
    {
       public AuditEventsFileFeatures AuditEventsFileFeatures { get; private set; }

       public AuditEventsFileFeatureManager()
       {
          AuditEventsFileFeatures = new AuditEventsFileFeatures
             {
                AuditEventsFilter = new List<AuditEventsFeature>()
             };
       }

       public void Clear()
       {
           AuditEventsFileFeatures.AuditEventsFilter.Clear();
       }

       /// <summary>
       /// Clearing first keeps repeated calls from duplicating entries; a mode other than the three
       /// listed leaves the list empty.
       /// </summary>
       public void SetupDefaults(AuditMode mode)
       {
          Clear();

          if (mode == AuditMode.Users)
          {
              Add(UserHistory.UserHistoryEventType.None);
              return;
          }

          if (mode == AuditMode.File)
          {
              Add(FileHistory.FileHistoryEventType.Added);
              return;
          }

          if (mode == AuditMode.Folders)
          {
             Add(FolderHistory.FolderHistoryEventType.Added);
             return;
          }
       }


       /// <summary>
       /// The argument only selects the enum type: every value of TType is added whatever value is
       /// passed, so passing None still adds all user event types. A non-enum TType adds nothing.
       /// </summary>
       public void Add<TType>(TType type) where TType : struct, IConvertible
       {
          if (typeof(TType).IsEnum)
          {
             foreach (object enumVal in Enum.GetValues(typeof(TType)))
             {
                AuditEventsFeature feature = new AuditEventsFeature
                {
                   Enabled = true,
                   Label = GetEventTypeAsString(enumVal),
                   EventType = (int) enumVal,
                };

                AuditEventsFileFeatures.AuditEventsFilter.Add(feature);
             }
          }

            // Runs over the whole list, so it also drops entries with empty labels that were added
            // earlier.
            AuditEventsFileFeatures.AuditEventsFilter.RemoveAll(x => x.Label == "" || x.Label == null);
       }


       private string GetEventTypeAsString(object type)
       {
          if (type is UserHistory.UserHistoryEventType)
              return AuditEventToString.GetUserHistoryEventType((UserHistory.UserHistoryEventType)type);

          if (type is FileHistory.FileHistoryEventType)
              return AuditEventToString.GetFileHistoryEventFromType((FileHistory.FileHistoryEventType)type);

          if (type is FolderHistory.FolderHistoryEventType)
              return AuditEventToString.GetFolderHistoryFromEventType((FolderHistory.FolderHistoryEventType)type);

          // Unknown types get an empty label, which Add then removes.
          return string.Empty;
       }

       public bool Load()
       {
           return false;
       }

       public void Save()
       {
       }
    }
}
