using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TcpFramework
{
	/// <summary>
	///\if ENGLISH
	/// Network Event Handler
	///\endif
	///\if JAPANESE
	/// ネットワークイベントハンドラ
	///\endif
	/// </summary>
	public delegate void NetEvent( object sender, NetEventArgs e );

	/// <summary>
	///\if ENGLISH
	/// Data of a network event
	///\endif
	/// </summary>
	public class NetEventArgs : EventArgs
	{
		private Session m_Client;

		/// <summary>
		///\if ENGLISH
		/// Create the data of an event about the given client
		///\endif
		/// </summary>
		/// <param name="client">Session of the client</param>
		public NetEventArgs( Session client )
		{
			m_Client = client;
		}

		/// <summary>
		///\if ENGLISH
		/// Session of the client that the event is about
		///\endif
		/// </summary>
		public Session Client
		{
			get { return m_Client; }
		}
	}

	/// <summary>
	///\if ENGLISH
	/// Identifier of a session; two identifiers with the same ID are equal
	///\endif
	/// </summary>
	public class SessionId
	{
		private int m_iID;

		/// <summary>
		///\if ENGLISH
		/// Create the identifier with the given ID
		///\endif
		/// </summary>
		/// <param name="iID">ID of the session</param>
		public SessionId( int iID )
		{
			m_iID = iID;
		}

		/// <summary>
		///\if ENGLISH
		/// ID of the session
		///\endif
		/// </summary>
		public int ID
		{
			get { return m_iID; }
		}

		/// <summary>
		///\if ENGLISH
		/// True when obj is a SessionId with the same ID
		///\endif
		/// </summary>
		public override bool Equals( object obj )
		{
			SessionId	other	= obj as SessionId;

			return other != null && other.m_iID == m_iID;
		}

		/// <summary>
		///\if ENGLISH
		/// Hash code of the ID
		///\endif
		/// </summary>
		public override int GetHashCode()
		{
			return m_iID;
		}
	}

	/// <summary>
	///\if ENGLISH
	/// One connected client
	///\endif
	/// </summary>
	public class Session
	{
		/// <summary>
		///\if ENGLISH
		/// How a client disconnected
		///\endif
		/// </summary>
		public enum ExitType
		{
			/// <summary>
			///\if ENGLISH
			/// The client closed its connection
			///\endif
			/// </summary>
			NormalExit,
			/// <summary>
			///\if ENGLISH
			/// The connection of the client failed
			///\endif
			/// </summary>
			ExceptionExit
		};

		private SessionId	m_ID;
		private Socket		m_ClientSocket;
		private string		m_strDatagram;
		private ExitType	m_TypeOfExit;

		/// <summary>
		///\if ENGLISH
		/// Create the session of a connected client
		///\endif
		/// </summary>
		/// <param name="id">Identifier of the session</param>
		/// <param name="clientSocket">Socket of the client</param>
		public Session( SessionId id, Socket clientSocket )
		{
			m_ID			= id;
			m_ClientSocket	= clientSocket;
		}

		/// <summary>
		///\if ENGLISH
		/// Identifier of the session
		///\endif
		/// </summary>
		public SessionId ID
		{
			get { return m_ID; }
		}

		/// <summary>
		///\if ENGLISH
		/// Socket of the client
		///\endif
		/// </summary>
		public Socket ClientSocket
		{
			get { return m_ClientSocket; }
		}

		/// <summary>
		///\if ENGLISH
		/// Text of the datagram that a RecvData event is about
		///\endif
		/// </summary>
		public string Datagram
		{
			get { return m_strDatagram; }
			set { m_strDatagram = value; }
		}

		/// <summary>
		///\if ENGLISH
		/// How the client disconnected
		///\endif
		/// </summary>
		public ExitType TypeOfExit
		{
			get { return m_TypeOfExit; }
			set { m_TypeOfExit = value; }
		}

		/// <summary>
		///\if ENGLISH
		/// End the connection; the socket stays readable until TcpServer releases it
		///\endif
		/// </summary>
		public void Close()
		{
			try
			{
				m_ClientSocket.Shutdown( SocketShutdown.Both );
			}
			catch( SocketException )
			{
				// The connection is already gone.
			}
		}
	}

	/// <summary>
	///\if ENGLISH
	/// Turns text into bytes and bytes into text
	///\endif
	/// </summary>
	public class Coder
	{
		/// <summary>
		///\if ENGLISH
		/// Encoding of the text
		///\endif
		/// </summary>
		public enum EncodingMethod
		{
			/// <summary>
			///\if ENGLISH
			/// UTF-8
			///\endif
			/// </summary>
			UTF8
		};

		private Encoding m_Encoding;

		/// <summary>
		///\if ENGLISH
		/// Create the coder for the given encoding
		///\endif
		/// </summary>
		/// <param name="eMethod">Encoding of the text</param>
		public Coder( EncodingMethod eMethod )
		{
			// UTF8 is the only encoding.
			m_Encoding	= Encoding.UTF8;
		}

		/// <summary>
		///\if ENGLISH
		/// Encode the text
		///\endif
		/// </summary>
		/// <param name="strText">Text to encode</param>
		public byte[] GetEncodingBytes( string strText )
		{
			return m_Encoding.GetBytes( strText );
		}

		/// <summary>
		///\if ENGLISH
		/// Create a decoder that keeps the bytes of a character split between two receives
		///\endif
		/// </summary>
		public Decoder GetDecoder()
		{
			return m_Encoding.GetDecoder();
		}
	}

	/// <summary>
	///\if ENGLISH
	/// TCP server that accepts clients and splits their text into datagrams
	///\endif
	/// </summary>
	public class TcpServer
	{
		/// <summary>
		///\if ENGLISH
		/// Fires when a client is rejected because maxClient clients are connected
		///\endif
		/// </summary>
		public event NetEvent	ServerFull;
		/// <summary>
		///\if ENGLISH
		/// Fires when a client connects
		///\endif
		/// </summary>
		public event NetEvent	ClientConn;
		/// <summary>
		///\if ENGLISH
		/// Fires when a client disconnects
		///\endif
		/// </summary>
		public event NetEvent	ClientClose;
		/// <summary>
		///\if ENGLISH
		/// Fires for each complete datagram received
		///\endif
		/// </summary>
		public event NetEvent	RecvData;

		private IPAddress			m_Address;
		private int					m_iPort;
		private int					m_iMaxClient;
		private Coder				m_Coder;
		private string				m_strSaveRecPath;
		private DatagramResolver	m_Resolver;
		private Hashtable			m_SessionTable	= new Hashtable();
		private Socket				m_Listener;
		private int					m_iLastID		= 0;

		/// <summary>
		///\if ENGLISH
		/// Create the server
		///\endif
		/// </summary>
		/// <param name="address">Address to listen on</param>
		/// <param name="iPort">Port to listen on</param>
		/// <param name="iMaxClient">Maximum number of connected clients</param>
		/// <param name="coder">Coder of the text</param>
		/// <param name="strSaveRecPath">File that each received datagram is appended to</param>
		public TcpServer( IPAddress address, int iPort, int iMaxClient, Coder coder, string strSaveRecPath )
		{
			m_Address			= address;
			m_iPort				= iPort;
			m_iMaxClient		= iMaxClient;
			m_Coder				= coder;
			m_strSaveRecPath	= strSaveRecPath;
		}

		/// <summary>
		///\if ENGLISH
		/// Resolver that splits received text into datagrams
		///\endif
		/// </summary>
		public DatagramResolver Resolver
		{
			get { return m_Resolver; }
			set { m_Resolver = value; }
		}

		/// <summary>
		///\if ENGLISH
		/// Connected clients, SessionId to Session
		///\endif
		/// </summary>
		public Hashtable SessionTable
		{
			get { return m_SessionTable; }
		}

		/// <summary>
		///\if ENGLISH
		/// Listen and accept clients in the background
		///\endif
		/// </summary>
		/// <returns>False when the server cannot listen</returns>
		public bool Start()
		{
			m_Listener	= new Socket( m_Address.AddressFamily, SocketType.Stream, ProtocolType.Tcp );
			try
			{
				m_Listener.Bind( new IPEndPoint( m_Address, m_iPort ) );
				m_Listener.Listen( 100 );
			}
			catch( SocketException )
			{
				m_Listener.Close();
				return false;
			}
			Thread	thread	= new Thread( new ThreadStart( AcceptClients ) );
			thread.IsBackground	= true;
			thread.Start();
			return true;
		}

		/// <summary>
		///\if ENGLISH
		/// Stop listening and close every client's connection
		///\endif
		/// </summary>
		public void Stop()
		{
			m_Listener.Close();
			lock( m_SessionTable.SyncRoot )
			{
				foreach( Session session in m_SessionTable.Values )
				{
					session.Close();
				}
			}
		}

		/// <summary>
		///\if ENGLISH
		/// Send text to the client
		///\endif
		/// </summary>
		/// <param name="session">Session of the client</param>
		/// <param name="strText">Text to send</param>
		/// <returns>False when the connection of the client is gone</returns>
		public bool SendText( Session session, string strText )
		{
			try
			{
				session.ClientSocket.Send( m_Coder.GetEncodingBytes( strText ) );
				return true;
			}
			catch( Exception ex ) when ( ex is SocketException || ex is ObjectDisposedException )
			{
				return false;
			}
		}

		/// <summary>
		///\if ENGLISH
		/// Send the bytes of a file to the client
		///\endif
		/// </summary>
		/// <param name="session">Session of the client</param>
		/// <param name="strFileName">File to send</param>
		public void SendFile( Session session, string strFileName )
		{
			session.ClientSocket.SendFile( strFileName );
		}

		/// <summary>
		///\if ENGLISH
		/// Accept clients until the listener is closed
		///\endif
		/// </summary>
		private void AcceptClients()
		{
			while( true )
			{
				Socket	clientSocket;
				try
				{
					clientSocket	= m_Listener.Accept();
				}
				catch( Exception ex ) when ( ex is SocketException || ex is ObjectDisposedException )
				{
					return;
				}
				Session		session	= new Session( new SessionId( ++m_iLastID ), clientSocket );
				NetEventArgs	e	= new NetEventArgs( session );

				if( m_SessionTable.Count >= m_iMaxClient )
				{
					if( ServerFull != null )ServerFull( this, e );
					clientSocket.Close();
					continue;
				}
				lock( m_SessionTable.SyncRoot )
				{
					m_SessionTable.Add( session.ID, session );
				}
				if( ClientConn != null )ClientConn( this, e );

				Thread	thread	= new Thread( new ParameterizedThreadStart( ReceiveData ) );
				thread.IsBackground	= true;
				thread.Start( session );
			}
		}

		/// <summary>
		///\if ENGLISH
		/// Receive the data of a client until its connection ends
		///\endif
		/// </summary>
		private void ReceiveData( object objSession )
		{
			Session		session		= (Session)objSession;
			NetEventArgs	e		= new NetEventArgs( session );
			byte[]		buffer		= new byte[8192];
			Decoder		decoder		= m_Coder.GetDecoder();
			string		strRest		= "";
			int			iSize;

			try
			{
				while( ( iSize = session.ClientSocket.Receive( buffer ) ) > 0 )
				{
					char[]	chars	= new char[decoder.GetCharCount( buffer, 0, iSize )];
					decoder.GetChars( buffer, 0, iSize, chars, 0 );
					strRest	+= new string( chars );
					foreach( string strDatagram in m_Resolver.Resolve( ref strRest ) )
					{
						lock( this )
						{
							File.AppendAllText( m_strSaveRecPath, strDatagram );
						}
						session.Datagram	= strDatagram;
						if( RecvData != null )RecvData( this, e );
					}
				}
				session.TypeOfExit	= Session.ExitType.NormalExit;
			}
			catch( SocketException )
			{
				session.TypeOfExit	= Session.ExitType.ExceptionExit;
			}
			lock( m_SessionTable.SyncRoot )
			{
				m_SessionTable.Remove( session.ID );
			}
			if( ClientClose != null )ClientClose( this, e );
			session.ClientSocket.Close();
		}
	}
}
