#nullable enable
using System;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Brimevan.Rm.MobileHub.Service;
using Brimevan.Rm.MobileHub.Service.Helpers;

namespace BrimevanRmMobileHubService.Tests
{
    /// <summary>
    /// The hub's Web API for tests: started on a free loopback port (stop it with WebHostRunner.Stop()),
    /// paired devices added to the running configuration, and calls that GET or POST JSON.
    /// </summary>
    public static class TestHost
    {
        /// <summary>Starts the Web API on a free port; returns its base address, http://127.0.0.1:{port}/api/.</summary>
        public static string Start()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            WebHostRunner.Start(port);
            return $"http://127.0.0.1:{port}/api/";
        }

        /// <summary>A new enabled paired device with a fresh API key.</summary>
        public static PairedDeviceConfig Device(string name = "Till")
        {
            var device = new PairedDeviceConfig { DeviceName = name, ApiKey = Guid.NewGuid().ToString() };
            AppConfig.Instance.PairedDevices.Add(device);
            return device;
        }

        /// <summary>Starts the Web API; returns a client on its base address that sends a new device's key.</summary>
        public static HttpClient StartKeyed(string deviceName = "Till")
        {
            var http = new HttpClient { BaseAddress = new Uri(Start()) };
            http.DefaultRequestHeaders.Add("X-Api-Key", Device(deviceName).ApiKey);
            return http;
        }

        /// <summary>GETs path without a body, else POSTs the JSON body, with key (if given) as X-Api-Key; the status and the answer.</summary>
        public static async Task<(HttpStatusCode Status, JsonElement Json)> Call(this HttpClient http, string path, string? body = null, string? key = null)
        {
            using var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path);
            if (key != null) request.Headers.Add("X-Api-Key", key);
            if (body != null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await http.SendAsync(request);
            using var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            return (response.StatusCode, json.RootElement.Clone());
        }
    }
}
