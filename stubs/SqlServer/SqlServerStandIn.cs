// Stand-in for Microsoft.EntityFrameworkCore.SqlServer: there is no SQL Server here, so UseSqlServer hands
// the connection string to SQLite, and it must be a SQLite one ("Data Source=FILE").
namespace Microsoft.EntityFrameworkCore
{
    public static class SqlServerStandIn
    {
        public static DbContextOptionsBuilder UseSqlServer(this DbContextOptionsBuilder optionsBuilder, string connectionString)
        {
            return optionsBuilder.UseSqlite(connectionString);
        }
    }
}
