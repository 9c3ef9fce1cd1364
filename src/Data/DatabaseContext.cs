/*
 * EF Core context over four trigger tables: configs, field mappings, status mappings and execution
 * logs. OnModelCreating binds each entity to its table and keeps all four out of migrations. It
 * then sets no-action deletes on every foreign key in the model.
 */
using Microsoft.EntityFrameworkCore;
using TELMEVO.ModuleTriggerEngine.Entities.Models;
using System.Linq;

namespace TELMEVO.ModuleTriggerEngine.Data
{
    public class DatabaseContext : DbContext
    {
        public DatabaseContext()
        {
        }

        public DatabaseContext(DbContextOptions<DatabaseContext> options)
            : base(options)
        {
        }

        public DbSet<TriggerConfigEntity> TriggerConfigs { get; set; } = null!;
        public DbSet<TriggerFieldMappingEntity> TriggerFieldMappings { get; set; } = null!;
        public DbSet<TriggerExecutionLogEntity> TriggerExecutionLogs { get; set; } = null!;
        public DbSet<TriggerStatusMappingEntity> TriggerStatusMappings { get; set; } = null!;

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Exclude these tables from EF Core migration pipeline.
            modelBuilder.Entity<TriggerConfigEntity>()
                .ToTable("org_module_trigger_configs", t => t.ExcludeFromMigrations());
            modelBuilder.Entity<TriggerFieldMappingEntity>()
                .ToTable("org_module_trigger_field_mappings", t => t.ExcludeFromMigrations());
            modelBuilder.Entity<TriggerExecutionLogEntity>()
                .ToTable("module_trigger_execution_logs", t => t.ExcludeFromMigrations());
            modelBuilder.Entity<TriggerStatusMappingEntity>()
                .ToTable("org_module_trigger_status_mappings", t => t.ExcludeFromMigrations());

            // The foreign-key loop runs after all entity setup, so it reaches every relationship
            // the model holds by then.
            base.OnModelCreating(modelBuilder);

            // With NoAction, deleting a principal row never cascades to its dependents: the
            // database constraint decides, so dependents must be removed first.
            foreach (var relation in modelBuilder.Model.GetEntityTypes().SelectMany(e => e.GetForeignKeys()))
            {
                relation.DeleteBehavior = DeleteBehavior.NoAction;
            }
        }
    }
}
