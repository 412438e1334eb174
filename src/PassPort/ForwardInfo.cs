/*
 * Holds one forwarding rule as five strings and converts it to and from a display line "iface:port
 * ==> host:port proto", whose interface and colon are optional. Static validators check each field
 * separately; the parsing constructor validates nothing and expects exactly the format
 * ToDisplayLine writes.
 */
using System;

namespace PassPort
{
	public class ForwardInfo
	{
		private string sourceInterface;
		private string targetHost;
		private string sourcePort;
		private string targetPort;
		private string proto;
		
		public ForwardInfo(string displayedLine)
		{
			string[] targetHostParts;
			// E.g. "eth0:8080 ==> example.org:80 tcp" splits into "eth0:8080" and "example.org:80
			// tcp", giving host "example.org", port "80" and proto "tcp"; a missing separator
			// throws IndexOutOfRangeException.
			string[] sourceTargetParts = displayedLine.Split(new string[] {" ==> "}, StringSplitOptions.None);
			string[] sourceParts = sourceTargetParts[0].Split(new string[] {":"}, StringSplitOptions.None);
			targetHostParts = sourceTargetParts[1].Split(new string[] {":"}, StringSplitOptions.None);
			targetHost = targetHostParts[0];
			string[] targetParts = targetHostParts[1].Split(new string[] {" "}, StringSplitOptions.None);
			
			// Any part count other than two takes the first part as the port and leaves the
			// interface null.
			if (sourceParts.Length == 2) {
				sourceInterface = sourceParts[0];
				sourcePort = sourceParts[1];
			} else {
				sourcePort = sourceParts[0];
			}
			
			targetPort = targetParts[0];
			proto = targetParts[1];
		}
		
		public ForwardInfo(string srcIface, string srcPort, string trgHost, string trgPort, string proto)
		{
			this.sourceInterface = srcIface;
			this.sourcePort = srcPort;
			this.targetHost = trgHost;
			this.targetPort = trgPort;
			this.proto = proto;
		}

		// Accessors
		
		public string GetSourceInterface()
		{
			return sourceInterface;
		}
		
		public string GetTargetHost()
		{
			return targetHost;
		}
		
		public string GetSourcePort()
		{
			return sourcePort;
		}
		
		public string GetTargetPort()
		{
			return targetPort;
		}
		
		public string GetProto()
		{
			return proto;
		}
		
		
		public string ToDisplayLine()
		{
			string sourceString;
			
			// The colon appears only with an interface, so "8080 ==> host:80 udp" parses back with
			// no interface.
			if (String.IsNullOrEmpty(sourceInterface)) {
				sourceString = "";
			} else {
				sourceString = ":";
			}
			
			return sourceInterface + sourceString + sourcePort + " ==> " + targetHost + ":" + targetPort + " " + proto;
		}
		
		public string SourcePartDisplayLine()
		{
			string sourceString;
			
			if (String.IsNullOrEmpty(sourceInterface)) {
				sourceString = "";
			} else {
				sourceString = ":";
			}
			
			return sourceInterface + sourceString + sourcePort;
		}
		
		public static bool ValidSourceAddress(string addr) {
			
			// Empty means no interface and is accepted, while ValidTargetAddress rejects it.
			if (String.IsNullOrEmpty(addr)) {
				return true;
			}
			if (!Char.IsLetterOrDigit(addr[0])) {
				return false;
			}
			if (!Char.IsLetterOrDigit(addr[addr.Length - 1])) {
				return false;
			}
			
			for (int i = 1; i < addr.Length - 1; i++) {
				if (!Char.IsLetterOrDigit(addr[i])) {
					if ( (addr[i]=='-') || (addr[i]=='.') || (addr[i]=='_') ) {
						// ok	
					} else {
						return false;
					}

				}
				// Catches consecutive dots; a leading or trailing dot has already failed the
				// alphanumeric end checks.
				if (addr[i]=='.' && addr[i - 1]=='.') {
					return false;
				}
			}
			
			return true;
		}
		
		public static bool ValidTargetAddress(string addr) {
			
			if (String.IsNullOrEmpty(addr)) {
				return false;
			}
			if (!Char.IsLetterOrDigit(addr[0])) {
				return false;
			}
			if (!Char.IsLetterOrDigit(addr[addr.Length - 1])) {
				return false;
			}
			
			for (int i = 1; i < addr.Length - 1; i++) {
				if (!Char.IsLetterOrDigit(addr[i])) {
					if ( (addr[i]=='-') || (addr[i]=='.') || (addr[i]=='_') ) {
						// ok	
					} else {
						return false;
					}

				}
				if (addr[i]=='.' && addr[i - 1]=='.') {
					return false;
				}
			}
			
			return true;
		}
		
		public static bool ValidPort(string port) {
			
			if (String.IsNullOrEmpty(port)) {
				return false;
			}
			
			for (int i = 0; i < port.Length; i++) {
				if (!Char.IsDigit(port[i])) {
					return false;
				}
			}
			
			ushort number;
			// The digit loop rejects signs and whitespace that TryParse would accept; the parse
			// then bounds the value to 1..65535, so "70000" fails.
			return UInt16.TryParse(port, out number) && number != 0;
		}
		
		public static bool ValidProto(string proto) {
			
			// Case-sensitive, so "TCP" fails; only these two lowercase names pass.
			if (proto != "tcp" && proto != "udp") {
				return false;
			}

			return true;
		}
	}
}
