/*
 * Tests the shared VpnService singleton by setting PATH before Connect, which controls which
 * client executable it can launch. One test puts the built openvpn under stubs first on PATH and
 * checks the full status sequence through Disconnect. The other searches only an empty directory
 * and expects an error status.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using nordaria.Models;
using nordaria.Services;
using Xunit;

namespace nordaria.Tests
{
    [Collection("Services")]
    public class VpnServiceTests
    {
        // The client is looked up on PATH, so each test connects with its own PATH.
        private static async Task ConnectWithPath(string testPath, VpnServer server)
        {
            var path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", testPath);
            // The finally restores PATH even if Connect throws, so later tests see the normal
            // PATH.
            try { await VpnService.Instance.Connect(server); }
            finally { Environment.SetEnvironmentVariable("PATH", path); }
        }

        [Fact]
        public async Task ConnectThroughClientThenDisconnect()
        {
            // The stand-in's output mirrors the tests' own: tests/bin/<configuration>/<tfm>/.
            var testBin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            // Four levels up from tests/bin/<configuration>/<tfm> is the repository root, so a
            // Debug test build resolves to stubs/openvpn/bin/Debug/net10.0.
            var stubBin = Path.Combine(testBin.FullName, "../../../../stubs/openvpn/bin", testBin.Parent!.Name, "net10.0");
            var vpn = VpnService.Instance;
            var statuses = new List<string>();
            // The handler is attached before Connect, so every status change is recorded in order.
            vpn.PropertyChanged += (_, e) => { if (e.PropertyName == "Status") statuses.Add(vpn.Status); };
            var server = new VpnServer { Id = "1", Name = "Frankfurt", Config = "client\ndev tun\n" };

            // Prepending the directory puts this openvpn ahead of any other on PATH.
            await ConnectWithPath(stubBin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"), server);
            Assert.Equal("Connected", vpn.Status);
            Assert.True(vpn.IsConnected);
            Assert.Same(server, vpn.CurrentServer);

            vpn.Disconnect();
            Assert.Equal(new[] { "Connecting...", "Connected", "Disconnecting...", "Disconnected" }, statuses);
            Assert.False(vpn.IsConnected);
            Assert.Null(vpn.CurrentServer);
        }

        [Fact]
        public async Task MissingClientGivesError()
        {
            // A new empty temporary directory as the whole PATH leaves no client to find.
            await ConnectWithPath(Directory.CreateTempSubdirectory().FullName, new VpnServer { Id = "1", Name = "Frankfurt", Config = "client\n" });
            Assert.StartsWith("Error", VpnService.Instance.Status);
            Assert.False(VpnService.Instance.IsConnected);
        }
    }
}
