/*
 * Starts the example as a separate dedicated server whose config file sets key J, block time 100
 * and stack 7, shared by the whole test class as an xUnit fixture. Tests connect the in-process
 * world to it and check which values it takes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Hacking;
using ServerSync;
using UnityEngine;
using Xunit;

namespace Tests;

// The example as a dedicated server, in a folder with its own config file.
public sealed class Server : IDisposable
{
    public readonly int Port;
    private readonly Process process;

    public Server()
    {
        // Binding to port 0 lets the system choose a free port, which is read and released for the
        // server to use.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        // The config goes two levels below the working directory, matching the BepInEx/config
        // path.
        var folder = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "BepInEx/config"));
        File.WriteAllText(Path.Combine(folder.FullName, "org.melderex.hacking.cfg"), "[1. Hacking]\nKey = J\nBlock time = 100\n[3. Picklocks]\nStack = 7\n");
        process = Process.Start(new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "Example.dll"), "--server", Port.ToString()])
            { WorkingDirectory = folder.Parent.Parent.FullName, RedirectStandardOutput = true });
        // Waits until the server prints a line starting with "Serving", or its output ends, so no
        // test connects too early.
        while (process.StandardOutput.ReadLine() is { } line && !line.StartsWith("Serving"))
        {
        }
    }

    public void Dispose() => process.Kill();
}

public class SyncTests(Server server) : IClassFixture<Server>
{
    private ZNet Connect() => Program.StartNetwork("localhost", server.Port);

    [Fact]
    public void AClientTakesTheServersSynchronizedSettingsUntilItDisconnects()
    {
        var client = Connect();
        try
        {
            Assert.Equal(100, World.Config.HackBlockTime.Value);
            Assert.Equal(7, ObjectDB.instance.GetItemPrefab("Picklock_Copper").GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            // The key stays H, not the server's J, while block time and stack take the server's
            // values.
            Assert.Equal(KeyCode.H, World.Config.HackKey.Value);
            Assert.False(World.Sync.IsSourceOfTruth);
            Assert.True(World.Config.HackBlockTime.Description.Tags.OfType<ConfigurationManagerAttributes>().Single().ReadOnly);
            // The file on disk keeps 3600, so the server's values are not written to it.
            Assert.Contains("Block time = 3600", File.ReadAllText("BepInEx/config/org.melderex.hacking.cfg"));

            // Dropping the only peer brings back the local value 3600.
            client.Disconnect(client.m_peers.Single());
            Assert.Equal(3600, World.Config.HackBlockTime.Value);
            Assert.True(World.Sync.IsSourceOfTruth);
        }
        finally
        {
            // Connect replaced ZNet.instance, so the world's own network is restored and restarted
            // for later tests.
            ZNet.instance = World.Network;
            World.Network.Start();
        }
    }

    [Fact]
    public void AClientOfAnOlderVersionIsRefused()
    {
        // An older client version makes the server refuse the connection, leaving no peers and the
        // local settings in force.
        World.Sync.CurrentVersion = "1.0.0";
        try
        {
            Assert.Empty(Connect().m_peers);
            Assert.Equal(3600, World.Config.HackBlockTime.Value);
            Assert.True(World.Sync.IsSourceOfTruth);
        }
        finally
        {
            World.Sync.CurrentVersion = Plugin.Version;
            ZNet.instance = World.Network;
        }
    }
}
