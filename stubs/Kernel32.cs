// Stand-in for the four Win32 kernel32 event calls that Module1 makes, which Mono on Linux does
// not have. A handle is a small index into a table of .NET wait handles, so it survives
// PortForwarder's (int) and (void*) casts; 0 is never a valid handle.
using System.Collections.Generic;
using System.Threading;

internal static unsafe partial class Module1
    {
        private static List<EventWaitHandle> handles = new List<EventWaitHandle>(new EventWaitHandle[] { null });

        private static EventWaitHandle Find(void* h)
        {
            lock (handles) {
                int i = (int)h;
                return i > 0 && i < handles.Count ? handles[i] : null;
            }
        }
        public static void* CreateEventW(int attributes, int manualReset, int initialState, int name)
        {
            lock (handles) {
                handles.Add(new EventWaitHandle(initialState != 0, manualReset != 0 ? EventResetMode.ManualReset : EventResetMode.AutoReset));
                return (void*)(handles.Count - 1);
            }
        }
        public static int SetEvent(void* h)
        {
            EventWaitHandle e = Find(h);
            return e != null && e.Set() ? 1 : 0;
        }
        /// <summary>
        /// 0 (WAIT_OBJECT_0) when signalled, 0x102 (WAIT_TIMEOUT) when the time runs out, and
        /// 0xFFFFFFFF (WAIT_FAILED) for an unknown handle; uint.MaxValue milliseconds waits forever.
        /// </summary>
        public static uint WaitForSingleObject(void* h, uint milliseconds)
        {
            EventWaitHandle e = Find(h);
            if (e == null) {
                return 0xFFFFFFFF;
            }
            return e.WaitOne(milliseconds == uint.MaxValue ? Timeout.Infinite : (int)milliseconds) ? 0u : 0x102u;
        }
        public static int CloseHandle(void* h)
        {
            lock (handles) {
                EventWaitHandle e = Find(h);
                if (e == null) {
                    return 0;
                }
                e.Close();
                handles[(int)h] = null;
                return 1;
            }
        }
}
