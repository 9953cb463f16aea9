/*
 * Adds a nullable UserId text column to the ReportsSchedules table and describes the whole
 * database model as EF Core expects it once that column exists. Up makes the schema change and
 * Down undoes it, while BuildTargetModel rebuilds the model entity by entity instead of changing
 * the database. The model is built in three passes: each entity's columns, key, indexes and table;
 * then the foreign keys and navigations between entities; and last, the inverse navigations on the
 * principal side. Entities are referred to by type-name strings throughout, so each name used in a
 * relationship must match an entity declared in the first pass.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace NorvaVel.Reports.Database.Migrations.MSSQL {
    /// <summary>
    /// DbContext ties this migration to WebReportsDatabaseContext, so it is only picked up when
    /// migrating that context. Migration gives its id: migrations are applied in id order, and the
    /// id is written to the migrations history table once Up succeeds.
    /// </summary>
    [DbContext( typeof( WebReportsDatabaseContext ) )]
    [Migration( @"20210621141614_AddingUserId-ToScheduledItem" )]
    public class AddingUserIdToScheduledItem : Migration {
        /// <summary>
        /// Adds the column only. The new column's definition must agree with the UserId property
        /// declared on ReportSchedule in BuildTargetModel, or EF Core would see a difference
        /// between model and schema.
        /// </summary>
        protected override void Up( MigrationBuilder migrationBuilder ) {
            // Nullable means every existing schedule row simply gets NULL, so no default value is
            // needed and the column can be added to a table that already has rows. An
            // nvarchar(max) column cannot be an index key on SQL Server, and the model below
            // declares no index on it.
            migrationBuilder.AddColumn<string>( name: @"UserId",           table: @"ReportsSchedules", type: @"nvarchar(max)", nullable: true );
        }

        /// <summary>
        /// Reverses Up exactly by removing the one column it added.
        /// </summary>
        protected override void Down( MigrationBuilder migrationBuilder ) {
            // Dropping the column discards every UserId already stored. Running Up again
            // afterwards brings the column back with NULL in every row, not the old values.
            migrationBuilder.DropColumn( name: @"UserId",           table: @"ReportsSchedules" );
        }

        /// <summary>
        /// Describes the complete schema after this migration as a fresh model, with all entities,
        /// columns, indexes and relationships. Nothing here issues SQL. EF Core reads this model
        /// alongside the operations in Up and Down.
        /// </summary>
        protected override void BuildTargetModel( ModelBuilder modelBuilder ) {
            // UseIdentityColumns makes SQL Server IDENTITY the value-generation strategy for
            // integer keys. MaxIdentifierLength 128 matches SQL Server's identifier length limit,
            // so EF Core shortens any longer key, index or constraint names it builds to fit.
            modelBuilder.UseIdentityColumns( )
                        .HasAnnotation( @"Relational:MaxIdentifierLength", 128 )
                        .HasAnnotation( @"ProductVersion", @"5.0.2" );

            // The only entity from the Core.Models namespace; every other entity here comes from
            // Database.Entities or ASP.NET Core Identity. DataStorageId is a plain int with no
            // relationship configured in the second pass, so the database does not check it
            // against the DataStorage table.
            modelBuilder.Entity( @"NorvaVel.Reports.Core.Models.ReportSchedule", b => {
                                     // Seed 1 and increment 1 mean the first inserted row gets Id
                                     // 1, the next gets 2, and so on. On SQL Server an insert that
                                     // fails or rolls back still uses up its identity value, so
                                     // Ids can have gaps.
                                     b.Property<int>( @"Id" )
                                      .ValueGeneratedOnAdd( )
                                      .HasColumnType( @"int" )
                                      .UseIdentityColumn( 1L,
                                                          1 );

                                     b.Property<string>( @"ActionType" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<bool>( @"AllDay" )
                                      .HasColumnType( @"bit" );

                                     b.Property<string>( @"AssignmentId" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<int>( @"DataStorageId" )
                                      .HasColumnType( @"int" );

                                     b.Property<string>( @"Description" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"EndDate" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     // DateTime? maps to a nullable datetime2 column. A schedule
                                     // with no run start or end yet keeps NULL here, while
                                     // ExecutionFailed, a non-nullable bool, is always stored as 0
                                     // or 1.
                                     b.Property<DateTime?>( @"ExecutionEndedAt" )
                                      .HasColumnType( @"datetime2" );

                                     b.Property<bool>( @"ExecutionFailed" )
                                      .HasColumnType( @"bit" );

                                     b.Property<DateTime?>( @"ExecutionStartedAt" )
                                      .HasColumnType( @"datetime2" );

                                     b.Property<string>( @"ExportFileType" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     // Parameters is stored as raw bytes in varbinary(max). The
                                     // database does not interpret the bytes, so any reading or
                                     // writing happens in application code.
                                     b.Property<byte[]>( @"Parameters" )
                                      .HasColumnType( @"varbinary(max)" );

                                     b.Property<string>( @"RecurrenceException" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"RecurrenceRule" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"StartDate" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"Text" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     // Matches the column added in Up: a string with no IsRequired
                                     // is nullable, and the type is the same nvarchar(max). If the
                                     // two ever differed, the next migration would contain an
                                     // AlterColumn to bring them back in line.
                                     b.Property<string>( @"UserId" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     // Id is the table's single primary-key column. Combined with
                                     // the identity setting above, the database supplies its value
                                     // on insert.
                                     b.HasKey( @"Id" );

                                     b.ToTable( @"ReportsSchedules" );
                                 } );

            // Join entity that links a report view, a role and a connection profile; the foreign
            // keys are wired in the relationship pass. It is in turn the required parent of every
            // DataStorage row.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.AspNetViewRoles", b => {
                                     b.Property<int>( @"Id" )
                                      .ValueGeneratedOnAdd( )
                                      .HasColumnType( @"int" )
                                      .UseIdentityColumn( 1L,
                                                          1 );

                                     b.Property<int>( @"ConnectionProfileId" )
                                      .HasColumnType( @"int" );

                                     // Nullable int, so a row may have no Expiration value at all.
                                     b.Property<int?>( @"Expiration" )
                                      .HasColumnType( @"int" );

                                     // ReportType, RoleId and ViewId use nvarchar(450) rather than
                                     // nvarchar(max) because all three are index key columns
                                     // below, and SQL Server cannot index nvarchar(max). RoleId
                                     // and ViewId must also match the 450-length keys of
                                     // AspNetRoles and Reports that they reference.
                                     b.Property<string>( @"ReportType" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.Property<string>( @"RoleId" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.Property<string>( @"ViewId" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.HasKey( @"Id" );

                                     // Indexes on the foreign-key columns support joins and the
                                     // lookups a cascade delete from ConnectionProfiles needs.
                                     // ViewId gets no index of its own because it is the leading
                                     // column of the composite unique index below, which can serve
                                     // lookups by ViewId.
                                     b.HasIndex( @"ConnectionProfileId" );

                                     b.HasIndex( @"RoleId" );

                                     // Only one row may exist per combination of view, role,
                                     // connection profile and report type. The filter leaves out
                                     // rows where any of the three nullable columns is NULL, and
                                     // ConnectionProfileId is a non-null int so it is not in the
                                     // filter. Example: two rows with ViewId 'A', RoleId 'R',
                                     // profile 3 and ReportType 'X' conflict. The same two rows
                                     // with ReportType NULL are both allowed, because neither is
                                     // in the index.
                                     b.HasIndex( new[] {
                                                           @"ViewId",
                                                           @"RoleId",
                                                           @"ConnectionProfileId",
                                                           @"ReportType",
                                                       } )
                                      .IsUnique( true )
                                      .HasFilter( @"[ViewId] IS NOT NULL AND [RoleId] IS NOT NULL AND [ReportType] IS NOT NULL" );

                                     // Explicit table name, so renaming the class does not rename
                                     // the table.
                                     b.ToTable( @"AspNetViewRoles" );
                                 } );

            // Connection settings entity with its own identity key named ConnectionProfileId.
            // AspNetViewRoles refers to it through a required foreign key with cascade delete. The
            // sized string columns are nvarchar(n) in the database, so SQL Server rejects a value
            // longer than n with a truncation error when it is written.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.ConnectionProfile", b => {
                                     b.Property<int>( @"ConnectionProfileId" )
                                      .ValueGeneratedOnAdd( )
                                      .HasColumnType( @"int" )
                                      .UseIdentityColumn( 1L,
                                                          1 );

                                     b.Property<string>( @"APIKey" )
                                      .HasMaxLength( 5000 )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"ClientId" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"ConnectionType" )
                                      .HasMaxLength( 500 )
                                      .HasColumnType( @"nvarchar(500)" );

                                     b.Property<string>( @"DSN" )
                                      .HasMaxLength( 500 )
                                      .HasColumnType( @"nvarchar(500)" );

                                     b.Property<string>( @"DataServiceConnector" )
                                      .HasMaxLength( 5000 )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"DataServiceValues" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"Database" )
                                      .HasMaxLength( 1000 )
                                      .HasColumnType( @"nvarchar(1000)" );

                                     b.Property<string>( @"Organization" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"Parameters" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"Password" )
                                      .HasMaxLength( 500 )
                                      .HasColumnType( @"nvarchar(500)" );

                                     b.Property<string>( @"ProfileName" )
                                      .HasMaxLength( 250 )
                                      .HasColumnType( @"nvarchar(250)" );

                                     // The bool properties (QuickLogon, Schema, TLSSL,
                                     // TrustedConnection, UseDataServiceConnector) map to non-null
                                     // bit columns, so each profile stores an explicit 0 or 1 for
                                     // every one.
                                     b.Property<bool>( @"QuickLogon" )
                                      .HasColumnType( @"bit" );

                                     b.Property<string>( @"ReportName" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<bool>( @"Schema" )
                                      .HasColumnType( @"bit" );

                                     b.Property<string>( @"SelectProduct" )
                                      .HasMaxLength( 100 )
                                      .HasColumnType( @"nvarchar(100)" );

                                     b.Property<string>( @"SelectedSchemas" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"Server" )
                                      .HasMaxLength( 1000 )
                                      .HasColumnType( @"nvarchar(1000)" );

                                     b.Property<bool>( @"TLSSL" )
                                      .HasColumnType( @"bit" );

                                     b.Property<bool>( @"TrustedConnection" )
                                      .HasColumnType( @"bit" );

                                     b.Property<bool>( @"UseDataServiceConnector" )
                                      .HasColumnType( @"bit" );

                                     b.Property<string>( @"UserName" )
                                      .HasMaxLength( 500 )
                                      .HasColumnType( @"nvarchar(500)" );

                                     // The key is named ConnectionProfileId instead of Id, and the
                                     // foreign key in AspNetViewRoles uses the same name.
                                     b.HasKey( @"ConnectionProfileId" );

                                     b.ToTable( @"ConnectionProfiles" );
                                 } );

            // DataContainer maps to the same DataStorage table as the DataStorage entity declared
            // next, so one row holds the columns of both. The Output and Parameters blobs belong
            // to this separate entity, which means a query on DataStorage alone does not read
            // them.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.DataContainer", b => {
                                     // Not value-generated: the Id comes from the DataStorage row
                                     // sharing the table, and it serves as both primary key and
                                     // the foreign key set up in the relationship pass. It must
                                     // therefore equal that row's Id.
                                     b.Property<string>( @"Id" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.Property<byte[]>( @"Output" )
                                      .HasColumnType( @"varbinary(max)" );

                                     b.Property<byte[]>( @"Parameters" )
                                      .HasColumnType( @"varbinary(max)" );

                                     // Sharing the key column Id with DataStorage is what lets
                                     // both entities live in a single row.
                                     b.HasKey( @"Id" );

                                     // Same table name as the DataStorage entity below; the
                                     // one-to-one relationship on Id configured later is what
                                     // makes this mapping valid.
                                     b.ToTable( @"DataStorage" );
                                 } );

            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.DataStorage", b => {
                                     // If a DataStorage is inserted without an Id, SQL Server
                                     // fills it from NEWID(), giving a 36-character GUID string
                                     // well within 450 characters. The same value becomes the
                                     // DataContainer Id for that row.
                                     b.Property<string>( @"Id" )
                                      .ValueGeneratedOnAdd( )
                                      .HasColumnType( @"nvarchar(450)" )
                                      .HasDefaultValueSql( @"NEWID()" );

                                     // Non-nullable DateTime, so every row must carry a
                                     // CreationDate.
                                     b.Property<DateTime>( @"CreationDate" )
                                      .HasColumnType( @"datetime2" );

                                     b.Property<string>( @"ExportFileType" )
                                      .HasMaxLength( 50 )
                                      .HasColumnType( @"nvarchar(50)" );

                                     b.Property<string>( @"ReportType" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     // ReportViewId, RoleId and UserId are nullable nvarchar(450)
                                     // foreign keys to Reports, AspNetRoles and AspNetUsers, sized
                                     // to match those tables' keys.
                                     b.Property<string>( @"ReportViewId" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.Property<string>( @"RoleId" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.Property<string>( @"UserId" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     // Non-nullable int backing the required relationship to
                                     // AspNetViewRoles. Every DataStorage row must point at an
                                     // existing AspNetViewRoles row and is deleted with it.
                                     b.Property<int>( @"ViewRolesId" )
                                      .HasColumnType( @"int" );

                                     b.HasKey( @"Id" );

                                     // One index per foreign-key column, so queries and cascades
                                     // that search by report, role, user or view-role do not scan
                                     // the whole table.
                                     b.HasIndex( @"ReportViewId" );

                                     b.HasIndex( @"RoleId" );

                                     b.HasIndex( @"UserId" );

                                     b.HasIndex( @"ViewRolesId" );

                                     // Second mapping to DataStorage; this entity owns the
                                     // metadata columns, while DataContainer owns the binary ones
                                     // in the same rows.
                                     b.ToTable( @"DataStorage" );
                                 } );

            // SMTP settings kept in one table with an identity key. No relationship to any other
            // entity is configured for it.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.EmailProfile", b => {
                                     b.Property<int>( @"Id" )
                                      .ValueGeneratedOnAdd( )
                                      .HasColumnType( @"int" )
                                      .UseIdentityColumn( 1L,
                                                          1 );

                                     // EnableSSL is a non-null bit. Port is kept as text in
                                     // nvarchar(max), so the database does not check that it holds
                                     // a number.
                                     b.Property<bool>( @"EnableSSL" )
                                      .HasColumnType( @"bit" );

                                     b.Property<string>( @"From" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"Port" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"SmtpLogin" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"SmtpPassword" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"SmtpServer" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.HasKey( @"Id" );

                                     b.ToTable( @"EmailProfiles" );
                                 } );

            // Log rows have no configured relationships, so ConnectionProfileID, UserId and ViewId
            // are stored as plain values that the database does not check. UserId and ViewId are
            // nvarchar(max), so they cannot be index keys either.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.Log", b => {
                                     b.Property<int>( @"Id" )
                                      .ValueGeneratedOnAdd( )
                                      .HasColumnType( @"int" )
                                      .UseIdentityColumn( 1L,
                                                          1 );

                                     b.Property<string>( @"ApplicationType" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     // Most numeric fields here are nullable ints, so a log row
                                     // can leave any of them out. The sized text columns of 50
                                     // characters reject longer values when written.
                                     b.Property<int?>( @"AvailableMemory" )
                                      .HasColumnType( @"int" );

                                     b.Property<int?>( @"ConnectionProfileID" )
                                      .HasColumnType( @"int" );

                                     b.Property<int?>( @"ErrorId" )
                                      .HasColumnType( @"int" );

                                     b.Property<string>( @"ErrorType" )
                                      .HasMaxLength( 50 )
                                      .HasColumnType( @"nvarchar(50)" );

                                     b.Property<string>( @"Exception" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"JobType" )
                                      .HasMaxLength( 50 )
                                      .HasColumnType( @"nvarchar(50)" );

                                     b.Property<int?>( @"MemoryUsage" )
                                      .HasColumnType( @"int" );

                                     b.Property<string>( @"Message" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"MessageTemplate" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"Process" )
                                      .HasMaxLength( 50 )
                                      .HasColumnType( @"nvarchar(50)" );

                                     b.Property<string>( @"Properties" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<int?>( @"Session" )
                                      .HasColumnType( @"int" );

                                     b.Property<DateTime?>( @"TimeStamp" )
                                      .HasColumnType( @"datetime2" );

                                     b.Property<string>( @"UserId" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"Version" )
                                      .HasMaxLength( 50 )
                                      .HasColumnType( @"nvarchar(50)" );

                                     b.Property<string>( @"ViewId" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.HasKey( @"Id" );

                                     b.ToTable( @"Logs" );
                                 } );

            // Registration entity with an identity key. IsRegistered is a non-null bit, while the
            // Created and Updated fields are all nullable.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.Registration", b => {
                                     b.Property<int>( @"Id" )
                                      .ValueGeneratedOnAdd( )
                                      .HasColumnType( @"int" )
                                      .UseIdentityColumn( 1L,
                                                          1 );

                                     b.Property<string>( @"CreatedBy" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<DateTime?>( @"CreatedOn" )
                                      .HasColumnType( @"datetime2" );

                                     b.Property<string>( @"Data" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<bool>( @"IsRegistered" )
                                      .HasColumnType( @"bit" );

                                     b.Property<string>( @"UpdatedBy" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<DateTime?>( @"UpdatedOn" )
                                      .HasColumnType( @"datetime2" );

                                     b.HasKey( @"Id" );

                                     b.ToTable( @"Registrations" );
                                 } );

            // Report is keyed by ViewId. AspNetViewRoles refers to that key through ViewId and
            // DataStorage through ReportViewId.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.Report", b => {
                                     // As with DataStorage, SQL Server supplies a NEWID() string
                                     // when a report is inserted without a ViewId.
                                     b.Property<string>( @"ViewId" )
                                      .ValueGeneratedOnAdd( )
                                      .HasColumnType( @"nvarchar(450)" )
                                      .HasDefaultValueSql( @"NEWID()" );

                                     b.Property<string>( @"Category" )
                                      .HasMaxLength( 250 )
                                      .HasColumnType( @"nvarchar(250)" );

                                     // The report Definition is stored as raw bytes in
                                     // varbinary(max).
                                     b.Property<byte[]>( @"Definition" )
                                      .HasColumnType( @"varbinary(max)" );

                                     b.Property<string>( @"Description" )
                                      .HasMaxLength( 500 )
                                      .HasColumnType( @"nvarchar(500)" );

                                     b.Property<string>( @"Name" )
                                      .HasMaxLength( 250 )
                                      .HasColumnType( @"nvarchar(250)" );

                                     b.HasKey( @"ViewId" );

                                     b.ToTable( @"Reports" );
                                 } );

            // Standard ASP.NET Core Identity role table. AspNetViewRoles and DataStorage both
            // refer to its string Id through RoleId.
            modelBuilder.Entity( @"Microsoft.AspNetCore.Identity.IdentityRole", b => {
                                     b.Property<string>( @"Id" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     // As a concurrency token, ConcurrencyStamp's original value
                                     // is added to the WHERE clause of updates and deletes. If
                                     // another write changed it first, no row matches and EF Core
                                     // throws DbUpdateConcurrencyException.
                                     b.Property<string>( @"ConcurrencyStamp" )
                                      .IsConcurrencyToken( true )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"Name" )
                                      .HasMaxLength( 256 )
                                      .HasColumnType( @"nvarchar(256)" );

                                     b.Property<string>( @"NormalizedName" )
                                      .HasMaxLength( 256 )
                                      .HasColumnType( @"nvarchar(256)" );

                                     b.HasKey( @"Id" );

                                     // Unique only over non-NULL values. Without the filter, SQL
                                     // Server would treat NULLs as equal and allow just one role
                                     // with no NormalizedName. Two roles whose normalized names
                                     // are the same string cannot both be stored.
                                     b.HasIndex( @"NormalizedName" )
                                      .IsUnique( true )
                                      .HasDatabaseName( @"RoleNameIndex" )
                                      .HasFilter( @"[NormalizedName] IS NOT NULL" );

                                     b.ToTable( @"AspNetRoles" );
                                 } );

            // Role claims use an identity int key, and each one belongs to exactly one role.
            modelBuilder.Entity( @"Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", b => {
                                     b.Property<int>( @"Id" )
                                      .ValueGeneratedOnAdd( )
                                      .HasColumnType( @"int" )
                                      .UseIdentityColumn( 1L,
                                                          1 );

                                     b.Property<string>( @"ClaimType" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"ClaimValue" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     // IsRequired makes RoleId NOT NULL, so a claim cannot exist
                                     // without a role. The cascade in the relationship pass
                                     // removes a role's claims when the role is deleted.
                                     b.Property<string>( @"RoleId" )
                                      .IsRequired( true )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.HasKey( @"Id" );

                                     b.HasIndex( @"RoleId" );

                                     b.ToTable( @"AspNetRoleClaims" );
                                 } );

            // Standard ASP.NET Core Identity user table. DataStorage refers to it through UserId,
            // and the claim, login, role and token tables depend on it.
            modelBuilder.Entity( @"Microsoft.AspNetCore.Identity.IdentityUser", b => {
                                     b.Property<string>( @"Id" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.Property<int>( @"AccessFailedCount" )
                                      .HasColumnType( @"int" );

                                     b.Property<string>( @"ConcurrencyStamp" )
                                      .IsConcurrencyToken( true )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"Email" )
                                      .HasMaxLength( 256 )
                                      .HasColumnType( @"nvarchar(256)" );

                                     b.Property<bool>( @"EmailConfirmed" )
                                      .HasColumnType( @"bit" );

                                     b.Property<bool>( @"LockoutEnabled" )
                                      .HasColumnType( @"bit" );

                                     // datetimeoffset keeps the UTC offset with the LockoutEnd
                                     // value. NULL means no lockout end is set.
                                     b.Property<DateTimeOffset?>( @"LockoutEnd" )
                                      .HasColumnType( @"datetimeoffset" );

                                     b.Property<string>( @"NormalizedEmail" )
                                      .HasMaxLength( 256 )
                                      .HasColumnType( @"nvarchar(256)" );

                                     b.Property<string>( @"NormalizedUserName" )
                                      .HasMaxLength( 256 )
                                      .HasColumnType( @"nvarchar(256)" );

                                     b.Property<string>( @"PasswordHash" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"PhoneNumber" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<bool>( @"PhoneNumberConfirmed" )
                                      .HasColumnType( @"bit" );

                                     b.Property<string>( @"SecurityStamp" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<bool>( @"TwoFactorEnabled" )
                                      .HasColumnType( @"bit" );

                                     b.Property<string>( @"UserName" )
                                      .HasMaxLength( 256 )
                                      .HasColumnType( @"nvarchar(256)" );

                                     b.HasKey( @"Id" );

                                     // EmailIndex is not unique, so the database allows two users
                                     // with the same normalized email. It only speeds up lookups
                                     // by email.
                                     b.HasIndex( @"NormalizedEmail" )
                                      .HasDatabaseName( @"EmailIndex" );

                                     // Unique, filtered the same way as RoleNameIndex: any number
                                     // of users may have a NULL NormalizedUserName, but two
                                     // non-NULL equal values are rejected.
                                     b.HasIndex( @"NormalizedUserName" )
                                      .IsUnique( true )
                                      .HasDatabaseName( @"UserNameIndex" )
                                      .HasFilter( @"[NormalizedUserName] IS NOT NULL" );

                                     b.ToTable( @"AspNetUsers" );
                                 } );

            // User claims mirror role claims. UserId is required, and the claims are deleted with
            // their user.
            modelBuilder.Entity( @"Microsoft.AspNetCore.Identity.IdentityUserClaim<string>", b => {
                                     b.Property<int>( @"Id" )
                                      .ValueGeneratedOnAdd( )
                                      .HasColumnType( @"int" )
                                      .UseIdentityColumn( 1L,
                                                          1 );

                                     b.Property<string>( @"ClaimType" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"ClaimValue" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"UserId" )
                                      .IsRequired( true )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.HasKey( @"Id" );

                                     b.HasIndex( @"UserId" );

                                     b.ToTable( @"AspNetUserClaims" );
                                 } );

            // External logins have no surrogate key.
            modelBuilder.Entity( @"Microsoft.AspNetCore.Identity.IdentityUserLogin<string>", b => {
                                     b.Property<string>( @"LoginProvider" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.Property<string>( @"ProviderKey" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.Property<string>( @"ProviderDisplayName" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     b.Property<string>( @"UserId" )
                                      .IsRequired( true )
                                      .HasColumnType( @"nvarchar(450)" );

                                     // The key is the pair (LoginProvider, ProviderKey), so one
                                     // external login can be linked to only one user. Both columns
                                     // are 450 characters, so they can be key columns.
                                     b.HasKey( @"LoginProvider",
                                               @"ProviderKey" );

                                     // UserId is not part of the key, so it needs its own index to
                                     // find a user's logins and to support the cascade from
                                     // AspNetUsers.
                                     b.HasIndex( @"UserId" );

                                     b.ToTable( @"AspNetUserLogins" );
                                 } );

            // Pure join table between users and roles, with no columns of its own.
            modelBuilder.Entity( @"Microsoft.AspNetCore.Identity.IdentityUserRole<string>", b => {
                                     b.Property<string>( @"UserId" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.Property<string>( @"RoleId" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     // The composite key (UserId, RoleId) stops the same role from
                                     // being assigned twice to one user. Because UserId leads the
                                     // key, lookups by user can use the key directly.
                                     b.HasKey( @"UserId",
                                               @"RoleId" );

                                     // RoleId is only the second key column, so a separate index
                                     // is needed to find a role's members and to support deletes
                                     // cascading from AspNetRoles.
                                     b.HasIndex( @"RoleId" );

                                     b.ToTable( @"AspNetUserRoles" );
                                 } );

            // One row per user, provider and token name.
            modelBuilder.Entity( @"Microsoft.AspNetCore.Identity.IdentityUserToken<string>", b => {
                                     b.Property<string>( @"UserId" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.Property<string>( @"LoginProvider" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.Property<string>( @"Name" )
                                      .HasColumnType( @"nvarchar(450)" );

                                     b.Property<string>( @"Value" )
                                      .HasColumnType( @"nvarchar(max)" );

                                     // UserId leads this three-part key, so unlike logins no extra
                                     // UserId index is needed for the foreign key.
                                     b.HasKey( @"UserId",
                                               @"LoginProvider",
                                               @"Name" );

                                     b.ToTable( @"AspNetUserTokens" );
                                 } );

            // Second pass: relationships are configured only after every entity is declared, so
            // each target type name already refers to a configured entity.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.AspNetViewRoles", b => {
                                     // Required, with cascade: deleting a connection profile
                                     // deletes its AspNetViewRoles rows, and through the ViewRoles
                                     // relationship on DataStorage, the DataStorage rows that
                                     // point at them.
                                     b.HasOne( @"NorvaVel.Reports.Database.Entities.ConnectionProfile", @"ConnectionProfile" )
                                      .WithMany( @"AspNetViewRoles" )
                                      .HasForeignKey( @"ConnectionProfileId" )
                                      .OnDelete( Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade )
                                      .IsRequired();

                                     // RoleId and ViewId are optional foreign keys with no delete
                                     // behavior given. A view-role row may therefore carry NULL in
                                     // either column, and such rows fall outside the unique index.
                                     b.HasOne( @"Microsoft.AspNetCore.Identity.IdentityRole", @"Role" )
                                      .WithMany()
                                      .HasForeignKey( @"RoleId" );

                                     // The inverse collection named AspNetViewRoles is also
                                     // declared on Report in the final pass, so the relationship
                                     // can be navigated from both ends.
                                     b.HasOne( @"NorvaVel.Reports.Database.Entities.Report", @"Report" )
                                      .WithMany( @"AspNetViewRoles" )
                                      .HasForeignKey( @"ViewId" );

                                     // Records the navigation properties by name. The entity
                                     // classes must have properties with exactly these names for
                                     // the model to match.
                                     b.Navigation( @"ConnectionProfile" );

                                     b.Navigation( @"Report" );

                                     b.Navigation( @"Role" );
                                 } );

            // Defines the one-to-one link that lets DataContainer and DataStorage share a table.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.DataContainer", b => {
                                     // The foreign key is DataContainer.Id pointing to
                                     // DataStorage.Id, and it is required with cascade. A
                                     // DataContainer cannot exist without its DataStorage, and
                                     // removing the DataStorage removes the container data in the
                                     // same row.
                                     b.HasOne( @"NorvaVel.Reports.Database.Entities.DataStorage", @"DataStorage" )
                                      .WithOne( @"Data" )
                                      .HasForeignKey( @"NorvaVel.Reports.Database.Entities.DataContainer",
                                                      @"Id" )
                                      .OnDelete( Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade )
                                      .IsRequired();

                                     b.Navigation( @"DataStorage" );
                                 } );

            // DataStorage has four outgoing relationships, but only the one to AspNetViewRoles is
            // required.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.DataStorage", b => {
                                     // Report, Role and User use WithMany with no argument, so
                                     // those principals have no collection property back to
                                     // DataStorage. The foreign keys are nullable, and no delete
                                     // behavior is given for them.
                                     b.HasOne( @"NorvaVel.Reports.Database.Entities.Report", @"Report" )
                                      .WithMany()
                                      .HasForeignKey( @"ReportViewId" );

                                     b.HasOne( @"Microsoft.AspNetCore.Identity.IdentityRole", @"Role" )
                                      .WithMany()
                                      .HasForeignKey( @"RoleId" );

                                     b.HasOne( @"Microsoft.AspNetCore.Identity.IdentityUser", @"User" )
                                      .WithMany()
                                      .HasForeignKey( @"UserId" );

                                     // Example of the cascade chain: deleting connection profile 7
                                     // removes each AspNetViewRoles row with ConnectionProfileId
                                     // 7. Then every DataStorage row whose ViewRolesId names one
                                     // of those rows is removed, together with its DataContainer
                                     // data.
                                     b.HasOne( @"NorvaVel.Reports.Database.Entities.AspNetViewRoles", @"ViewRoles" )
                                      .WithMany()
                                      .HasForeignKey( @"ViewRolesId" )
                                      .OnDelete( Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade )
                                      .IsRequired();

                                     b.Navigation( @"Report" );

                                     b.Navigation( @"Role" );

                                     b.Navigation( @"User" );

                                     b.Navigation( @"ViewRoles" );
                                 } );

            // The Identity relationships pass null as the navigation, so the dependent classes
            // have no reference property. The foreign key column alone links them, and every one
            // is required with cascade delete.
            modelBuilder.Entity( @"Microsoft.AspNetCore.Identity.IdentityRoleClaim<string>", b => {
                                     b.HasOne( @"Microsoft.AspNetCore.Identity.IdentityRole", null )
                                      .WithMany()
                                      .HasForeignKey( @"RoleId" )
                                      .OnDelete( Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade )
                                      .IsRequired();
                                 } );

            modelBuilder.Entity( @"Microsoft.AspNetCore.Identity.IdentityUserClaim<string>", b => {
                                     b.HasOne( @"Microsoft.AspNetCore.Identity.IdentityUser", null )
                                      .WithMany()
                                      .HasForeignKey( @"UserId" )
                                      .OnDelete( Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade )
                                      .IsRequired();
                                 } );

            modelBuilder.Entity( @"Microsoft.AspNetCore.Identity.IdentityUserLogin<string>", b => {
                                     b.HasOne( @"Microsoft.AspNetCore.Identity.IdentityUser", null )
                                      .WithMany()
                                      .HasForeignKey( @"UserId" )
                                      .OnDelete( Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade )
                                      .IsRequired();
                                 } );

            // User-role rows cascade from both sides: deleting either the user or the role removes
            // the membership row.
            modelBuilder.Entity( @"Microsoft.AspNetCore.Identity.IdentityUserRole<string>", b => {
                                     b.HasOne( @"Microsoft.AspNetCore.Identity.IdentityRole", null )
                                      .WithMany()
                                      .HasForeignKey( @"RoleId" )
                                      .OnDelete( Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade )
                                      .IsRequired();

                                     // Second required foreign key on the same join table. Both
                                     // parent rows must exist before a membership row can be
                                     // inserted.
                                     b.HasOne( @"Microsoft.AspNetCore.Identity.IdentityUser", null )
                                      .WithMany()
                                      .HasForeignKey( @"UserId" )
                                      .OnDelete( Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade )
                                      .IsRequired();
                                 } );

            // Tokens are removed with their user, like claims and logins.
            modelBuilder.Entity( @"Microsoft.AspNetCore.Identity.IdentityUserToken<string>", b => {
                                     b.HasOne( @"Microsoft.AspNetCore.Identity.IdentityUser", null )
                                      .WithMany()
                                      .HasForeignKey( @"UserId" )
                                      .OnDelete( Microsoft.EntityFrameworkCore.DeleteBehavior.Cascade )
                                      .IsRequired();
                                 } );

            // Final pass: the principal-side navigations are recorded only after the relationships
            // above define them. Here that is the AspNetViewRoles collection on ConnectionProfile,
            // which matches WithMany in the first relationship.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.ConnectionProfile", b => {
                                     b.Navigation( @"AspNetViewRoles" );
                                 } );

            // Data is the reference that leads from a DataStorage to the DataContainer sharing its
            // row.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.DataStorage", b => {
                                     b.Navigation( @"Data" );
                                 } );

            // Report's AspNetViewRoles collection is the inverse of the Report relationship on
            // AspNetViewRoles. DataStorage's link to Report has no inverse, so it does not show up
            // here.
            modelBuilder.Entity( @"NorvaVel.Reports.Database.Entities.Report", b => {
                                     b.Navigation( @"AspNetViewRoles" );
                                 } );
        }
    }
}
