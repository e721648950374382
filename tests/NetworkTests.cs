/*
 * Runs the example program as three real processes: a dedicated server and two clients connected
 * over loopback TCP. Each process is driven by lines typed on its standard input and checked by
 * waiting for exact lines on its standard output. The test sends an ally request from Wolves to
 * Bears and accepts it in the other client. It then checks the messages on both sides, the allies
 * file the server writes, and the list each client prints. Processes are disposed in reverse order
 * of creation, so the clients close before the server.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace Tests;

public class NetworkTests
{
    /// <summary>One of the example's processes, driven through its standard input.</summary>
    private sealed class ExampleProcess : IDisposable
    {
        private readonly Process m_process;
        private readonly List<string> m_lines = new();

        public ExampleProcess(string dir, params string[] args)
        {
            // Redirected stdin and stdout need UseShellExecute false.
            ProcessStartInfo start = new("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (string arg in args)
            {
                start.ArgumentList.Add(arg);
            }

            // Each process gets its own folder, so their config files, including the allies file,
            // stay separate.
            start.ArgumentList.Add("--dir");
            start.ArgumentList.Add(dir);
            m_process = Process.Start(start);
            // Lines arrive on a thread-pool thread. A null Data marks the end of the stream and is
            // skipped.
            m_process.OutputDataReceived += (_, e) =>
            {
                lock (m_lines)
                {
                    if (e.Data != null)
                    {
                        m_lines.Add(e.Data);
                    }
                }
            };
            m_process.BeginOutputReadLine();
        }

        public void Type(string line) => m_process.StandardInput.WriteLine(line);

        /// <summary>
        /// Polls every 50 ms for an exact whole-line match for up to 30 s. On timeout it fails with
        /// everything printed so far, to show where the process stopped.
        /// </summary>
        public void WaitFor(string line)
        {
            for (DateTime until = DateTime.UtcNow.AddSeconds(30); DateTime.UtcNow < until; Thread.Sleep(50))
            {
                lock (m_lines)
                {
                    if (m_lines.Contains(line))
                    {
                        return;
                    }
                }
            }

            lock (m_lines)
            {
                Assert.Fail($"'{line}' was not printed. Output:\n" + string.Join("\n", m_lines));
            }
        }

        public void Dispose()
        {
            // Closing stdin lets the example end by itself. It is killed only if it hasn't exited
            // after 10 s.
            m_process.StandardInput.Close();
            if (!m_process.WaitForExit(10000))
            {
                m_process.Kill();
            }
        }
    }

    [Fact]
    public void AnAllyRequestIsAcceptedAndListedAcrossADedicatedServerAndTwoClients()
    {
        // Binding to port 0 makes the OS choose a free port. The port is read and released for the
        // server to bind, though another program could take it in between.
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string root = Path.Combine(GameWorld.Dir, "network");

        using ExampleProcess server = new(Path.Combine(root, "Server"), "--server", "--port", port.ToString());
        // The clients start only after the server reports it is listening, so their connection
        // isn't refused.
        server.WaitFor($"[Network] Listening on 127.0.0.1:{port}");
        using ExampleProcess a = new(Path.Combine(root, "A"), "--connect", "127.0.0.1:" + port, "--name", "PlayerA", "--guild", "Wolves");
        using ExampleProcess b = new(Path.Combine(root, "B"), "--connect", "127.0.0.1:" + port, "--name", "PlayerB", "--guild", "Bears");
        // The request is sent only after the server knows both players' guilds.
        server.WaitFor("[Guilds] PlayerA is in guild Wolves");
        server.WaitFor("[Guilds] PlayerB is in guild Bears");

        a.Type("guild_ally add Bears");
        a.WaitFor("[Console] Sent ally request for 'Bears' from guild 'Wolves'.");
        b.WaitFor("[Center] Ally request from Wolves. Use guild_ally accept Wolves Bears or guild_ally deny Wolves Bears");
        b.WaitFor("[Window] Guild Ally Request: Guild 'Wolves' is requesting an alliance with 'Bears'. " +
                  "Accepting will make both sides allied. Denying will reject the request. [Accept] [Deny]");

        b.Type("click Accept");
        a.WaitFor("[TopLeft] Alliance formed between Wolves and Bears.");
        b.WaitFor("[TopLeft] Alliance formed between Wolves and Bears.");
        a.WaitFor("[Shout] PlayerB: Alliance formed between Wolves and Bears.");
        // The server's allies file holds the alliance in both directions.
        Assert.Equal(new[] { "tgw_ally_wolves_bears", "tgw_ally_bears_wolves" },
            File.ReadAllLines(Path.Combine(root, "Server", "BepInEx", "config", "TameGuildWarsAllies.txt")));

        a.Type("guild_ally list");
        b.Type("guild_ally list");
        // Each client lists the other guild in lower case, matching the lower-case keys.
        a.WaitFor("[Console] - bears");
        b.WaitFor("[Console] - wolves");
    }
}
