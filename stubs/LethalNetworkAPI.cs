// Stand-in for the LethalNetworkAPI mod, which cannot be had here. A message delivers for real on this
// machine: on the host SendServer reaches OnServerReceived with the host's own client id, and SendClients
// reaches OnClientReceived when the targets hold the local client id. What is meant for another machine
// goes to NetworkManager.Sent; Receive brings in what another machine sent.
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;

namespace LethalNetworkAPI;

public sealed class LNetworkMessage<T>
{
	static readonly List<LNetworkMessage<T>> Connected = new();
	readonly string _identifier;

	public event Action<T, ulong> OnServerReceived;
	public event Action<T> OnClientReceived;

	LNetworkMessage(string identifier) { _identifier = identifier; }

	public static LNetworkMessage<T> Connect(string identifier)
	{
		var m = new LNetworkMessage<T>(identifier);
		Connected.Add(m);
		return m;
	}

	public void SendServer(T data)
	{
		var nm = NetworkManager.Singleton;
		if (nm.IsServer) OnServerReceived?.Invoke(data, nm.LocalClientId);
		else nm.Send(_identifier, data, null);
	}

	public void SendClients(T data, ulong[] clientIds)
	{
		var nm = NetworkManager.Singleton;
		if (clientIds.Contains(nm.LocalClientId)) OnClientReceived?.Invoke(data);
		var others = clientIds.Where(id => id != nm.LocalClientId).ToArray();
		if (others.Length > 0) nm.Send(_identifier, data, others);
	}

	/// <summary>Stand-in only: data that another machine sent on this channel arrives: on the host from that
	/// client, on a client from the host.</summary>
	public static void Receive(string identifier, T data, ulong from)
	{
		foreach (var m in Connected.Where(m => m._identifier == identifier).ToArray())
		{
			if (NetworkManager.Singleton.IsServer) m.OnServerReceived?.Invoke(data, from);
			else m.OnClientReceived?.Invoke(data);
		}
	}
}
