using Brateria.Metadata.Entities;
using Microsoft.EntityFrameworkCore;

namespace Brateria.Metadata.DbContexts
{
    /// <summary>
    /// The tables are created by schema.sql beside this folder.
    /// </summary>
    public class SqlDbContext : DbContext
    {
        public SqlDbContext(DbContextOptions<SqlDbContext> options) : base(options)
        {
        }

        public DbSet<DocumentFile> DocumentFiles { get; set; }

        public DbSet<DocumentImage> DocumentImages { get; set; }
    }
}
