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
}
