/*
 * Checks two helpers and defines the OleDbConnections collection used by other tests.
 * ActivityMonitor drops a task from its active list once it is completed, whatever progress it
 * reported. PairedDeviceConfig writes ApiKey to JSON in protected form, reads it back, and accepts
 * a value stored in plain text.
 */
#nullable enable
using System.Text.Json;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Xunit;

namespace BrimevanRmMobileHubService.Tests
{
    // Runs alone: the connection manager is process-wide, and Reset/ClearAllPools close every connection.
    [CollectionDefinition("OleDbConnections", DisableParallelization = true)]
    public class OleDbConnectionsCollection { }

    public class ActivityMonitorTests
    {
        [Fact]
        public void AFinishedTaskIsNoLongerActiveWhateverProgressItReported()
        {
            var id = ActivityMonitor.TaskStarted("Sync");
            ActivityMonitor.TaskProgress(id, 50);
            ActivityMonitor.TaskCompleted(id);
            // Progress of 50 is reported before completion, so the check shows that completion,
            // not progress, removes the task.
            Assert.DoesNotContain(ActivityMonitor.GetActiveTasks(), t => t.TaskId == id);
        }
    }

    public class SecretProtectorTests
    {
        [Fact]
        public void ApiKeyIsProtectedAtRestAndAPlainStoredValueIsKept()
        {
            var json = JsonSerializer.Serialize(new PairedDeviceConfig { ApiKey = "device-key-1" });
            // The plain key never appears in the serialized text.
            Assert.DoesNotContain("device-key-1", json);
            Assert.Equal("device-key-1", JsonSerializer.Deserialize<PairedDeviceConfig>(json)!.ApiKey);

            // JSON holding the key as plain text still loads as that same key.
            Assert.Equal("plainKey123", JsonSerializer.Deserialize<PairedDeviceConfig>("{\"apiKey\":\"plainKey123\"}")!.ApiKey);
        }
    }
}
