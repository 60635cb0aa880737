#nullable enable
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Brimevan.Rm.MobileHub.Service;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    public class HostTests
    {
        // Starts the Web API as the main window does (every IPv4 address, here on a free port) and
        // pairs a device with a code from GET /api/paircode.
        [Fact]
        public async Task Host_serves_info_and_pairs_a_device_once_per_code()
        {
            var api = TestHost.Start();
            try
            {
                using var http = new HttpClient { BaseAddress = new Uri(api) };
                using var info = JsonDocument.Parse(await http.GetStringAsync("info"));
                Assert.Equal(Environment.MachineName, info.RootElement.GetProperty("serverName").GetString());

                using var code = JsonDocument.Parse(await http.GetStringAsync("paircode"));
                var pairingCode = code.RootElement.GetProperty("pairingCode").GetString();

                // Request member names are read without regard to case.
                var body = $"{{\"PairingCode\":\"{pairingCode}\",\"deviceName\":\"Test phone\"}}";
                var response = await http.PostAsync("pair", new StringContent(body, Encoding.UTF8, "application/json"));
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                using var paired = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                var apiKey = paired.RootElement.GetProperty("apiKey").GetString();
                var device = AppConfig.Instance.PairedDevices.Single(d => d.ApiKey == apiKey);
                Assert.True(device.IsEnabled);
                Assert.Equal("Test phone", device.DeviceName);
                Assert.Equal("", device.PairingCode);

                // The code is spent once claimed.
                response = await http.PostAsync("pair", new StringContent(body, Encoding.UTF8, "application/json"));
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            }
            finally
            {
                WebHostRunner.Stop();
            }
        }
    }
}
