/*
 * Service callback that raises ClientNotified with each message passed to HandleMessage; when
 * nothing is subscribed, the message is dropped.
 */
using System;
using DalmeTro;

namespace DorriNor
{
public class NotificationServiceCallback : INotificationServiceCallback
{
	public delegate void ClientNotifiedEventHandler(object sender, ClientNotifiedEventArgs e);
	public event ClientNotifiedEventHandler ClientNotified;

	public void HandleMessage(string message)
	{
        if (ClientNotified != null)
		    ClientNotified(this, new ClientNotifiedEventArgs(message));
	}
}

public class ClientNotifiedEventArgs : EventArgs
{
	/// <summary>
	/// Set once by the constructor and exposed read-only through Message.
	/// </summary>
	private readonly string _message;

	public ClientNotifiedEventArgs(string message)
	{
		_message = message;
	}

	public string Message
	{
		get { return _message; }
	}
}
}
