/*
 * Writes formatted messages to the Windows event log under the source "PassPort", choosing the
 * entry type from a numeric level. A static mutex shared by all instances serializes the writes.
 */
using System.Diagnostics;
using System.Threading;

internal class DebugLog
    {
        /// <summary>
        /// Static so every DebugLog instance locks the same object; an unnamed Mutex is visible
        /// only within this process.
        /// </summary>
        public static Mutex mut = new Mutex();
        public DebugLog()
        {
        }
        public void debug_EventLog(int p_debug_level, string p_format, params object[] p_args)
        {
            // Blocks until the mutex is free, and the finally releases it even when string.Format
            // or WriteEntry throws.
            mut.WaitOne();
            try {
         // Level 1 maps to Error and 2 to Warning; any other value, such as 0, 3 or a negative
         // number, falls through to Information.
         switch (p_debug_level)                                           
         {                                                                 
               case 1:                                                    
                   EventLog.WriteEntry("PassPort", string.Format(p_format, p_args), EventLogEntryType.Error);                         
                   break;                                                 
               case 2:                                                    
                   EventLog.WriteEntry("PassPort", string.Format(p_format, p_args), EventLogEntryType.Warning);                         
                   break;                                                 
               default:                                                   
                   EventLog.WriteEntry("PassPort", string.Format(p_format, p_args), EventLogEntryType.Information);                         
                   break;                                                 
         }
            } finally {
                mut.ReleaseMutex();
            }

        }
        
}
