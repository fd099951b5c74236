// Stand-in for Unity Netcode for GameObjects (Unity.Netcode), which cannot be had here. There is one machine:
// the example and the tests say whether it is the host or a client and who is connected. What leaves this
// machine for another is handed to Sent, where the example prints it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Unity.Netcode;

public sealed class NetworkManager
{
	public static NetworkManager Singleton { get; set; }

	public bool IsListening { get; set; }
	public bool IsConnectedClient { get; set; }
	public bool ShutdownInProgress { get; set; }
	public bool IsServer { get; set; }
	public ulong LocalClientId { get; set; }
	public List<ulong> ConnectedClientsIds { get; } = new();

	/// <summary>Stand-in only: a message for another machine (the channel, the data, and the target clients,
	/// or null for the host).</summary>
	public event Action<string, object, ulong[]> Sent;
	public void Send(string channel, object data, ulong[] targets) => Sent?.Invoke(channel, data, targets);
}

public class NetworkBehaviour : MonoBehaviour
{
	public bool IsServer => NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
	public NetworkObject NetworkObject => GetComponent<NetworkObject>();
}

public sealed class NetworkObject : Component
{
	public bool IsSpawned { get; set; }

	public void Despawn(bool destroy = true)
	{
		IsSpawned = false;
		if (destroy) Destroy(gameObject);
	}
}
