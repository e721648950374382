// Stand-in for the game's network transport: loopback TCP, one JSON line a message. The server
// accepts clients, keeps the player list and routes ZRoutedRpc calls; a client says hello with its
// player, waits for the server's welcome, then sends and receives calls. What arrives is handed to
// the main thread and runs at the next tick.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using UnityEngine;

internal sealed class ZLink
{
    private sealed class Peer
    {
        public long Uid;
        public StreamWriter Writer;
    }

    private readonly List<Peer> m_peers = new();
    private TcpListener m_listener;

    public static ZLink Listen(int port)
    {
        ZLink link = new() { m_listener = new TcpListener(IPAddress.Loopback, port) };
        link.m_listener.Start();
        ZRoutedRpc.instance.m_send = link.Send;
        Engine.Print($"[Network] Listening on 127.0.0.1:{port}");
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    TcpClient client = link.m_listener.AcceptTcpClient();
                    Peer peer = new() { Writer = new StreamWriter(client.GetStream()) { AutoFlush = true } };
                    link.Read(new StreamReader(client.GetStream()), peer);
                }
            }
            catch (SocketException)
            {
            }
        }) { IsBackground = true }.Start();
        return link;
    }

    public static ZLink Connect(string address, Player player)
    {
        string[] parts = address.Split(':');
        TcpClient client = new(parts[0], int.Parse(parts[1]));
        Peer server = new() { Writer = new StreamWriter(client.GetStream()) { AutoFlush = true } };
        StreamReader reader = new(client.GetStream());
        // The hello carries only the uid, the player name and the player ID, whereas the game's
        // connection handshake also checks the version and password before accepting a peer.
        server.Writer.WriteLine(new JsonObject
        {
            ["type"] = "hello", ["uid"] = ZNet.GetUID(), ["name"] = player?.GetPlayerName() ?? "", ["id"] = player?.GetPlayerID() ?? 0L
        }.ToJsonString());
        server.Uid = JsonNode.Parse(reader.ReadLine())["uid"].GetValue<long>();
        ZLink link = new();
        link.m_peers.Add(server);
        ZRoutedRpc.instance.m_serverPeerID = server.Uid;
        ZRoutedRpc.instance.m_send = link.Send;
        Engine.Print($"[Network] Connected to {address}");
        link.Read(reader, server);
        Engine.MainThreadQueue.Enqueue(() => ZRoutedRpc.instance?.m_onNewPeer?.Invoke(server.Uid));
        return link;
    }

    public void Close()
    {
        m_listener?.Stop();
        lock (m_peers)
        {
            m_peers.ForEach(p => p.Writer.Dispose());
        }
    }

    private void Read(StreamReader reader, Peer peer)
    {
        new Thread(() =>
        {
            try
            {
                for (string line = reader.ReadLine(); line != null; line = reader.ReadLine())
                {
                    JsonNode message = JsonNode.Parse(line);
                    Engine.MainThreadQueue.Enqueue(() => Receive(peer, message));
                }
            }
            catch (IOException)
            {
            }

            Engine.MainThreadQueue.Enqueue(() => Drop(peer));
        }) { IsBackground = true }.Start();
    }

    private void Receive(Peer from, JsonNode message)
    {
        switch (message["type"].GetValue<string>())
        {
            case "hello":
                from.Uid = message["uid"].GetValue<long>();
                lock (m_peers)
                {
                    m_peers.Add(from);
                }

                Write(from, new JsonObject { ["type"] = "welcome", ["uid"] = ZNet.GetUID() });
                string name = message["name"].GetValue<string>();
                if (name.Length > 0)
                {
                    ZNet.instance.m_players.Add(new ZNet.PlayerInfo { m_name = name, m_peerID = from.Uid, m_playerID = message["id"].GetValue<long>() });
                }

                Engine.Print($"[Network] {(name.Length > 0 ? name : "peer " + from.Uid)} joined");
                SendPlayers();
                ZRoutedRpc.instance.m_onNewPeer?.Invoke(from.Uid);
                break;
            case "players":
                ZNet.instance.SetPlayers(message["players"].AsArray().Select(p => new ZNet.PlayerInfo
                {
                    m_name = p["name"].GetValue<string>(), m_peerID = p["peer"].GetValue<long>(), m_playerID = p["id"].GetValue<long>()
                }).ToList());
                break;
            case "rpc":
                long sender = message["sender"].GetValue<long>();
                long target = message["target"].GetValue<long>();
                string method = message["method"].GetValue<string>();
                object[] args = message["args"].AsArray().Select(Decode).ToArray();
                if (ZNet.s_isServer && target != ZNet.GetUID())
                {
                    Route(sender, target, message.ToJsonString());
                }

                if (target == ZRoutedRpc.Everybody || target == ZNet.GetUID())
                {
                    ZRoutedRpc.instance.HandleRoutedRPC(sender, method, args);
                }

                break;
        }
    }

    private void Drop(Peer peer)
    {
        lock (m_peers)
        {
            m_peers.Remove(peer);
        }

        if (ZNet.s_isServer && ZNet.instance != null)
        {
            ZNet.instance.m_players.RemoveAll(p => p.m_peerID == peer.Uid && peer.Uid != 0L);
            SendPlayers();
        }
    }

    private void SendPlayers()
    {
        JsonArray players = new(ZNet.instance.m_players.Select(p => (JsonNode)new JsonObject { ["name"] = p.m_name, ["peer"] = p.m_peerID, ["id"] = p.m_playerID }).ToArray());
        Route(ZNet.GetUID(), ZRoutedRpc.Everybody, new JsonObject { ["type"] = "players", ["players"] = players }.ToJsonString());
        ZNet.instance.SetPlayers(ZNet.instance.m_players);
    }

    private void Send(long sender, long target, string method, object[] args)
    {
        JsonObject message = new()
        {
            ["type"] = "rpc", ["sender"] = sender, ["target"] = target, ["method"] = method, ["args"] = new JsonArray(args.Select(Encode).ToArray())
        };
        if (ZNet.s_isServer)
        {
            Route(sender, target, message.ToJsonString());
        }
        else
        {
            Write(m_peers[0], message);
        }
    }

    /// <summary>On the server: passes a message on to its target peer, or to every peer but the sender.</summary>
    private void Route(long sender, long target, string line)
    {
        List<Peer> peers;
        lock (m_peers)
        {
            peers = m_peers.Where(p => target == ZRoutedRpc.Everybody ? p.Uid != sender : p.Uid == target).ToList();
        }

        foreach (Peer peer in peers)
        {
            WriteLine(peer, line);
        }
    }

    private static void Write(Peer peer, JsonNode message) => WriteLine(peer, message.ToJsonString());

    private static void WriteLine(Peer peer, string line)
    {
        try
        {
            peer.Writer.WriteLine(line);
        }
        catch (IOException)
        {
        }
    }

    /// <summary>
    /// Only strings, bools, ints, longs and floats can be sent, and anything else throws. The
    /// game's routed RPCs are written as binary ZPackage data, which also carries types such as
    /// vectors and nested packages.
    /// </summary>
    private static JsonNode Encode(object value) => value switch
    {
        string s => new JsonObject { ["s"] = s },
        bool b => new JsonObject { ["b"] = b },
        int i => new JsonObject { ["i"] = i },
        long l => new JsonObject { ["l"] = l },
        float f => new JsonObject { ["f"] = f },
        _ => throw new ArgumentException("Unsupported RPC argument " + value?.GetType())
    };

    private static object Decode(JsonNode node)
    {
        var (kind, value) = node.AsObject().First();
        return kind switch
        {
            "s" => value.GetValue<string>(),
            "b" => value.GetValue<bool>(),
            "i" => value.GetValue<int>(),
            "l" => value.GetValue<long>(),
            _ => value.GetValue<float>()
        };
    }
}
