/*
 * Runs the plugin end to end. It builds a two-unit scene and writes a free port into the plugin's
 * settings file. AddComponent then runs Awake to start the listener, and one Update builds a
 * snapshot and captures icons. The test then checks the real HTTP answers and finally destroys the
 * plugin, whose OnDestroy closes the listener.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using BepInEx;
using Newtonsoft.Json.Linq;
using NOTacMap;
using NuclearOption.Networking;
using UnityEngine;
using Xunit;

public class ServingTests
{
    [Fact]
    public async Task PluginLoadedByTheLoaderServesSnapshotAndIcons()
    {
        foreach (var go in Object.FindObjectsOfType<GameObject>())
            Object.Destroy(go);
        var ours = new FactionHQ();
        var jet = new GameObject().AddComponent<Aircraft>();
        jet.persistentID = new PersistentID { Id = 1 };
        jet.definition = new UnitDefinition { unitName = "Fighter" };
        jet.NetworkHQ = ours;
        GameManager.LocalPlayer = new Player { HQ = ours, Aircraft = jet };
        var enemy = new GameObject().AddComponent<Ship>();
        enemy.persistentID = new PersistentID { Id = 2 };
        // The enemy ship can only appear because our HQ tracks it as observed, which is why the
        // snapshot must hold both ids 1 and 2.
        ours.trackingDatabase[enemy.persistentID] = new TrackingInfo { observed = true };

        // A free port, set in the plugin's settings file
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        // Port 0 lets the system pick a free port, and stopping the probe frees it for the plugin,
        // which reads it through Config.Bind's Web/Port entry.
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Paths.ConfigPath = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "NOTacMap.cfg"), $"[Web]\n\n# The port\nPort = {port}\n");

        // The plugin is found by its BepInPlugin attribute, the way the loader finds it.
        var pluginType = typeof(Plugin).Assembly.GetTypes().Single(t => t.IsDefined(typeof(BepInPlugin), false));
        var plugin = new GameObject().AddComponent(pluginType);
        try
        {
            Time.realtimeSinceStartup += 100f;
            plugin.SendMessage("Update");
            using var http = new HttpClient { BaseAddress = new System.Uri($"http://localhost:{port}") };

            var snapshot = await http.GetAsync("/api/snapshot");
            Assert.Equal("application/json", snapshot.Content.Headers.ContentType.MediaType);
            var json = JObject.Parse(await snapshot.Content.ReadAsStringAsync());
            Assert.Equal(new uint[] { 1, 2 }, json["units"].Select(u => (uint)u["id"]).OrderBy(id => id));
            Assert.Equal("Fighter", (string)json["player"]["type"]);
            var icon = await http.GetAsync("/api/icons/Fighter");
            Assert.Equal("image/png", icon.Content.Headers.ContentType.MediaType);
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, (await icon.Content.ReadAsByteArrayAsync()).Take(4));
            // Tank was never captured, so both paths take Answer's 404 branch.
            foreach (var path in new[] { "/api/nothing", "/api/icons/Tank" })
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(path)).StatusCode);
        }
        finally
        {
            Object.Destroy(plugin.gameObject);
        }
    }
}
