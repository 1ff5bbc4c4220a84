/*
 * Runs a small HTTP server inside the game so a map page can poll it. Update runs on the main
 * thread: it rebuilds the snapshot JSON at most every quarter second and asks UnitIconCapture to
 * capture icons. A background thread blocks on the listener and answers each request from the
 * latest JSON string or from the captured icons. The only state the two threads share is the
 * volatile snapshotJson field. The listener starts in Awake, and OnDestroy closes it, which ends
 * the serving loop.
 */
using System.Net;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

namespace NOTacMap
{
    // The class the plugin loader starts. A few times a second it builds a snapshot on the main
    // thread, and it serves the latest one and the unit icons over HTTP on localhost.
    [BepInPlugin("NOTacMap", "NOTacMap", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        internal static ManualLogSource Log;

        const float SnapshotSeconds = 0.25f;
        const string SnapshotPath = "/api/snapshot";
        const string IconPath = "/api/icons/";

        HttpListener listener;
        /// <summary>
        /// Starting one full interval in the past makes the first Update build at once: at time 0,
        /// 0 - (-0.25) = 0.25, which meets the check.
        /// </summary>
        float lastSnapshotTime = -SnapshotSeconds;
        // Written on the main thread, read on the listener's; null until the first snapshot
        volatile string snapshotJson;

        void Awake()
        {
            Log = Logger;
            var port = Config.Bind("Web", "Port", 8080, "The port on localhost that the map page reads from").Value;
            listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            // The thread is a background one, so it cannot keep the process alive; it spends most
            // of its life blocked in GetContext.
            new Thread(Serve) { IsBackground = true, Name = "NOTacMap listener" }.Start();
            Log.LogInfo($"NOTacMap: serving the map snapshot at http://localhost:{port}{SnapshotPath} and unit icons at http://localhost:{port}{IconPath}<unit type>");
        }

        void OnDestroy()
        {
            listener.Close();
        }

        // The game's objects may be read only on the main thread.
        void Update()
        {
            var now = Time.realtimeSinceStartup;
            // With the last build at 10.0, a frame at 10.2 skips and a frame at 10.26 builds.
            if (now - lastSnapshotTime >= SnapshotSeconds)
            {
                lastSnapshotTime = now;
                snapshotJson = SnapshotBuilder.BuildJson();
            }
            UnitIconCapture.CaptureWanted();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (System.Exception)
                {
                    // Closed by OnDestroy
                    return;
                }
                try
                {
                    Answer(context);
                }
                catch (System.Exception e)
                {
                    // A failing request is only logged, so the loop goes on serving the next one.
                    Log.LogWarning("NOTacMap: answering " + context.Request.Url + " failed: " + e.Message);
                }
            }
        }

        void Answer(HttpListenerContext context)
        {
            // Unescaping first lets percent-encoded characters in a unit type reach TryGetIcon as
            // plain text.
            var path = System.Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            var response = context.Response;
            // The field is read once into a local, so the null check and the encoding use the same
            // string even if Update replaces it meanwhile.
            var json = snapshotJson;
            byte[] body = null;
            if (path == SnapshotPath && json != null)
            {
                body = Encoding.UTF8.GetBytes(json);
                response.ContentType = "application/json";
            }
            else if (path.StartsWith(IconPath) && UnitIconCapture.TryGetIcon(path.Substring(IconPath.Length), out body))
            {
                response.ContentType = "image/png";
            }
            // An unknown path, a snapshot request before the first build and an icon that
            // TryGetIcon does not have all end here, with 404 and an empty body.
            if (body == null)
            {
                response.StatusCode = 404;
                body = new byte[0];
            }
            response.ContentLength64 = body.Length;
            response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }
    }
}
