/*
 * Provides one SQLite table of DataEntity rows, stored in data/serveragent.db under the
 * application's base directory, with the path worked out each time the context is configured.
 */
using Microsoft.EntityFrameworkCore;
using System.IO;

namespace Brimevan.Rm.MobileHub.Service.Db;

public class AppDbContext : DbContext
{
    public DbSet<DataEntity> DataEntities { get; set; }

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        string basePath = AppDomain.CurrentDomain.BaseDirectory;
        string dataFolderPath = Path.Combine(basePath, "data");
        string databasePath = Path.Combine(dataFolderPath, "serveragent.db");
        optionsBuilder.UseSqlite($"Data Source={databasePath}");
    }
}
