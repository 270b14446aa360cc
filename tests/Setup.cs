using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using nordaria.Services;

namespace nordaria.Tests
{
    // Runs before any test touches a service: a fresh LocalApplicationData (XDG_DATA_HOME) and the
    // stand-in panel (stubs/panel) on a free loopback port, with the TMDB and speed-test settings
    // pointed at it.
    internal static class Setup
    {
        public static string PanelUrl = "";

        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("drarodor-tests-").FullName);
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            PanelServer.Start(port);
            PanelUrl = $"http://127.0.0.1:{port}";
            var settings = ConfigService.Instance.Settings;
            settings.TmdbApiUrl = PanelUrl + "/3";
            settings.SpeedTestUrl = PanelUrl;
            settings.SpeedTestPingAddress = "127.0.0.1";
        }

        public static UserProfile UseNewProfile(string name)
        {
            var profile = new UserProfile { Name = name, ServerUrl = PanelUrl, Username = "demo", Password = "demo" };
            ProfileService.Instance.AddProfile(profile);
            ProfileService.Instance.SetActiveProfile(profile.Id);
            return profile;
        }
    }
}
