#nullable enable
using System;
using System.IO;
using System.Runtime.CompilerServices;
using Brimevan.Rm.MobileHub.Service.Helpers;
using Microsoft.Data.Sqlite;

namespace BrimevanRmMobileHubService.Tests
{
    /// <summary>
    /// Shopfront databases for tests: a recent.mdb (the SQLite file the OleDb stand-in opens) made from
    /// stubs/rm/schema.sql in a new temp folder, with extraSql run after the schema (rows, DROP TABLE, ...).
    /// Dates in extraSql are written 'yyyy-MM-dd HH:mm:ss' (local time), Yes/No as -1/0.
    /// </summary>
    public static class TestDb
    {
        public static string Create(string? extraSql = null)
        {
            var folder = Path.Combine(Path.GetTempPath(), "hub-db-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "recent.mdb");
            using var conn = new SqliteConnection("Data Source=" + path);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = File.ReadAllText(Path.Combine(RepoRoot(), "stubs", "rm", "schema.sql")) + "\n" + extraSql;
            cmd.ExecuteNonQuery();
            return path;
        }

        /// <summary>Adds a shopfront for the database's folder to the running configuration; returns its id.</summary>
        public static string Shopfront(string mdbPath, string? password = null)
        {
            var shopfront = new ShopfrontConfig { Name = "Test", FolderPath = Path.GetDirectoryName(mdbPath)!, DatabasePassword = password };
            var all = AppConfig.Instance.Shopfronts;
            lock (all) all.Add(shopfront);
            return shopfront.Id;
        }

        static string RepoRoot([CallerFilePath] string file = "") => Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));
    }
}
