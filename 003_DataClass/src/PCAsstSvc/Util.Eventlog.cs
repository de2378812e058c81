/*
 * Scans the Windows System event log for four specific entry kinds generated at or after a given
 * time. Each match becomes an EventLogInfo with a numeric action id and a formatted timestamp.
 * Progress, each candidate entry and any exception are reported as text through the EventHandler
 * event via OnEvent. A failed read returns null, while a read that finds nothing returns an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using DataClass;

namespace PCAsstSvc
{
    class Eventlog
    {
        public event EventHandler<DataClass.EventInfo> EventHandler;

        /// <summary>
        /// Raises nothing when no handler is attached, so listening is optional.
        /// </summary>
        protected virtual void OnEvent(string Message)
        {
            if (EventHandler != null)
                EventHandler(this, new DataClass.EventInfo(Message));
        }

        /// <summary>
        /// 이벤트로그 시스템
        /// </summary>
        ///<param name="date">PC의 마지막 하드웨어의 종료 시각 </param>
        internal List<EventLogInfo> EventLog(long date)
        {
            try
            {
                OnEvent("==================== EventLog Start ====================");
                List<EventLogInfo> Log_IDs = new List<EventLogInfo>();

                using EventLog systemLog = new EventLog();
                systemLog.Log = "System";
                EventLogEntryCollection entries = systemLog.Entries;                
                // date is compared with TimeGenerated.Ticks, so it must be a DateTime tick count;
                // entries whose ticks are equal to or greater than date pass.
                foreach (EventLogEntry entry in entries)                
                {
                    //PC 시작시간(마지막 하드웨어 정지 시각)보다 클 경우
                    if (!(date > entry.TimeGenerated.Ticks))
                    {
                        //ID12(OS), 13(Kernel), 7001(Logon), 7002(Logoff) 동작 이벤트
                        List<long> eventIDs = new List<long> { 12, 13, 7001, 7002 };
                        bool include = eventIDs.Contains(entry.InstanceId);
                        if (!include)
                        {
                            continue;
                        }

                        // Entries are logged before the source check below, so an ID match from
                        // another source is logged yet produces no result.
                        OnEvent("========== EventLog(Entry) Start ==========");                        
                        OnEvent(String.Format("==> InstanceId: {0}", entry.InstanceId));
                        OnEvent("==> Source: " + entry.Source);
                        OnEvent("==> TimeGenerated: " + entry.TimeGenerated.ToString("yyyy-MM-dd HH:mm:ss"));
                        OnEvent("========== EventLog(Entry) End ==========");

                        
                        int Log_ID = 0;
                        // Each ID must also come from its expected source, and continue inside
                        // this switch moves on to the next log entry. For example, an entry with
                        // InstanceId 7001 from Microsoft-Windows-Winlogon becomes action_id 3,
                        // while ID 12 from any source but Microsoft-Windows-Kernel-General is
                        // dropped.
                        switch (entry.InstanceId)
                        {
                            case 12:
                                if (entry.Source != "Microsoft-Windows-Kernel-General") continue;
                                Log_ID = 1;
                                break;                            
                            case 13:
                                if (entry.Source != "Microsoft-Windows-Kernel-General") continue;
                                Log_ID = 2;
                                break;                            
                            case 7001:
                                if (entry.Source != "Microsoft-Windows-Winlogon") continue;
                                Log_ID = 3;
                                break;
                            case 7002:
                                if (entry.Source != "Microsoft-Windows-Winlogon") continue;
                                Log_ID = 4;
                                break;                            
                            default:
                                continue;
                        }
                        
                        EventLogInfo eventInfo = new EventLogInfo();
                        eventInfo.action_id = Log_ID;
                        eventInfo.action_date = entry.TimeGenerated.ToString("yyyy-MM-dd HH:mm:ss");
                        Log_IDs.Add(eventInfo);
                    }
                }

                return Log_IDs;                
            }
            catch (Exception error)
            {
                OnEvent("========== Exception Start ==========");
                OnEvent("==> " + error.Message);
                OnEvent("========== Exception End ==========");
            }
            finally
            {
                OnEvent("==================== EventLog End ====================");
            }
            // Reached only after an exception, because the try block returns the list otherwise;
            // the finally block has already logged the end marker.
            return null;
        }
    }
}
