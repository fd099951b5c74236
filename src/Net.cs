using LethalNetworkAPI;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Lc.Common;
using Lifeline.Core;
using Unity.Netcode;
using UnityEngine;

namespace Lifeline;

/// <summary>
/// Routing over LethalNetworkAPI (``LNetworkMessage``, lifeline.net). Packets arrive
/// decoded into byte arrays in the two small queues below.
/// </summary>
static class Net
{
    /// <summary>
    /// Host and clients must connect under the same identifier, or their packets never meet.
    /// </summary>
    internal const string Identifier = "lifeline.net";
    /// <summary>
    /// Limit per inbox, checked separately for ServerInbox and ClientInbox.
    /// </summary>
    const int MaxQueue = 512;

    /// <summary>null until registration succeeded</summary>
    static LNetworkMessage<string> _msg;
    internal static bool Ready => _msg != null;

    /// <summary>filled on the host from a client's packet</summary>
    internal static readonly Queue<KeyValuePair<ulong, byte[]>> ServerInbox =
        new Queue<KeyValuePair<ulong, byte[]>>();
    /// <summary>filled on a client from the host's packet</summary>
    internal static readonly Queue<byte[]> ClientInbox = new Queue<byte[]>();

    internal static void Init()
    {
        // A second call after success does nothing; after a failure _msg is null again, so a later
        // call retries.
        if (_msg != null) return;
        try
        {
            _msg = Connect();
            // Each handler passes the inbox size as it is before adding, so at most MaxQueue
            // packets wait in each queue.
            _msg.OnServerReceived += (text, sender) => Enqueue(text, d => ServerInbox.Enqueue(
                new KeyValuePair<ulong, byte[]>(sender, d)), ServerInbox.Count);
            _msg.OnClientReceived += (text) => Enqueue(text, d => ClientInbox.Enqueue(d), ClientInbox.Count);
            Log.Info("Lifeline: LethalNetworkAPI message registered (" + Identifier + ")");
        }
        catch (Exception e)
        {
            // Cleared so Ready stays false even when Connect worked but attaching a handler threw.
            _msg = null;
            Log.Error("Lifeline: LethalNetworkAPI registration failed, revives are off: " + e);
        }
    }

    /// <summary>
    /// Kept out of line so the LethalNetworkAPI types are only resolved when this is
    /// called; a failure then surfaces here and is caught in ``Init``.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static LNetworkMessage<string> Connect()
    {
        return LNetworkMessage<string>.Connect(Identifier);
    }

    static void Enqueue(string text, Action<byte[]> add, int count)
    {
        try
        {
            // bounded: packets beyond the limit are dropped
            if (count >= MaxQueue) return;
            // Text that TryDecode rejects is dropped without a log.
            if (WireText.TryDecode(text, out byte[] raw)) add(raw);
        }
        catch (Exception e)
        {
            Log.ErrorOnce("Lifeline.Net.Receive", "Lifeline: receive failed: " + e);
        }
    }

    internal static bool IsConnected()
    {
        NetworkManager m = NetworkManager.Singleton;
        return m != null && m.IsListening && m.IsConnectedClient && !m.ShutdownInProgress;
    }

    internal static bool IsHost()
    {
        return NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer;
    }

    internal static ulong[] AllClients()
    {
        var m = NetworkManager.Singleton;
        // Only the host has the list; elsewhere the empty result makes ToClients do nothing.
        if (m == null || !m.IsServer) return Array.Empty<ulong>();
        return new List<ulong>(m.ConnectedClientsIds).ToArray();
    }

    /// <summary>control traffic from a client to the host (host listens on OnServerReceived)</summary>
    internal static void ToServer(Msg m)
    {
        if (_msg == null || !IsConnected()) return;
        try { _msg.SendServer(WireText.Encode(Wire.Encode(m))); }
        catch (Exception e) { Log.WarnOnce("Lifeline.Net.SendServer", "Lifeline: send to host failed: " + e.Message); }
    }

    /// <summary>targeted traffic, host -> the given clients</summary>
    internal static void ToClients(byte[] packet, ulong[] targets)
    {
        if (_msg == null || targets.Length == 0 || !IsConnected() || !IsHost()) return;
        try { _msg.SendClients(WireText.Encode(packet), targets); }
        catch (Exception e) { Log.WarnOnce("Lifeline.Net.SendClients", "Lifeline: send to clients failed: " + e.Message); }
    }
}
