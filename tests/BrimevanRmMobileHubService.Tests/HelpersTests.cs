#nullable enable
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    // Runs alone: the connection manager is process-wide, and Reset/ClearAllPools close every connection.
    [CollectionDefinition("OleDbConnections", DisableParallelization = true)]
    public class OleDbConnectionsCollection { }

    [Collection("OleDbConnections")]
    public class OleDbConnectionManagerTests : IDisposable
    {
        readonly string _db = Path.Combine(Path.GetTempPath(), "hub-conn-" + Guid.NewGuid().ToString("N") + ".mdb");

        public OleDbConnectionManagerTests()
        {
            File.WriteAllBytes(_db, new byte[0]);
            OleDbConnectionManager.BusyTimeout = TimeSpan.FromMilliseconds(200);
        }

        public void Dispose()
        {
            OleDbConnectionManager.Reset();
            OleDbConnectionManager.BusyTimeout = TimeSpan.FromSeconds(30);
            File.Delete(_db);
        }

        OleDbConnectionManager.ManagedConnection Open(CancellationToken ct = default) => OleDbConnectionManager.OpenConnection(_db, null, ct);

        [Fact]
        public void ADatabaseInUseIsBusyUntilItsHolderDisposes()
        {
            using (var held = Open())
            {
                Assert.Equal(ConnectionState.Open, held.Connection.State);
                using (var tx = held.Connection.BeginTransaction()) tx.Commit();
                Assert.Throws<DatabaseBusyException>(() => Open());
            }
            using var next = Open();
            Assert.Equal(ConnectionState.Open, next.Connection.State);
        }

        [Fact]
        public void WaitingForABusyDatabaseStopsWhenTheTokenIsCancelled()
        {
            OleDbConnectionManager.BusyTimeout = TimeSpan.FromSeconds(30);
            using var held = Open();
            using var cts = new CancellationTokenSource(100);
            var watch = Stopwatch.StartNew();
            Assert.ThrowsAny<OperationCanceledException>(() => Open(cts.Token));
            Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        }

        [Fact]
        public void CountsAndStatusFollowOpenConnectionsUntilClearedAndReset()
        {
            var held = Open();
            Assert.Equal(1, OleDbConnectionManager.GetTotalActiveConnectionCount());
            Assert.Contains(new KeyValuePair<string, int>(_db + "|active", 1), OleDbConnectionManager.GetConnectionStatus());

            OleDbConnectionManager.ClearAllPools();
            Assert.Equal(ConnectionState.Closed, held.Connection.State);
            held.Dispose();
            Assert.Equal(0, OleDbConnectionManager.GetTotalActiveConnectionCount());
            Assert.Contains(new KeyValuePair<string, int>(_db, 0), OleDbConnectionManager.GetConnectionStatus());

            OleDbConnectionManager.Reset();
            Assert.Empty(OleDbConnectionManager.GetConnectionStatus());
        }
    }

    public class SecretProtectorTests
    {
        [Fact]
        public void ApiKeyIsProtectedAtRestAndAPlainStoredValueIsKept()
        {
            var json = JsonSerializer.Serialize(new PairedDeviceConfig { ApiKey = "device-key-1" });
            Assert.DoesNotContain("device-key-1", json);
            Assert.Equal("device-key-1", JsonSerializer.Deserialize<PairedDeviceConfig>(json)!.ApiKey);

            Assert.Equal("plainKey123", JsonSerializer.Deserialize<PairedDeviceConfig>("{\"apiKey\":\"plainKey123\"}")!.ApiKey);
            Assert.False(SecretProtector.TryUnprotect("QUJDRA==", out _)); // base64, but not protected data
        }
    }
}
