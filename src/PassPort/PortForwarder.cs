/*
 * Reads forwarding rules from PassPortConfig.xml and starts one thread per rule, passing that
 * rule's source and target to Module1's native tcpRun or udpRun. Init creates the shutdown event
 * and then the threads. ShutDown signals that event, waits on the handles in oldThreads, joins the
 * threads and releases the event, so Init must run before ShutDown. Each PortForwarder instance
 * holds one rule as strings, and its Run method is the thread body.
 */
namespace PassPort {
    using System;
    using System.Threading;
    using System.IO;
    using System.Collections.Generic;
	using System.Security.Principal;
	using System.Xml;
    using System.Text;
    using System.Runtime.InteropServices;

    
    public class PortForwarder : IDisposable {

        static public unsafe void* h_Shutdown_Event;
        /// <summary>
        /// ShutDown treats each entry as a native handle: it waits on it with uint.MaxValue as the
        /// timeout, closes it and then empties the list.
        /// </summary>
        public static List<int> oldThreads = new List<int>();
		public static SortedDictionary< uint, SortedDictionary< ushort, uint > > udp_hosts = 
         new SortedDictionary< uint, SortedDictionary< ushort, uint > > ();
		public static Mutex udp_hosts_mut = new Mutex();
        /// <summary>
        /// Threads that Init starts, one per Forward element; ShutDown joins and clears them.
        /// </summary>
        private static List<Thread> forwarders = new List<Thread>();
        private string srcAddr;
        private string srcPort;
        private string trgAddr;
        private string trgPort;
        private string proto;

        /// <param name="srcAddr">Source Address to bind to</param>
        /// <param name="srcPort">Source port to bind to</param>
        /// <param name="trgAddr">Target Address to incoming connections on</param> 
        /// <param name="trgPort">Target Port to incoming connections on</param>
        public PortForwarder(string srcAddr, string srcPort, string trgAddr, string trgPort, string proto) {
            this.srcAddr = srcAddr;
            this.srcPort = srcPort;
            this.trgAddr = trgAddr;
            this.trgPort = trgPort;
            // A rule without a Protocol element or its type arrives here as null or empty and
            // defaults to TCP.
            if(!String.IsNullOrEmpty(proto)) {
                this.proto = proto;
            } else {
                this.proto = "tcp";
            }
        }
		
		void Cleanup()
        {
		}

        /// <summary>
        /// Runs as a worker thread's body and returns only when the native call returns. Any proto
        /// other than the exact string "tcp", including "TCP" or "udp", takes the UDP branch.
        /// </summary>
        public unsafe void Run() {
            int src, trg;
            // A port that is missing or not a number ends this rule's worker only.
            if (!Int32.TryParse(srcPort, out src) || !Int32.TryParse(trgPort, out trg)) {
                Module1.debug(1, "Invalid port in " + proto + " " + srcAddr + ":" + srcPort + " ==> " + trgAddr + ":" + trgPort);
                return;
            }
            if (proto == "tcp") {
                // ANSI copies are allocated because the native call takes char pointers; they stay
                // allocated until tcpRun returns and are freed right after.
                IntPtr iS = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(trgAddr);
                IntPtr iSA = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(srcAddr);
                Module1.tcpRun((sbyte*)iSA.ToPointer(),
                                        src,
                                        (sbyte*)iS.ToPointer(),
                                        trg);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(iS);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(iSA);
            }
            else {
                IntPtr iS = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(trgAddr);
                IntPtr iSA = System.Runtime.InteropServices.Marshal.StringToHGlobalAnsi(srcAddr);
                Module1.udpRun((sbyte*)iSA.ToPointer(),
                                        src,
                                        (sbyte*)iS.ToPointer(),
                                        trg);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(iS);
                System.Runtime.InteropServices.Marshal.FreeHGlobal(iSA);
            }
        }

        public static unsafe void Init() {
            /* Load the config file, defaults to .\PassPortConfig.xml */
            XmlDocument conf = new XmlDocument();
            // A null resolver keeps the loader from fetching external DTDs or entities that the
            // file references.
            conf.XmlResolver = null;
            try {
                // Only a missing file is handled here; any other load or parse error propagates
                // out of Init, and so out of OnStart.
                conf.Load(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "\\PassPortConfig.xml");
            }
            catch (FileNotFoundException) {
                Module1.debug(1, "No configuration file found. No socket to bind!");
				return;
            }
            h_Shutdown_Event          = Module1.CreateEventW(0,1,0,0);
            XmlNodeList forwardConfs  = conf.DocumentElement.GetElementsByTagName("Forward");
            // Opening with append set to false and closing at once leaves an empty PassPort.log in
            // the application folder, discarding the previous run's log.
            StreamWriter sWriter      = new StreamWriter(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "\\PassPort.log",false,System.Text.Encoding.ASCII);
            sWriter.Close();
            int i = 0;
            // The guard makes the do-while start nothing when there are no Forward elements; with
            // two rules, i goes 0 then 1 and the loop stops at 2.
            if(0 < forwardConfs.Count)
            do
            {
                XmlElement ForwardXML = (XmlElement)forwardConfs.Item(i);
                XmlElement SourceXML = (XmlElement)ForwardXML.GetElementsByTagName("Source").Item(0);
                XmlElement TargetXML = (XmlElement)ForwardXML.GetElementsByTagName("Target").Item(0);
                // Protocol is optional: when it is absent, null is passed and the constructor
                // picks tcp. Missing address or port attributes come back from GetAttribute as
                // empty strings, which Run rejects when it parses the ports.
                XmlElement ProtoXML  = (XmlElement)ForwardXML.GetElementsByTagName("Protocol").Item(0);
                Thread forwarder = new Thread(new PortForwarder(SourceXML.GetAttribute("address"), SourceXML.GetAttribute("port"),
                                              TargetXML.GetAttribute("address"), TargetXML.GetAttribute("port"), ProtoXML != null ? ProtoXML.GetAttribute("type") : null).Run);
                forwarders.Add(forwarder);
                forwarder.Start();
                i++;
            } while(i < forwardConfs.Count);
            Module1.debug(3, "Passport started");
        }
        
        public static unsafe void ShutDown() { 
            Module1.debug(4, "Service Stop received, terminating all threads");
            
            // The event is signaled before the waits and joins below, and it is closed only after
            // every forwarder has been joined.
            Module1.SetEvent(h_Shutdown_Event);
            
            foreach (int threadHandle in oldThreads) {
				Module1.WaitForSingleObject((void*)threadHandle,uint.MaxValue);
				Module1.CloseHandle((void*)threadHandle);
			}
			oldThreads.Clear();
			
            foreach (Thread forwarder in forwarders) {
				forwarder.Join();
			}
			forwarders.Clear();
			Module1.CloseHandle(h_Shutdown_Event);
			h_Shutdown_Event = null;

            Module1.debug(3, "Passport stopped");
        }
		
        protected virtual void Dispose(bool disposing) {
            if (disposing) { 
				Cleanup();
            }
        }
		
        /// <summary>
        /// Cleanup is empty, so disposing releases nothing; the static state is released only by
        /// ShutDown.
        /// </summary>
        public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
        }
    }
}
