using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using PassPort;

internal static unsafe partial class Module1
    {
        /// <summary>
        /// Appends a line to PassPort.log beside the program and hands the message to the event
        /// log. DebugLog.mut keeps the lines of several workers apart.
        /// </summary>
        public static void debug(int level, string message)
        {
            DebugLog.mut.WaitOne();
            try {
                using (StreamWriter log = File.AppendText(AppDomain.CurrentDomain.SetupInformation.ApplicationBase + "\\PassPort.log")) {
                    log.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message);
                }
            } finally {
                DebugLog.mut.ReleaseMutex();
            }
            new DebugLog().debug_EventLog(level, "{0}", message);
        }

        /// <summary>
        /// An empty address means all local interfaces; else the first IPv4 address of the
        /// address or host name given.
        /// </summary>
        private static IPAddress Resolve(string address)
        {
            if (address.Length == 0) {
                return IPAddress.Any;
            }
            return Array.Find(Dns.GetHostAddresses(address), a => a.AddressFamily == AddressFamily.InterNetwork);
        }

        private static bool ShuttingDown()
        {
            return WaitForSingleObject(PortForwarder.h_Shutdown_Event, 0) == 0;
        }

        /// <summary>
        /// Runs work on a new thread whose handle, added to PortForwarder.oldThreads, is signalled
        /// when the work ends, so that ShutDown waits for it.
        /// </summary>
        private static void StartRelay(ThreadStart work)
        {
            int done = (int)CreateEventW(0, 1, 0, 0);
            lock (PortForwarder.oldThreads) {
                PortForwarder.oldThreads.Add(done);
            }
            Thread relay = new Thread(delegate() {
                try {
                    work();
                } finally {
                    SetEvent((void*)done);
                }
            });
            relay.IsBackground = true;
            relay.Start();
        }

        /// <summary>
        /// Binds the forward's source, and listens for TCP; a failure is logged and gives null.
        /// </summary>
        private static Socket Bind(string source, int srcPort, string target, int trgPort, ProtocolType proto)
        {
            string forward = proto.ToString().ToLower() + " " + source + ":" + srcPort + " ==> " + target + ":" + trgPort;
            Socket s = new Socket(AddressFamily.InterNetwork, proto == ProtocolType.Tcp ? SocketType.Stream : SocketType.Dgram, proto);
            try {
                s.Bind(new IPEndPoint(Resolve(source), srcPort));
                if (proto == ProtocolType.Tcp) {
                    s.Listen(100);
                }
            } catch (Exception e) {
                debug(1, "Cannot bind " + forward + ": " + e.Message);
                s.Close();
                return null;
            }
            debug(3, "Forwarding " + forward);
            return s;
        }

        public static void tcpRun(sbyte* srcAddr, int srcPort, sbyte* trgAddr, int trgPort)
        {
            string target = new string(trgAddr);
            Socket listener = Bind(new string(srcAddr), srcPort, target, trgPort, ProtocolType.Tcp);
            if (listener == null) {
                return;
            }
            while (!ShuttingDown()) {
                if (listener.Poll(100000, SelectMode.SelectRead) && !ShuttingDown()) {
                    Socket client = listener.Accept();
                    StartRelay(delegate() { TcpRelay(client, target, trgPort); });
                }
            }
            listener.Close();
        }

        /// <summary>
        /// Connects to the target and copies bytes both ways until either side closes or the
        /// service stops.
        /// </summary>
        private static void TcpRelay(Socket client, string target, int port)
        {
            Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            try {
                try {
                    server.Connect(Resolve(target), port);
                } catch (Exception e) {
                    debug(2, "Cannot reach " + target + ":" + port + ": " + e.Message);
                    return;
                }
                byte[] buffer = new byte[8192];
                List<Socket> ready = new List<Socket>();
                while (!ShuttingDown()) {
                    ready.Clear();
                    ready.Add(client);
                    ready.Add(server);
                    Socket.Select(ready, null, null, 100000);
                    foreach (Socket from in ready) {
                        int n = from.Receive(buffer);
                        if (n == 0) {
                            return;
                        }
                        (from == client ? server : client).Send(buffer, n, SocketFlags.None);
                    }
                }
            } catch (SocketException) {
                // A reset by either side ends this connection only.
            } finally {
                client.Close();
                server.Close();
            }
        }

        public static void udpRun(sbyte* srcAddr, int srcPort, sbyte* trgAddr, int trgPort)
        {
            string target = new string(trgAddr);
            Socket bound = Bind(new string(srcAddr), srcPort, target, trgPort, ProtocolType.Udp);
            if (bound == null) {
                return;
            }
            // This forward's sockets towards the target, by the id that udp_hosts holds.
            Dictionary<uint, Socket> sockets = new Dictionary<uint, Socket>();
            byte[] buffer = new byte[65536];
            while (!ShuttingDown()) {
                if (!bound.Poll(100000, SelectMode.SelectRead) || ShuttingDown()) {
                    continue;
                }
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                try {
                    int n = bound.ReceiveFrom(buffer, ref from);
                    ClientSocket(sockets, (IPEndPoint)from, bound, target, trgPort).Send(buffer, n, SocketFlags.None);
                } catch (Exception e) {
                    debug(2, "Cannot reach " + target + ":" + trgPort + ": " + e.Message);
                }
            }
            bound.Close();
        }

        /// <summary>
        /// The client's own socket towards the target, made on its first datagram; a new one
        /// starts a relay of its replies back to that client.
        /// </summary>
        private static Socket ClientSocket(Dictionary<uint, Socket> sockets, IPEndPoint client, Socket bound, string target, int port)
        {
            uint address = BitConverter.ToUInt32(client.Address.GetAddressBytes(), 0);
            uint id;
            Socket s;
            PortForwarder.udp_hosts_mut.WaitOne();
            try {
                SortedDictionary<ushort, uint> ports;
                if (!PortForwarder.udp_hosts.TryGetValue(address, out ports)) {
                    ports = new SortedDictionary<ushort, uint>();
                    PortForwarder.udp_hosts.Add(address, ports);
                }
                if (ports.TryGetValue((ushort)client.Port, out id) && sockets.TryGetValue(id, out s)) {
                    return s;
                }
                IPAddress targetAddress = Resolve(target);
                s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                s.Connect(targetAddress, port);
                // The local port of the socket towards the target tells the clients apart.
                id = (uint)((IPEndPoint)s.LocalEndPoint).Port;
                ports[(ushort)client.Port] = id;
                sockets[id] = s;
            } finally {
                PortForwarder.udp_hosts_mut.ReleaseMutex();
            }
            StartRelay(delegate() { UdpReplies(s, bound, client); });
            return s;
        }

        /// <summary>
        /// Sends each reply that arrives on the client's socket back to that client from the
        /// bound port, until the service stops.
        /// </summary>
        private static void UdpReplies(Socket s, Socket bound, EndPoint client)
        {
            byte[] buffer = new byte[65536];
            try {
                while (!ShuttingDown()) {
                    try {
                        if (s.Poll(100000, SelectMode.SelectRead)) {
                            bound.SendTo(buffer, s.Receive(buffer), SocketFlags.None, client);
                        }
                    } catch (SocketException) {
                        // The target refused a datagram; later ones may still pass.
                    }
                }
            } catch (ObjectDisposedException) {
                // The forward closed its bound socket at shutdown.
            } finally {
                s.Close();
            }
        }
}
