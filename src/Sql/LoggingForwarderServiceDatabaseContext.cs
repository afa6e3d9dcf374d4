/*
 * Entity Framework Core context holding upload progress records. Its interface exposes only that
 * set and SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Evvovik.LoggingForwarderService.DTO;

namespace Evvovik.LoggingForwarderService.Sql;

public interface ILoggingForwarderServiceDatabaseContext
{
    DbSet<UploadProgress> UploadProgresses { get; }
    int SaveChanges();
}

public class LoggingForwarderServiceDatabaseContext : DbContext, ILoggingForwarderServiceDatabaseContext
{
    public LoggingForwarderServiceDatabaseContext(DbContextOptions<LoggingForwarderServiceDatabaseContext> options)
        : base(options)
    {
    }

    public DbSet<UploadProgress> UploadProgresses { get; set; }
}
