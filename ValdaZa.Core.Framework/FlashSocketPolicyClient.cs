/*
 * Loads the policy XML file once, from the application base directory, into a static ASCII byte
 * array with a trailing NUL. ProcessRecv compares the whole read buffer with the policy-file
 * request string. On a match it sends those bytes as a raw packet, and then it closes the
 * connection either way.
 */
using System;
using System.IO;
using System.Text;
using ValdaZa.Core.Framework;

namespace ValdaZa.Core.Framework
{
	public class FlashSocketPolicyClient : TCP_NetClient
	{
		public const String CLASSID = "SOCKET-POLICY";
		public const Int32 Port = 843;

		private static Byte[] _socketPolicyFileContents = LoadSocketPolicyFile();

		private static Byte[] LoadSocketPolicyFile()
		{
			using (var fs = new FileStream(Path.Combine(AppConfig.BaseDir, "SocketPolicyFile.xml"), FileMode.Open))
			using (var reader = new StreamReader(fs))
				return Encoding.ASCII.GetBytes(String.Concat(reader.ReadToEnd(), "\0"));
		}

		protected override NET_PROCESS_RESULT ProcessRecv()
		{
			var theLine = Driver.ReadBuffer.ToString();

			// The text must match exactly, including its trailing NUL. Extra bytes, or only part
			// of the request in the buffer, count as an invalid request.
			if (theLine != "<policy-file-request/>\0")
			{
				Trace("== {0} [{1}:{2}] Invalid request was detected. [{3}]", GetClassID(), EndPoint.Host, EndPoint.Port, theLine);
			}
			else
			{
				var response = TCP_NetPacket.Create(_socketPolicyFileContents, ENUM_NETPACKET_TYPE.RAW);
				Send(response);
			}

			Close(true);
			return NET_PROCESS_RESULT.QUEUED;
		}
	}
}
