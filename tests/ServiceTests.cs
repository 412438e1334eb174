using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using NUnit.Framework;

namespace PassPort.Tests
{
	/// <summary>
	/// The service: its forwarding through PortForwarder.Init and ShutDown, with a config beside
	/// the test assembly and everything on 127.0.0.1, and its installer.
	/// </summary>
	[TestFixture]
	public class ServiceTests
	{
		static string Beside(string name)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
		}

		/// <summary>
		/// Binding to port 0 lets the system pick an unused port. The socket is closed on return,
		/// so the port is free again, but only likely to stay free until the forwarder binds it.
		/// </summary>
		static int FreePort(SocketType type, ProtocolType proto)
		{
			using (Socket s = new Socket(AddressFamily.InterNetwork, type, proto)) {
				s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
				return ((IPEndPoint) s.LocalEndPoint).Port;
			}
		}

		static string Forward(int sourcePort, int targetPort, string proto)
		{
			// Builds one Forward element in the form the config file uses; proto "tcp" or "udp"
			// also matches the lowercase protocol in the "Forwarding tcp ..." log line.
			return "<Forward><Source address=\"127.0.0.1\" port=\"" + sourcePort + "\" /><Target address=\"127.0.0.1\" port=\"" +
			       targetPort + "\" /><Protocol type=\"" + proto + "\" /></Forward>";
		}

		static void WriteConfig(params string[] forwards)
		{
			File.WriteAllText(Beside("PassPortConfig.xml"), "<PassPort>" + string.Concat(forwards) + "</PassPort>");
		}

		/// <summary>
		/// Reads PassPort.log while the workers may still write to it.
		/// </summary>
		static string Log()
		{
			// FileShare.ReadWrite lets this open succeed while debug has the file open for
			// appending; FileMode.Open throws if no line has been logged yet.
			using (StreamReader log = new StreamReader(new FileStream(Beside("PassPort.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
				return log.ReadToEnd();
			}
		}

		/// <summary>
		/// Waits up to 5 s for PassPort.log to hold the text.
		/// </summary>
		static void WaitForLog(string text)
		{
			// 100 tries of 50 ms give the 5 s limit; the final assert reads the log once more so
			// that a failure shows what it held.
			for (int i = 0; i < 100 && !Log().Contains(text); i++) {
				Thread.Sleep(50);
			}
			StringAssert.Contains(text, Log());
		}

		/// <summary>
		/// Echoes each TCP connection back to its sender on a thread of its own.
		/// </summary>
		static void EchoEach(TcpListener server)
		{
			try {
				while (true) {
					// AcceptSocket blocks until a connection arrives; echo.Stop ends it with a
					// SocketException, which leaves the loop.
					Socket connection = server.AcceptSocket();
					new Thread(delegate() {
						byte[] buffer = new byte[100];
						try {
							// Receive returns 0 once the forwarder closes its side, which ends
							// this echo thread.
							for (int n; (n = connection.Receive(buffer)) > 0; ) {
								connection.Send(buffer, n, SocketFlags.None);
							}
						} catch (SocketException) {
							// A reset ends this connection only.
						} finally {
							connection.Close();
						}
					}).Start();
				}
			} catch (SocketException) {
				// The server was stopped.
			}
		}

		static string Read(Socket s)
		{
			byte[] buffer = new byte[100];
			// 5,000,000 microseconds caps the wait at 5 s, so a lost reply fails the test instead
			// of hanging. A closed connection also polls as readable, and Read then returns "".
			Assert.IsTrue(s.Poll(5000000, SelectMode.SelectRead), "no reply within 5 s");
			return Encoding.ASCII.GetString(buffer, 0, s.Receive(buffer));
		}

		[Test]
		public void TcpForwardCarriesTwoConnectionsBothWays()
		{
			TcpListener echo = new TcpListener(IPAddress.Loopback, 0);
			echo.Start();
			new Thread(delegate() { EchoEach(echo); }).Start();
			int port = FreePort(SocketType.Stream, ProtocolType.Tcp);
			WriteConfig(Forward(port, ((IPEndPoint) echo.LocalEndpoint).Port, "tcp"));
			PortForwarder.Init();
			try {
				// Connecting only after the listener's "Forwarding" line is logged avoids a
				// refused connection.
				WaitForLog("Forwarding tcp 127.0.0.1:" + port);
				WaitForLog("Passport started");
				Socket first = new TcpClient("127.0.0.1", port).Client, second = new TcpClient("127.0.0.1", port).Client;
				// Sending on the second connection first checks that each relay keeps to its own
				// pair of sockets, since every echo must come back on the connection that sent it.
				second.Send(Encoding.ASCII.GetBytes("second"));
				first.Send(Encoding.ASCII.GetBytes("first"));
				Assert.AreEqual("first", Read(first));
				Assert.AreEqual("second", Read(second));
				first.Close();
				second.Close();
			} finally {
				PortForwarder.ShutDown();
				echo.Stop();
			}
		}

		[Test]
		public void UdpForwardAnswersEachClientAlone()
		{
			UdpClient target = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
			new Thread(delegate() {
				try {
					while (true) {
						IPEndPoint from = null;
						byte[] datagram = target.Receive(ref from);
						target.Send(datagram, datagram.Length, from);
					}
				} catch (SocketException) {
					// The target was closed.
				}
			}).Start();
			int port = FreePort(SocketType.Dgram, ProtocolType.Udp);
			WriteConfig(Forward(port, ((IPEndPoint) target.Client.LocalEndPoint).Port, "udp"));
			PortForwarder.Init();
			try {
				WaitForLog("Forwarding udp 127.0.0.1:" + port);
				// The two UdpClients have different local ports, so ClientSocket gives each its
				// own socket towards the target. The second round checks that a known client
				// reuses its entry and that replies still reach only their sender.
				Socket first = new UdpClient("127.0.0.1", port).Client, second = new UdpClient("127.0.0.1", port).Client;
				foreach (string round in new string[] { "1", "2" }) {
					first.Send(Encoding.ASCII.GetBytes("first" + round));
					second.Send(Encoding.ASCII.GetBytes("second" + round));
					Assert.AreEqual("first" + round, Read(first));
					Assert.AreEqual("second" + round, Read(second));
				}
				first.Close();
				second.Close();
			} finally {
				PortForwarder.ShutDown();
				target.Close();
			}
		}

		[Test]
		public void BindAndConnectFailuresEndOnlyTheirForwardOrConnection()
		{
			TcpListener taken = new TcpListener(IPAddress.Loopback, 0);
			taken.Start();
			int takenPort = ((IPEndPoint) taken.LocalEndpoint).Port, port = FreePort(SocketType.Stream, ProtocolType.Tcp);
			// There are three forwards. The first has a source port held by taken, so Bind fails.
			// The second binds, but nothing listens on its target port. The third has a
			// non-numeric port and must be reported as invalid.
			WriteConfig(Forward(takenPort, FreePort(SocketType.Stream, ProtocolType.Tcp), "tcp"),
			            Forward(port, FreePort(SocketType.Stream, ProtocolType.Tcp), "tcp"),
			            "<Forward><Source port=\"none\" /><Target address=\"127.0.0.1\" port=\"9\" /></Forward>");
			PortForwarder.Init();
			try {
				WaitForLog("Cannot bind tcp 127.0.0.1:" + takenPort);
				WaitForLog("Invalid port in tcp :none ==> 127.0.0.1:9");
				WaitForLog("Forwarding tcp 127.0.0.1:" + port);
				// The target refuses, so each client's connection is closed, and the forward goes on.
				for (int i = 0; i < 2; i++) {
					Socket client = new TcpClient("127.0.0.1", port).Client;
					// An empty read means the forwarder closed the client after its connect to the
					// target failed. Doing this twice shows that the listener still accepts after
					// a relay fails.
					Assert.AreEqual("", Read(client));
					client.Close();
				}
				WaitForLog("Cannot reach 127.0.0.1:");
			} finally {
				PortForwarder.ShutDown();
				taken.Stop();
			}
		}

		[Test]
		public void WithoutConfigNothingIsBoundAndShutDownReturns()
		{
			File.Delete(Beside("PassPortConfig.xml"));
			// Deleting the log too means Log sees only this test's lines, so the missing
			// "Forwarding" line proves that nothing was bound.
			File.Delete(Beside("PassPort.log"));
			PortForwarder.Init();
			PortForwarder.ShutDown();
			string log = Log();
			StringAssert.Contains("No configuration file found. No socket to bind!", log);
			StringAssert.DoesNotContain("Forwarding", log);
			StringAssert.Contains("Passport stopped", log);
		}

		[Test]
		public void LogIsFreedWhenTheEventLogFails()
		{
			File.Delete(Beside("PassPortConfig.xml"));
			// Mono's EventLog refuses an event log type it does not know.
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "none of its types");
			try {
				Assert.Throws<NotSupportedException>(PortForwarder.Init);
				Thread other = new Thread(delegate() { Assert.Throws<NotSupportedException>(PortForwarder.ShutDown); });
				other.IsBackground = true;
				other.Start();
				Assert.IsTrue(other.Join(5000), "the log stays locked");
			} finally {
				Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
			}
		}

		[Test]
		public void InstallerRegistersTheServiceManualAsLocalSystem()
		{
			// installutil runs each installer of the program that is marked [RunInstaller(true)].
			Type type = Array.Find(typeof(PortForwarder).Assembly.GetTypes(), delegate(Type t) {
				// Array.Find takes the first type whose RunInstallerAttribute equals Yes; a type
				// without the attribute gives null and does not match.
				return RunInstallerAttribute.Yes.Equals(Attribute.GetCustomAttribute(t, typeof(RunInstallerAttribute)));
			});
			Installer installer = (Installer) Activator.CreateInstance(type);
			// The casts rely on the ServiceInstaller coming first in Installers and the
			// ServiceProcessInstaller second.
			ServiceInstaller service = (ServiceInstaller) installer.Installers[0];
			Assert.AreEqual(new PassPortWinService().ServiceName, service.ServiceName);
			Assert.AreEqual(ServiceStartMode.Manual, service.StartType);
			Assert.AreEqual(ServiceAccount.LocalSystem, ((ServiceProcessInstaller) installer.Installers[1]).Account);
		}
	}
}
