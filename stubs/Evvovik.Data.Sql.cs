// Stand-in for the maker's Evvovik.Data.Sql library: the schema is created when missing.
using Microsoft.EntityFrameworkCore;

namespace Evvovik.Data.Sql.Extensions;

public static class DbContextExtensions
{
    public static void ApplyMigrations(this DbContext context) => context.Database.EnsureCreated();
}
