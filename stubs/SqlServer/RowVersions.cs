// Stand-in for SQL Server on machines where it can't run (see README): SQL Server's rowversion
// columns, which SQLite does not have.
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Metadata;

namespace Microsoft.EntityFrameworkCore.Infrastructure;

/// <summary>
/// SQL Server gives a rowversion column (IsRowVersion) a new value at every insert and update, so
/// EF Core's UPDATE finds no row once someone else has saved it. SQLite generates nothing, so here
/// the column is written by EF Core like any concurrency token and gets a new value at each save.
/// </summary>
internal sealed class RowVersions : SaveChangesInterceptor
{
    public static readonly RowVersions Instance = new();

    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        foreach (var entry in eventData.Context!.ChangeTracker.Entries())
        {
            if (entry.State is not (EntityState.Added or EntityState.Modified))
                continue;
            foreach (var property in entry.Properties.Where(p => p.Metadata.IsConcurrencyToken && p.Metadata.ClrType == typeof(byte[])))
                property.CurrentValue = Guid.NewGuid().ToByteArray();
        }
        return result;
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData, InterceptionResult<int> result, CancellationToken cancellationToken = default) =>
        ValueTask.FromResult(SavingChanges(eventData, result));

    /// <summary>Turns the store-generated rowversion columns into ones EF Core writes.</summary>
    internal sealed class ModelCustomizer(ModelCustomizerDependencies dependencies) : RelationalModelCustomizer(dependencies)
    {
        public override void Customize(ModelBuilder modelBuilder, DbContext context)
        {
            base.Customize(modelBuilder, context);
            foreach (var property in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetProperties()).ToList())
            {
                if (property.IsConcurrencyToken && property.ClrType == typeof(byte[]) && property.ValueGenerated == ValueGenerated.OnAddOrUpdate)
                    property.ValueGenerated = ValueGenerated.Never;
            }
        }
    }
}
