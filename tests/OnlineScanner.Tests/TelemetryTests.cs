/*
 * Points the ping address at a local HttpListener through an environment variable and calls
 * Telemetry.Ping. It checks that a POST arrives whose "d" query value is base64 of UTF-8 JSON
 * carrying the product name and the GUID from OnlineGuid.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using OnlineScanner.Core;
using Xunit;

namespace OnlineScanner.Tests
{
    public class TelemetryTests
    {
        [Fact]
        public async Task PingReachesTheListenerNamedBySetting()
        {
            string prefix = "http://127.0.0.1:" + TempDir.FreePort() + "/";
            Environment.SetEnvironmentVariable("CYMENEX_ONLINE_PING_URL", prefix + "ping");
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                // The wait is started before Ping so it can be raced against a 20-second delay
                // below.
                Task<HttpListenerContext> request = listener.GetContextAsync();

                Telemetry.Ping();

                // If the delay finishes first, WhenAny returns the delay task and the test fails
                // instead of hanging.
                Assert.Same(request, await Task.WhenAny(request, Task.Delay(20000)));
                HttpListenerContext ctx = await request;
                Assert.Equal("POST", ctx.Request.HttpMethod);
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(ctx.Request.QueryString["d"]));
                Assert.Contains("\"prod\": \"cymenex_vir online B\"", json);
                Assert.Contains("\"guid\": \"" + OnlineGuid.Get() + "\"", json);
                ctx.Response.Close();
            }
        }
    }
}
