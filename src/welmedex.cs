using System;

namespace TcpFramework
{
	/// <summary>
	///\if ENGLISH
	/// Resolver class that parses data
	///\endif
	/// </summary>
	public class DatagramResolver
	{
		private string endTag;
		///\if ENGLISH
		/// <summary>
		/// End tag
		/// </summary>
		///\endif
		///\if JAPANESE
		//終了タグ
		///\endif
		public string EndTag
		{
			get
			{
				return endTag;
			}
		}

		/// <summary>
		///\if ENGLISH
		/// Constructor
		///\endif
		///\if JAPANESE
		/// コンストラクタ
		///\endif
		/// </summary>
		protected DatagramResolver()
		{
		}

		/// <summary>
		///\if ENGLISH
		/// constructor
		/// <example>
		/// <code>
		/// // C#
		///	   TcpFramework.DatagramResolver	resolver	= new TcpFramework.DatagramResolver("##");
		///	   // The end tag is "##"
		///</code>
		/// </example>
		/// <example>
		/// <code>
		/// 'VisualBasic.NET
		///	   Dim resolver As TcpFramework.DatagramResolver
		///	   resolver = New TcpFramework.DatagramResolver("##")
		///	   'The end tag is "##"
		///</code>
		/// </example>
		///\endif
		/// </summary>
		/// <param name="endTag">End tag that closes each datagram</param>
		public DatagramResolver(string endTag)
		{
			if (endTag == null)
			{
				throw new ArgumentNullException("结束标记不能为null");
			}
			// An empty tag would match at index 0 without shortening the buffer, so the loop in
			// Resolve would never end.
			if (endTag == "")
			{
				throw new ArgumentException("结束标记符号不能为空字符串");
			}
			this.endTag = endTag;
		}

		/// <summary>
		///\if ENGLISH
		/// Parse the data
		///	<para>When each end tag is detected, return all the data parsed from the string.</para>
		///	<para>The remaining data is returned by rawDatagram.</para>
		///	<para>An empty array is returned if no end tag is found.</para>
		/// <example>
		///	<para>When the data is </para>
		///	<para><code>Datagram1##Datagram2##Datagram3</code></para>
		///	<para>The returned data is</para>
		///	<para><code>Datagram1##, Datagram2##</code></para>
		///	<para>When the data is </para>
		///	<para><code>Datagram1Datagram2Datagram3</code></para>
		///	<para>an empty array is returned because the end tag cannot be found</para>
		/// </example>
		///\endif
		/// </summary>
		/// <param name="rawDatagram">Original data</param>
		/// <returns>Data that was successfully parsed.</returns> 
		public virtual string[] Resolve(ref string rawDatagram)
		{
			System.Collections.ArrayList datagramList = new System.Collections.ArrayList();

			int tagIndex = -1;
			while (true)
			{
				// Each search restarts at 0 because the buffer was cut after the last match. For
				// "A##B##C" with tag "##" this returns "A##" and "B##", each with its tag, and
				// leaves "C" in rawDatagram for the next call.
				tagIndex = rawDatagram.IndexOf(endTag, tagIndex + 1);

				if (tagIndex == -1)
				{
					break;
				}
				else
				{
					string datagram = rawDatagram.Substring(0, tagIndex + endTag.Length);
					datagramList.Add(datagram);

					// When the tag ends the buffer, nothing is left to carry over, so the buffer
					// becomes empty and searching stops.
					if (tagIndex + endTag.Length >= rawDatagram.Length)
					{
						rawDatagram = "";

						break;
					}
					else
					{
						// The length argument equals what is left after the datagram and its tag,
						// so the text after the tag is kept whole. "A##B##C" becomes "B##C".
						rawDatagram = rawDatagram.Substring(tagIndex + endTag.Length, rawDatagram.Length - datagram.Length);

						// The next search starts at -1 + 1, the start of the shortened buffer.
						tagIndex = -1;
					}
				}
			}

			// The array keeps the order in which the datagrams appear in the buffer. It is empty
			// when no end tag is found, and rawDatagram is then left unchanged.
			string[] result = new string[datagramList.Count];
			datagramList.CopyTo(result);

			return result;
		}
	}
	
	/// <summary>
	///\if ENGLISH
	/// Server instance
	///\endif
	/// </summary>
	public class Server
	{
		/// <summary>
		///\if ENGLISH
		/// Handler called when a client is rejected because the server is full
		///\endif
		/// </summary>
		/// <param name="strRemoteEndPoint">Remote end point of the rejected client</param>
		public delegate void ServerFullDelegate( string strRemoteEndPoint);
		/// <summary>
		///\if ENGLISH
		/// Handlers of the ServerFull event
		///\endif
		/// </summary>
		private ServerFullDelegate	ServerFullEvent;
		/// <summary>
		///\if ENGLISH
		/// Fires when a client is rejected because the server is full
		///\endif
		/// </summary>
		public event ServerFullDelegate		ServerFull
		{
			// Synchronized locks on this instance, so handlers added or removed at the same time
			// from different threads are not lost.
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				ServerFullEvent += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				ServerFullEvent -= value;
			}
		}

		/// <summary>
		///\if ENGLISH
		/// Handler called when a client connects
		///\endif
		/// </summary>
		/// <param name="sender">Underlying TCP server</param>
		/// <param name="e">Event data of the connected client</param>
		public delegate void ClientConnectDelegate( object sender, NetEventArgs e);
		/// <summary>
		///\if ENGLISH
		/// Handlers of the ClientConnect event
		///\endif
		/// </summary>
		private ClientConnectDelegate	ClientConnectEvent;
		/// <summary>
		///\if ENGLISH
		/// Fires when a client connects
		///\endif
		/// </summary>
		public event ClientConnectDelegate		ClientConnect
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				ClientConnectEvent += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				ClientConnectEvent -= value;
			}
		}

		/// <summary>
		///\if ENGLISH
		/// How a client disconnected
		///\endif
		/// </summary>
		public enum ExitType
		{ 
			/// <summary>
			///\if ENGLISH
			/// The client disconnected because of an error
			///\endif
			/// </summary>
			Exception, 
			/// <summary>
			///\if ENGLISH
			/// The client disconnected normally
			///\endif
			/// </summary>
			Normal 
		};
		
		/// <summary>
		///\if ENGLISH
		/// Handler called when a client disconnects
		///\endif
		/// </summary>
		/// <param name="iSessionID">Session ID of the client</param>
		/// <param name="eType">How the client disconnected</param>
		/// <param name="e">Event data of the client</param>
		public delegate void ClientCloseDelegate( int iSessionID, ExitType eType, NetEventArgs e );
		/// <summary>
		///\if ENGLISH
		/// Handlers of the ClientClose event
		///\endif
		/// </summary>
		private ClientCloseDelegate		ClientCloseEvent;
		/// <summary>
		///\if ENGLISH
		/// Fires when a client disconnects
		///\endif
		/// </summary>
		public event ClientCloseDelegate		ClientClose
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				ClientCloseEvent += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				ClientCloseEvent -= value;
			}
		}

		/// <summary>
		///\if ENGLISH
		/// Handler called when text is received from a client
		///\endif
		/// </summary>
		/// <param name="iSessionID">Session ID of the client</param>
		/// <param name="strText">Received text without end tags</param>
		/// <param name="e">Event data of the client</param>
		public delegate void ReceiveTextDelegate( int iSessionID, string strText, NetEventArgs e );
		/// <summary>
		///\if ENGLISH
		/// Handlers of the ReceiveText event
		///\endif
		/// </summary>
		private ReceiveTextDelegate	ReceiveTextEvent;
		/// <summary>
		///\if ENGLISH
		/// Fires when text is received from a client
		///\endif
		/// </summary>
		public event ReceiveTextDelegate		ReceiveText
		{
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			add
			{
				ReceiveTextEvent += value;
			}
			[System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
			remove
			{
				ReceiveTextEvent -= value;
			}
		}

		private TcpServer m_TcpServer = null;
		/// <summary>
		///\if ENGLISH
		/// Create the server for the given address, port and maximum number of clients
		///\endif
		/// </summary>
		/// <param name="strIPAddress">IP address of the server</param>
		/// <param name="iPort">Port of the server</param>
		/// <param name="iMaxClient">Maximum number of clients</param>
		/// <param name="strSaveRecPath">Path handed to the underlying TCP server</param>
		public Server(string strIPAddress, int iPort, int iMaxClient, string strSaveRecPath)
		{
			// IPAddress.Parse throws FormatException for text that is not an IP address. All text
			// is encoded as UTF-8.
			m_TcpServer = new TcpServer(System.Net.IPAddress.Parse(strIPAddress), iPort, iMaxClient, new Coder(Coder.EncodingMethod.UTF8), strSaveRecPath);
			// The same tag is added to outgoing text in SendText and removed from incoming text in
			// tcpServer_RecvData.
			m_TcpServer.Resolver = new DatagramResolver("##");
			m_TcpServer.ServerFull += new NetEvent(tcpServer_ServerFull);
			m_TcpServer.ClientConn += new NetEvent(tcpServer_ClientConn);
			m_TcpServer.ClientClose += new NetEvent(tcpServer_ClientClose);
			m_TcpServer.RecvData += new NetEvent(tcpServer_RecvData);
		}

		/// <summary>
		///\if ENGLISH
		/// Close the rejected client and raise ServerFull
		///\endif
		/// </summary>
		private void tcpServer_ServerFull( object sender, NetEventArgs e )
		{
			// The rejected client is closed before ServerFull handlers run, so handlers get only
			// its end point text.
			e.Client.Close();
			
			if( ServerFullEvent != null )ServerFullEvent( e.Client.ClientSocket.RemoteEndPoint.ToString() );
		}

		/// <summary>
		///\if ENGLISH
		/// Raise ClientConnect
		///\endif
		/// </summary>
		private void tcpServer_ClientConn(object sender, NetEventArgs e)
		{
			if( ClientConnectEvent != null )ClientConnectEvent( sender, e );
		}

		/// <summary>
		///\if ENGLISH
		/// Raise ClientClose with the way the client disconnected
		///\endif
		/// </summary>
		private void tcpServer_ClientClose(object sender, NetEventArgs e)
		{
			ExitType	type	= ExitType.Normal;

			// Only ExceptionExit maps to Exception, and every other way of exiting is reported as
			// Normal.
			if( e.Client.TypeOfExit == Session.ExitType.ExceptionExit )
			{
				type	= ExitType.Exception;
			}
			if( ClientCloseEvent != null )ClientCloseEvent( e.Client.ID.ID, type, e );
		}
		
		/// <summary>
		///\if ENGLISH
		/// Remove the end tags from the received text and raise ReceiveText
		///\endif
		/// </summary>
		private void tcpServer_RecvData(object sender, NetEventArgs e)
		{	
			// Every "##" is removed, not just the trailing tags, so text that itself contains "##"
			// reaches handlers without it. This literal must match the tag set in the constructor.
			string	strData	= e.Client.Datagram.Replace("##", "");

			if( ReceiveTextEvent != null )ReceiveTextEvent( e.Client.ID.ID, strData, e );
		}
		
		/// <summary>
		///\if ENGLISH
		/// Start the server
		///\endif
		/// </summary>
		public bool Start()
		{
			return m_TcpServer.Start();
		}
		
		/// <summary>
		///\if ENGLISH
		/// Stop the server
		///\endif
		/// </summary>
		public void Stop()
		{
			m_TcpServer.Stop();
		}
		
		/// <summary>
		///\if ENGLISH
		/// Send data to the specified client
		///\endif
		/// </summary>
		/// <param name="iSessionID">Session ID of the client</param>
		/// <param name="strText">Text to send</param>
		/// <returns>False if the session does not exist, otherwise the result of sending</returns>
		public bool SendText( int iSessionID, string strText )
		{
			bool		bResult		= false;
			// A new key is built for each lookup, so it finds a session only if SessionId compares
			// by its ID value. An unknown ID gives null, and SendText then returns false.
			Session		session		= (Session)m_TcpServer.SessionTable[new SessionId(iSessionID)];

			if( session != null )
			{
				// The end tag is added so the client can split messages at the same marker the
				// server uses.
				bResult		= m_TcpServer.SendText( session, strText + m_TcpServer.Resolver.EndTag );
			}

			return bResult;
		}

		/// <summary>
		///\if ENGLISH
		/// Send file
		///\endif
		/// </summary>
		/// <param name="iSessionID">Session ID of the client</param>
		/// <param name="strFileName">File to send</param>
		public void SendFile( int iSessionID, string strFileName )
		{
			// An unknown session ID is skipped without any error or result.
			Session		session		= (Session)m_TcpServer.SessionTable[new SessionId(iSessionID)];

			if( session != null )
			{
				m_TcpServer.SendFile( session, strFileName );
			}
		}
	}
}
