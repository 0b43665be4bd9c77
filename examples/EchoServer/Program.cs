/*
 * Starts a Server from the command-line arguments and wires handlers that log each connect,
 * refusal when full, and close. Every received text is echoed back to its session, and an optional
 * file is sent to each new client. The program then waits on console input and stops the server.
 */
using System;
using TcpFramework;

namespace EchoServer
{
	/// <summary>
	///\if ENGLISH
	/// Example host program: runs a Server that echoes each received text
	///\endif
	/// </summary>
	class Program
	{
		static int Main( string[] args )
		{
			if( args.Length < 4 )
			{
				Console.Error.WriteLine( "usage: EchoServer IP PORT MAXCLIENT RECORDFILE [FILETOSEND]" );
				return 1;
			}
			// The port and client limit go through int.Parse, which throws on non-numeric input
			// instead of printing the usage line.
			Server	server	= new Server( args[0], int.Parse( args[1] ), int.Parse( args[2] ), args[3] );

			server.ClientConnect += delegate( object sender, NetEventArgs e )
			{
				Console.WriteLine( "ClientConnect " + e.Client.ID.ID );
				// The fifth argument is optional; when it is given, that file goes to every client
				// as soon as it connects.
				if( args.Length > 4 )server.SendFile( e.Client.ID.ID, args[4] );
			};
			server.ServerFull += delegate( string strRemoteEndPoint )
			{
				Console.WriteLine( "ServerFull " + strRemoteEndPoint );
			};
			server.ClientClose += delegate( int iSessionID, Server.ExitType eType, NetEventArgs e )
			{
				Console.WriteLine( "ClientClose " + iSessionID + " " + eType );
			};
			server.ReceiveText += delegate( int iSessionID, string strText, NetEventArgs e )
			{
				Console.WriteLine( "ReceiveText " + iSessionID + " " + strText );
				server.SendText( iSessionID, strText );
			};

			if( !server.Start() )
			{
				Console.Error.WriteLine( "cannot listen on " + args[0] + ":" + args[1] );
				return 1;
			}
			Console.WriteLine( "listening on " + args[0] + ":" + args[1] + "; enter a line to stop" );
			// Any entered line, or end of input, ends the wait so the server can be stopped.
			Console.ReadLine();
			server.Stop();
			return 0;
		}
	}
}
