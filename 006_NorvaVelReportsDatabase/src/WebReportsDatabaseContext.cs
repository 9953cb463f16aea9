/*
 * Builds the Entity Framework Core model for the reports database, adding report, schedule,
 * connection, logging, field, key and extension tables to the ASP.NET Core Identity tables.
 * OnModelCreating reads the provider name once and uses it for three choices: how integer keys
 * auto-increment, which SQL fills GUID keys, and which column types hold large values. It then
 * sets keys, relationships, unique indexes and a split table. Extension and statistics entities
 * are set up by helper classes before the Identity base setup runs last.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using MySql.EntityFrameworkCore.Extensions;
using System;
using System.Security.Cryptography;
using NorvaVel.Reports.Core.Models;
using NorvaVel.Reports.Core.Models.DefineFields;
using NorvaVel.Reports.Database.Entities;
using NorvaVel.Reports.Database.Migrations;

namespace NorvaVel.Reports.Database
{
    /// <summary>
    /// Because it inherits IdentityDbContext, the Identity user and role tables are part of this
    /// model, so UserDefinedField and ConnectionPrivate can point straight at IdentityUser.
    /// </summary>
    public class WebReportsDatabaseContext : IdentityDbContext
    {
        /// <summary>
        /// The provider is set where these options are built; OnModelCreating later reads it
        /// through Database.ProviderName.
        /// </summary>
        public WebReportsDatabaseContext(DbContextOptions<WebReportsDatabaseContext> options) : base(options)
        {
        }

        public DbSet<AspNetViewRoles> AspNetViewRoles { get; set; }

        public DbSet<Report> Reports { get; set; }

        public DbSet<Log> Logs { get; set; }

        public DbSet<ConnectionProfile> ConnectionProfiles { get; set; }

        public DbSet<ConnectionProfileRole> ConnectionProfilesRoles { get; set; }

        /// <summary>
        /// ConnectionPrivate rows belong to one connection profile and one Identity user, as set up
        /// in OnModelCreating.
        /// </summary>
        public DbSet<ConnectionPrivate> ConnectionPrivate { get; set; }
        /// <summary>
        /// DataStorages and DataContainer below map to the same "DataStorage" table, so a row with
        /// a given Id appears in both sets.
        /// </summary>
        public DbSet<DataStorage> DataStorages { get; set; }
        public DbSet<DataContainer> DataContainer { get; set; }
        public DbSet<ReportSchedule> ReportsSchedules { get; set; }
        public DbSet<ReportScheduleExecution> ReportsSchedulesExecutions { get; set; }
        public DbSet<Registration> Registrations { get; set; }
        public DbSet<EmailProfile> EmailProfiles { get; set; }
        public DbSet<Settings> Settings { get; set; }
        public DbSet<Entities.Configuration> Configurations { get; set; }
        public DbSet<Entities.ExtensionConfiguration> ExtensionConfigurations { get; set; }
        public DbSet<Entities.InstalledExtension> InstalledExtensions { get; set; }

        public DbSet<DefinedField> DefinedFields { get; set; }
        public DbSet<UserDefinedField> UserDefinedFields { get; set; }
        public DbSet<Entities.APIKeys> APIKeys { get; set; }
        public DbSet<Entities.StatisticsProcessSample> StatisticsProcessSamples { get; set; }
        public DbSet<Entities.StatisticsReportActivity> StatisticsReportActivities { get; set; }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Provider-aware column-type selection, based on the provider name string.
            var providerName = Database.ProviderName ?? string.Empty;
            // This is a case-insensitive substring test on the provider name. A null name becomes
            // empty, matches neither the MySQL nor the Oracle test, and so gets the default
            // (non-MySQL, non-Oracle) choices throughout.
            bool isMySql = providerName.Contains("MySql", StringComparison.OrdinalIgnoreCase);

            // Cross-provider identity-property helper.
            // MySQLPropertyBuilderExtensions.UseMySQLAutoIncrementColumn takes a
            // columnType argument; "int" is used here.
            void ConfigureIntegerIdentity(Microsoft.EntityFrameworkCore.Metadata.Builders.PropertyBuilder<int> property)
            {
                // Every integer key set up below goes through this branch: an auto-increment int
                // column on MySQL, and otherwise an identity column seeded at 1.
                if (isMySql)
                    property.UseMySQLAutoIncrementColumn("int");
                else
                    property.UseIdentityColumn(1);
            }

            // Default GUID generator differs by provider:
            //   - MySQL:      uuid()
            //   - Oracle:     SYS_GUID()
            //   - otherwise:  NEWID()
            var guidDefaultSql = isMySql ? "(uuid())" : providerName.Contains("Oracle", StringComparison.OrdinalIgnoreCase) ? "SYS_GUID()" : "NEWID()";

            // ---- Reports -----------------------------------------------
            modelBuilder.Entity<ReportSchedule>()
                .HasKey(p => p.Id);

            // Schedules and their executions each get a database-generated int key.
            ConfigureIntegerIdentity(
                modelBuilder.Entity<ReportSchedule>().Property(p => p.Id));

            modelBuilder.Entity<ReportScheduleExecution>()
                .HasKey(p => p.Id);

            ConfigureIntegerIdentity(
                modelBuilder.Entity<ReportScheduleExecution>().Property(p => p.Id));

            // This is one-to-many: each ReportScheduleExecution carries the ReportScheduleId of
            // the schedule it ran for.
            modelBuilder.Entity<ReportSchedule>()
                .HasMany(a => a.Executions)
                .WithOne(r => r.ReportSchedule)
                .HasForeignKey(r => r.ReportScheduleId);

            modelBuilder.Entity<DataStorage>()
                .HasKey(p => p.Id);

            // When a DataStorage row is inserted without an Id, the database fills the Id using
            // the provider's GUID expression.
            modelBuilder.Entity<DataStorage>().Property(x => x.Id).HasDefaultValueSql(guidDefaultSql);

            // DataStorage and DataContainer share this table, with one row per Id, so the two
            // types are split views of the same row.
            modelBuilder.Entity<DataStorage>()
                .ToTable("DataStorage");

            modelBuilder.Entity<DataStorage>()
                .Property(p => p.ExportFileType).HasMaxLength(50);

            // The one-to-one link runs through the shared Id in both directions (see the
            // DataContainer mapping below), so no separate foreign-key column is added.
            modelBuilder.Entity<DataStorage>()
                .HasOne(p => p.Data)
                .WithOne(p => p.DataStorage)
                .HasForeignKey<DataStorage>(p => p.Id);

            modelBuilder.Entity<DataContainer>()
                .HasKey(p => p.Id);

            // This is the same table name as DataStorage. Together with the shared Id key, it
            // makes EF treat the two types as a split table rather than two tables.
            modelBuilder.Entity<DataContainer>()
                .ToTable("DataStorage");

            // This mirrors the DataStorage relationship from the other side; both ends use Id as
            // the foreign key.
            modelBuilder.Entity<DataContainer>()
                .HasOne(p => p.DataStorage)
                .WithOne(p => p.Data)
                .HasForeignKey<DataContainer>(p => p.Id);

            // ---- Roles -------------------------------------------------
            modelBuilder.Entity<AspNetViewRoles>()
                .HasIndex(p => new { p.ViewId, p.RoleId, p.ConnectionProfileId, p.ReportType })
                .IsUnique();

            modelBuilder.Entity<EmailProfile>()
                .HasKey(p => p.Id);

            ConfigureIntegerIdentity(
                modelBuilder.Entity<EmailProfile>().Property(p => p.Id));

            modelBuilder.Entity<Registration>()
                .HasKey(p => p.Id);

            ConfigureIntegerIdentity(
                modelBuilder.Entity<Registration>().Property(p => p.Id));

            // Registrations inserted without a value for IsTenant are stored as false.
            modelBuilder.Entity<Registration>()
                .Property(b => b.IsTenant).HasDefaultValue(false);

            // Besides its own int identity key, AspNetViewRoles has the unique index above on
            // (ViewId, RoleId, ConnectionProfileId, ReportType). A second row repeating all four
            // values is rejected by the database.
            modelBuilder.Entity<AspNetViewRoles>()
                .HasKey(p => p.Id);

            ConfigureIntegerIdentity(
                modelBuilder.Entity<AspNetViewRoles>().Property(p => p.Id));

            // Reports are keyed by ViewId instead of an Id column, and other entities link to a
            // report through that value.
            modelBuilder.Entity<Report>()
                .HasKey(p => p.ViewId);

            // The report's key is a GUID that the database generates: uuid() under MySQL,
            // SYS_GUID() under Oracle and NEWID() otherwise.
            modelBuilder.Entity<Report>().Property(x => x.ViewId).HasDefaultValueSql(guidDefaultSql);

            // These limits cap Name and Category at 250 characters and Description at 500
            // characters.
            modelBuilder.Entity<Report>()
                .Property(p => p.Name).HasMaxLength(250);

            modelBuilder.Entity<Report>()
                .Property(p => p.Category).HasMaxLength(250);

            modelBuilder.Entity<Report>()
                .Property(p => p.Description).HasMaxLength(500);

            // Large columns that need explicit provider-specific column types.
            if (providerName.Contains("Oracle", StringComparison.OrdinalIgnoreCase))
            {
                // This block applies only when the provider name contains "Oracle". Elsewhere
                // these properties keep the column types the provider picks by convention.
                // Definition, DataContainer Output and Parameters, and ReportSchedule Parameters
                // use BLOB.
                modelBuilder.Entity<Report>().Property(r => r.Definition).HasColumnType("BLOB");
                modelBuilder.Entity<DataContainer>().Property(r => r.Output).HasColumnType("BLOB");
                modelBuilder.Entity<DataContainer>().Property(r => r.Parameters).HasColumnType("BLOB");
                modelBuilder.Entity<ReportSchedule>().Property(r => r.Parameters).HasColumnType("BLOB");
                // Text-heavy properties such as settings values, profile data, log messages and
                // exceptions use CLOB under Oracle.
                modelBuilder.Entity<APIKeys>().Property(r => r.AllowedHosts).HasColumnType("CLOB");
                modelBuilder.Entity<Entities.Configuration>().Property(r => r.Value).HasColumnType("CLOB");
                modelBuilder.Entity<ConnectionProfile>().Property(r => r.Data).HasColumnType("CLOB");
                modelBuilder.Entity<EmailProfile>().Property(r => r.Data).HasColumnType("CLOB");
                modelBuilder.Entity<Registration>().Property(r => r.Data).HasColumnType("CLOB");
                modelBuilder.Entity<Log>().Property(r => r.Message).HasColumnType("CLOB");
                modelBuilder.Entity<Log>().Property(r => r.Exception).HasColumnType("CLOB");
                modelBuilder.Entity<ConnectionPrivate>().Property(r => r.Data).HasColumnType("CLOB");
                modelBuilder.Entity<UserDefinedField>().Property(r => r.Value).HasColumnType("CLOB");
            }

            // ---- AspNetViewRoles <-> Report -------------------------
            modelBuilder.Entity<Report>()
                .HasMany(a => a.AspNetViewRoles)
                .WithOne(r => r.Report)
                .HasForeignKey(r => r.ViewId);

            // ---- Log ---------------------------------------------------
            modelBuilder.Entity<Log>()
                .HasKey(p => p.Id);

            // Log keeps short descriptive columns capped at 50 or 250 characters. Its ViewId is a
            // plain string of up to 250 characters, and no relationship to Report is set here.
            modelBuilder.Entity<Log>()
                .Property(p => p.ErrorType).HasMaxLength(50);

            modelBuilder.Entity<Log>()
                .Property(p => p.Version).HasMaxLength(50);

            modelBuilder.Entity<Log>()
                .Property(p => p.Process).HasMaxLength(50);

            modelBuilder.Entity<Log>()
                .Property(p => p.ApplicationType).HasMaxLength(250);

            modelBuilder.Entity<Log>()
                .Property(p => p.ViewId).HasMaxLength(250);

            ConfigureIntegerIdentity(
                modelBuilder.Entity<Log>().Property(p => p.Id));

            // ---- ConnectionProfile -------------------------------------
            modelBuilder.Entity<ConnectionProfile>()
                .HasKey(p => p.ConnectionProfileId);

            // Connection profiles use ConnectionProfileId, not Id, as their auto-incrementing key.
            ConfigureIntegerIdentity(
                modelBuilder.Entity<ConnectionProfile>().Property(p => p.ConnectionProfileId));

            modelBuilder.Entity<ConnectionProfile>()
                .Property(p => p.ProfileName).HasMaxLength(250);

            // A connection profile relates to many AspNetViewRoles rows through
            // ConnectionProfileId, just as a report does through ViewId.
            modelBuilder.Entity<ConnectionProfile>()
                .HasMany(a => a.AspNetViewRoles)
                .WithOne(r => r.ConnectionProfile)
                .HasForeignKey(r => r.ConnectionProfileId);

            modelBuilder.Entity<Settings>().HasKey(p => p.Id);
           
            // Settings use the same provider-specific GUID default as reports and data storage.
            modelBuilder.Entity<Settings>().Property(x => x.Id).HasDefaultValueSql(guidDefaultSql);

            modelBuilder.Entity<NorvaVel.Reports.Database.Entities.Configuration>().HasKey(p => p.Id);
            ConfigureIntegerIdentity(modelBuilder.Entity<NorvaVel.Reports.Database.Entities.Configuration>().Property(p => p.Id));

            modelBuilder.Entity<DefinedField>().HasKey(p => p.Id);
            ConfigureIntegerIdentity(modelBuilder.Entity<DefinedField>().Property(p => p.Id));
            // These indexes are declared by property name string. They make both Name and
            // QueryIdentifier unique across all defined fields.
            modelBuilder.Entity<DefinedField>().HasIndex("Name").IsUnique();
            modelBuilder.Entity<DefinedField>().HasIndex("QueryIdentifier").IsUnique();

            // The composite key allows at most one stored value per user for each defined field.
            modelBuilder.Entity<UserDefinedField>()
                .HasKey(c => new { c.DefinedFieldId, c.UserId });
            modelBuilder.Entity<UserDefinedField>()
                .HasOne(h => h.DefinedField).WithMany(h => h.UserDefinedFields).HasForeignKey(h => h.DefinedFieldId);
            // WithMany() with no argument links each value to a user without adding a collection
            // navigation on IdentityUser.
            modelBuilder.Entity<UserDefinedField>()
                .HasOne<IdentityUser>(h => h.User).WithMany().HasForeignKey(k => k.UserId);

            modelBuilder.Entity<ConnectionPrivate>().HasKey(p => p.Id);
            ConfigureIntegerIdentity(modelBuilder.Entity<ConnectionPrivate>().Property(p => p.Id));
            // A profile lists its private entries through ConnectionPrivates, and each entry is
            // tied to one Identity user by UserId.
            modelBuilder.Entity<ConnectionPrivate>()
                .HasOne(a => a.ConnectionProfile).WithMany(r => r.ConnectionPrivates).HasForeignKey(r => r.ConnectionProfileId);
            modelBuilder.Entity<ConnectionPrivate>()
                .HasOne<IdentityUser>(h => h.User).WithMany().HasForeignKey(r => r.UserId);

            modelBuilder.Entity<ConnectionProfileRole>().HasKey(p => p.Id);
            ConfigureIntegerIdentity(modelBuilder.Entity<ConnectionProfileRole>().Property(p => p.Id));
            // The same combination of profile, role and user can be stored only once.
            modelBuilder.Entity<ConnectionProfileRole>()
                .HasIndex(p => new { p.ConnectionProfileId, p.RoleId, p.UserId }).IsUnique(true);

            modelBuilder.Entity<Entities.APIKeys>().HasKey(p => p.Id);
            ConfigureIntegerIdentity(modelBuilder.Entity<Entities.APIKeys>().Property(p => p.Id));
            // API key names must be unique, so a second key with an existing name fails on insert.
            modelBuilder.Entity<Entities.APIKeys>()
                .HasIndex(p => p.Name).IsUnique(true);

            // This follows the same three-way provider split: CLOB on Oracle, longtext on MySQL,
            // and nvarchar(max) otherwise. Only the extension configuration helper receives this
            // type.
            var largeTextColumnType = providerName.Contains("Oracle", StringComparison.OrdinalIgnoreCase)
                ? "CLOB"
                : isMySql ? "longtext" : "nvarchar(max)";
            // These helpers add the extension and statistics entities to the same model builder,
            // so their tables are part of this context.
            ExtensionConfigurationModelSnapshot.Configure(modelBuilder, largeTextColumnType);
            InstalledExtensionModelSnapshot.Configure(modelBuilder);
            PersistentStatisticsModelSnapshot.Configure(modelBuilder);



            // The Identity base configuration runs after all the custom mappings above.
            base.OnModelCreating(modelBuilder);
        }
    }
}
