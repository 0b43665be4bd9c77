/*
 * xUnit tests drive a real Server over loopback TCP. Every event handler turns its event into one
 * text line in a blocking queue, and tests take from that queue with a timeout to check events in
 * order. Each test instance gets its own temporary record file and a port found free just before
 * start, and Dispose stops the server and deletes the record. The DatagramResolver tests check
 * splitting raw text on the "##" end tag.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TcpFramework;
using Xunit;

public class ServerTests : IDisposable
{
	private const int Timeout = 5000;
	private readonly string m_strRecPath = Path.GetTempFileName();
	private readonly BlockingCollection<string> m_Events = new BlockingCollection<string>();
	private int m_iPort;
	private Server m_Server;

	private void Start(int iMaxClient)
	{
		// Binding port 0 lets the system pick a free port, which is read and released so the
		// Server can bind it.
		TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		m_iPort = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		m_Server = new Server("127.0.0.1", m_iPort, iMaxClient, m_strRecPath);
		m_Server.ClientConnect += (sender, e) => m_Events.Add("connect " + e.Client.ID.ID);
		m_Server.ServerFull += strRemoteEndPoint => m_Events.Add("full " + strRemoteEndPoint);
		m_Server.ClientClose += (iSessionID, eType, e) => m_Events.Add("close " + iSessionID + " " + eType);
		m_Server.ReceiveText += (iSessionID, strText, e) => m_Events.Add("text " + iSessionID + " " + strText);
		Assert.True(m_Server.Start());
	}

	private string Next()
	{
		// TryTake waits at most Timeout milliseconds (5 s), so a missing event fails the test
		// rather than hanging it.
		Assert.True(m_Events.TryTake(out string strEvent, Timeout), "no event in time");
		return strEvent;
	}

	private int NextConnect()
	{
		string strEvent = Next();
		Assert.StartsWith("connect ", strEvent);
		// Skips the eight characters of "connect " to leave the session ID.
		return int.Parse(strEvent.Substring(8));
	}

	private TcpClient Connect()
	{
		TcpClient client = new TcpClient(AddressFamily.InterNetwork);
		// Bounds blocking reads so an absent reply fails the test instead of hanging.
		client.ReceiveTimeout = Timeout;
		client.Connect("127.0.0.1", m_iPort);
		return client;
	}

	private static void Send(TcpClient client, string strText)
	{
		client.GetStream().Write(Encoding.UTF8.GetBytes(strText));
	}

	private static byte[] Read(TcpClient client, int iSize)
	{
		byte[] data = new byte[iSize];
		client.GetStream().ReadExactly(data);
		return data;
	}

	public void Dispose()
	{
		m_Server?.Stop();
		File.Delete(m_strRecPath);
	}

	[Fact]
	public void Start_ListensAndFailsWhenThePortIsHeld()
	{
		Start(1);
		using TcpClient client = Connect();
		NextConnect();
		// A second Server on the port the first one holds must report failure from Start.
		Assert.False(new Server("127.0.0.1", m_iPort, 1, m_strRecPath).Start());
	}

	[Fact]
	public void ClientConnect_GivesEachClientItsOwnSession()
	{
		Start(2);
		using TcpClient first = Connect(), second = Connect();
		int iFirst = NextConnect(), iSecond = NextConnect();
		Assert.NotEqual(iFirst, iSecond);
		// The event text carries "hi" without its "##" tag.
		Send(second, "hi##");
		Assert.Equal("text " + iSecond + " hi", Next());
	}

	[Fact]
	public void ServerFull_TurnsAwayTheClientOverTheLimit()
	{
		Start(1);
		using TcpClient first = Connect();
		NextConnect();
		using TcpClient second = Connect();
		// The server reports the refused client's remote end point, which is this client's local
		// end point; a read of 0 bytes then shows the connection was closed.
		Assert.Equal("full " + second.Client.LocalEndPoint, Next());
		Assert.Equal(0, second.GetStream().Read(new byte[1], 0, 1));
	}

	[Fact]
	public void ReceiveText_JoinsPiecesAndSplitsDatagrams()
	{
		Start(1);
		using TcpClient client = Connect();
		int iID = NextConnect();
		Send(client, "hel");
		// The pause tends to make the two writes arrive as separate reads, so the server must join
		// "hel" and "lo".
		Thread.Sleep(100);
		Send(client, "lo##a##b");
		Assert.Equal("text " + iID + " hello", Next());
		Assert.Equal("text " + iID + " a", Next());
		// "b" stays buffered until its tag arrives.
		Send(client, "##");
		Assert.Equal("text " + iID + " b", Next());
		byte[] data = Encoding.UTF8.GetBytes("é##");
		// "é" is two bytes in UTF-8; sending the first byte alone checks that a character split
		// across reads still decodes once joined.
		client.GetStream().Write(data, 0, 1);
		Thread.Sleep(100);
		client.GetStream().Write(data, 1, data.Length - 1);
		Assert.Equal("text " + iID + " é", Next());
	}

	[Fact]
	public void ReceiveText_AppendsEachDatagramToTheRecord()
	{
		Start(1);
		using TcpClient client = Connect();
		NextConnect();
		Send(client, "x##y##");
		Next();
		Next();
		// The record keeps the raw datagrams, tags included, in arrival order.
		Assert.Equal("x##y##", File.ReadAllText(m_strRecPath));
	}

	[Fact]
	public void ClientClose_TellsNormalFromExceptionAndForgetsTheSession()
	{
		Start(2);
		TcpClient normal = Connect(), reset = Connect();
		int iNormal = NextConnect(), iReset = NextConnect();
		normal.Close();
		Assert.Equal("close " + iNormal + " Normal", Next());
		Assert.False(m_Server.SendText(iNormal, "gone"));
		// Close with a zero linger time resets the connection, which the server reports as
		// Exception rather than Normal.
		reset.Client.Close(0);
		Assert.Equal("close " + iReset + " Exception", Next());
	}

	[Fact]
	public void SendText_SendsTheTextWithItsEndTag()
	{
		Start(1);
		using TcpClient client = Connect();
		Assert.True(m_Server.SendText(NextConnect(), "hi"));
		Assert.Equal("hi##", Encoding.UTF8.GetString(Read(client, 4)));
	}

	[Fact]
	public void SendFile_SendsTheBytesOfTheFile()
	{
		byte[] data = { 0, 0xFF, 0x23, 0x23, 10 };
		string strFile = Path.GetTempFileName();
		File.WriteAllBytes(strFile, data);
		Start(1);
		using TcpClient client = Connect();
		m_Server.SendFile(NextConnect(), strFile);
		// The client reads exactly the file's length and compares it byte for byte.
		Assert.Equal(data, Read(client, data.Length));
		File.Delete(strFile);
	}

	[Fact]
	public void Stop_ClosesClientsAndStopsListening()
	{
		Start(1);
		using TcpClient client = Connect();
		NextConnect();
		m_Server.Stop();
		Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
		// After Stop, new connections are refused.
		Assert.Throws<SocketException>(() => Connect());
	}
}

public class DatagramResolverTests
{
	[Fact]
	public void Resolve_ReturnsEachDatagramAndKeepsTheRest()
	{
		DatagramResolver resolver = new DatagramResolver("##");
		string strRaw = "A##B##C";
		// Complete datagrams come back with their tags, and the unfinished tail is written back
		// through ref.
		Assert.Equal(new[] { "A##", "B##" }, resolver.Resolve(ref strRaw));
		Assert.Equal("C", strRaw);
		strRaw = "A##";
		Assert.Equal(new[] { "A##" }, resolver.Resolve(ref strRaw));
		Assert.Equal("", strRaw);
	}

	[Fact]
	public void Resolve_WithoutTagReturnsNothingAndKeepsAll()
	{
		string strRaw = "ABC";
		Assert.Empty(new DatagramResolver("##").Resolve(ref strRaw));
		Assert.Equal("ABC", strRaw);
	}

	[Fact]
	public void Constructor_RefusesNullAndEmptyTag()
	{
		Assert.Throws<ArgumentNullException>(() => new DatagramResolver(null));
		// Assert.Throws needs the exact type, so null and empty tags throw different exceptions.
		Assert.Throws<ArgumentException>(() => new DatagramResolver(""));
	}
}
