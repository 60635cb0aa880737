/*
 * Declares an internal IDatabaseService implementation whose only member is an empty parameterless
 * constructor; it holds no state.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Brimevan.Rm.MobileHub.Service.Model;
using Microsoft.Data.Sqlite;
using SqliteConnection = Microsoft.Data.Sqlite.SqliteConnection;
using SqliteCommand = Microsoft.Data.Sqlite.SqliteCommand;

namespace Brimevan.Rm.MobileHub.Service.Service
{
    internal class DatabaseService : IDatabaseService
    {
        public DatabaseService()
        {
        }
    }
}
