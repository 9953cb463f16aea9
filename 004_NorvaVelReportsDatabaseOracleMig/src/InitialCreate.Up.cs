/*
 * Builds the Oracle schema from an empty database. It creates the user, role, claim, login and
 * token tables next to the reporting tables: API keys, configurations, connection profiles,
 * defined fields, reports, schedules, stored report output, logs and settings. Tables are created
 * in dependency order, so every table a foreign key points at already exists when that key is
 * declared, and all indexes are created after the last table. Integer keys are identity columns,
 * several string keys default to SYS_GUID(), and each foreign key's delete rule decides whether
 * child rows vanish with their parent or block its deletion.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Oracle.EntityFrameworkCore.Metadata;

#nullable disable

namespace NorvaVel.Reports.Database.Oracle.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // API keys use an identity Id that starts at 1 and adds 1 per insert, so numbering
            // runs 1, 2, 3 and onward. TIMESTAMP(7) keeps seven fractional digits, or
            // 100-nanosecond steps, which is the resolution of a .NET DateTime tick. CreatedOn is
            // required, while UpdatedBy and UpdatedOn stay null until set. AllowedHosts is a CLOB
            // and so is not capped at 2000 characters like the NVARCHAR2 text columns.
            migrationBuilder.CreateTable(
                name: "APIKeys",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    Name = table.Column<string>(type: "NVARCHAR2(450)", nullable: true),
                    UserID = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    Description = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    Key = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    CreatedBy = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "TIMESTAMP(7)", nullable: false),
                    AllowedHosts = table.Column<string>(type: "CLOB", nullable: true),
                    UpdatedBy = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    UpdatedOn = table.Column<DateTime>(type: "TIMESTAMP(7)", nullable: true)
                },
                constraints: table =>
                {
                    // The key is the identity Id alone; Name uniqueness comes later from
                    // IX_APIKeys_Name.
                    table.PrimaryKey("PK_APIKeys", x => x.Id);
                });

            // Role Id has no identity and no default, so every insert must supply the string key.
            // Each maxLength matches its NVARCHAR2 width of 256 characters.
            migrationBuilder.CreateTable(
                name: "AspNetRoles",
                columns: table => new
                {
                    Id = table.Column<string>(type: "NVARCHAR2(450)", nullable: false),
                    Name = table.Column<string>(type: "NVARCHAR2(256)", maxLength: 256, nullable: true),
                    NormalizedName = table.Column<string>(type: "NVARCHAR2(256)", maxLength: 256, nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoles", x => x.Id);
                });

            // User rows hold login, lockout and two-factor state. LockoutEnd uses TIMESTAMP WITH
            // TIME ZONE, so a DateTimeOffset keeps its offset. The four flags and
            // AccessFailedCount are non-nullable with no default, so every insert must give them a
            // value. Id, like the role Id, is supplied by the application.
            migrationBuilder.CreateTable(
                name: "AspNetUsers",
                columns: table => new
                {
                    Id = table.Column<string>(type: "NVARCHAR2(450)", nullable: false),
                    UserName = table.Column<string>(type: "NVARCHAR2(256)", maxLength: 256, nullable: true),
                    NormalizedUserName = table.Column<string>(type: "NVARCHAR2(256)", maxLength: 256, nullable: true),
                    Email = table.Column<string>(type: "NVARCHAR2(256)", maxLength: 256, nullable: true),
                    NormalizedEmail = table.Column<string>(type: "NVARCHAR2(256)", maxLength: 256, nullable: true),
                    EmailConfirmed = table.Column<bool>(type: "BOOLEAN", nullable: false),
                    PasswordHash = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    SecurityStamp = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    ConcurrencyStamp = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    PhoneNumber = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    PhoneNumberConfirmed = table.Column<bool>(type: "BOOLEAN", nullable: false),
                    TwoFactorEnabled = table.Column<bool>(type: "BOOLEAN", nullable: false),
                    LockoutEnd = table.Column<DateTimeOffset>(type: "TIMESTAMP(7) WITH TIME ZONE", nullable: true),
                    LockoutEnabled = table.Column<bool>(type: "BOOLEAN", nullable: false),
                    AccessFailedCount = table.Column<int>(type: "NUMBER(10)", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUsers", x => x.Id);
                });

            // Configuration rows store a CLOB Value under a Section and Name. No index makes
            // Section plus Name unique, so the database accepts duplicate pairs.
            migrationBuilder.CreateTable(
                name: "Configurations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    Section = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    Name = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    Value = table.Column<string>(type: "CLOB", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Configurations", x => x.Id);
                });

            // Connection profiles name their identity key ConnectionProfileId, not Id, and every
            // foreign key that points here must use that column. ProfileName is capped at 250
            // characters and Data is a CLOB.
            migrationBuilder.CreateTable(
                name: "ConnectionProfiles",
                columns: table => new
                {
                    ConnectionProfileId = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    ProfileName = table.Column<string>(type: "NVARCHAR2(250)", maxLength: 250, nullable: true),
                    Data = table.Column<string>(type: "CLOB", nullable: true),
                    IsPrivate = table.Column<bool>(type: "BOOLEAN", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConnectionProfiles", x => x.ConnectionProfileId);
                });

            // Rows pair a connection profile id with a role id and a user id, but no foreign keys
            // are declared here. The database therefore does not check any of the three against
            // their tables, and uniqueness comes only from the filtered index created later.
            migrationBuilder.CreateTable(
                name: "ConnectionProfilesRoles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    ConnectionProfileId = table.Column<int>(type: "NUMBER(10)", nullable: false),
                    RoleId = table.Column<string>(type: "NVARCHAR2(450)", nullable: true),
                    UserId = table.Column<string>(type: "NVARCHAR2(450)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConnectionProfilesRoles", x => x.Id);
                });

            // Defined fields carry a Name and a QueryIdentifier of 450 characters each. Each
            // column later gets its own unique filtered index, so any non-null value may appear
            // only once in that column.
            migrationBuilder.CreateTable(
                name: "DefinedFields",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    Name = table.Column<string>(type: "NVARCHAR2(450)", nullable: true),
                    QueryIdentifier = table.Column<string>(type: "NVARCHAR2(450)", nullable: true),
                    Description = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DefinedFields", x => x.Id);
                });

            // Email profiles are an identity key plus a CLOB Data payload and nothing else.
            migrationBuilder.CreateTable(
                name: "EmailProfiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    Data = table.Column<string>(type: "CLOB", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_EmailProfiles", x => x.Id);
                });

            // IsTenant is the only column here with a default: an insert that omits it stores
            // false. IsRegistered has no default and must be supplied. The audit columns are all
            // nullable.
            migrationBuilder.CreateTable(
                name: "Registrations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    IsRegistered = table.Column<bool>(type: "BOOLEAN", nullable: false),
                    Data = table.Column<string>(type: "CLOB", nullable: true),
                    CreatedOn = table.Column<DateTime>(type: "TIMESTAMP(7)", nullable: true),
                    CreatedBy = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    UpdatedOn = table.Column<DateTime>(type: "TIMESTAMP(7)", nullable: true),
                    UpdatedBy = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    IsTenant = table.Column<bool>(type: "BOOLEAN", nullable: false, defaultValue: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Registrations", x => x.Id);
                });

            // Reports are keyed by the string ViewId, which defaults to SYS_GUID(). An insert that
            // omits the key gets a database-made GUID stored as its hexadecimal text, 32
            // characters, well inside the 450-character column. Definition is a BLOB of raw bytes,
            // and IsCustomDashboard is required.
            migrationBuilder.CreateTable(
                name: "Reports",
                columns: table => new
                {
                    ViewId = table.Column<string>(type: "NVARCHAR2(450)", nullable: false, defaultValueSql: "SYS_GUID()"),
                    Name = table.Column<string>(type: "NVARCHAR2(250)", maxLength: 250, nullable: true),
                    Category = table.Column<string>(type: "NVARCHAR2(250)", maxLength: 250, nullable: true),
                    Description = table.Column<string>(type: "NVARCHAR2(500)", maxLength: 500, nullable: true),
                    Definition = table.Column<byte[]>(type: "BLOB", nullable: true),
                    IsCustomDashboard = table.Column<bool>(type: "BOOLEAN", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Reports", x => x.ViewId);
                });

            // Schedule times, recurrence rules, action type, export type and the recipient list
            // are text columns. SQL therefore sees StartDate and EndDate as strings, not
            // timestamps, and stores whatever format the application writes. Parameters is a BLOB.
            // UserId here is a 2000-character column with no foreign key, so the database does not
            // check it against users.
            migrationBuilder.CreateTable(
                name: "ReportsSchedules",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    Text = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    Description = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    StartDate = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    EndDate = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    AllDay = table.Column<bool>(type: "BOOLEAN", nullable: false),
                    RecurrenceRule = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    RecurrenceException = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    AssignmentId = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    ActionType = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    Parameters = table.Column<byte[]>(type: "BLOB", nullable: true),
                    ExportFileType = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    UserId = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    Emails = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReportsSchedules", x => x.Id);
                });

            // Settings rows hold three version strings and also get a SYS_GUID() string key when
            // an insert leaves Id out.
            migrationBuilder.CreateTable(
                name: "Settings",
                columns: table => new
                {
                    Id = table.Column<string>(type: "NVARCHAR2(450)", nullable: false, defaultValueSql: "SYS_GUID()"),
                    WRVersion = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    DBVersion = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    VDMVersion = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Settings", x => x.Id);
                });

            // Every principal table now exists, so this and the following dependent tables can
            // declare their foreign keys. Role claims require a RoleId.
            migrationBuilder.CreateTable(
                name: "AspNetRoleClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    RoleId = table.Column<string>(type: "NVARCHAR2(450)", nullable: false),
                    ClaimType = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    ClaimValue = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetRoleClaims", x => x.Id);
                    // Cascade: deleting a role also deletes all of its claim rows.
                    table.ForeignKey(
                        name: "FK_AspNetRoleClaims_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // User claims mirror role claims, with a required UserId in place of RoleId.
            migrationBuilder.CreateTable(
                name: "AspNetUserClaims",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    UserId = table.Column<string>(type: "NVARCHAR2(450)", nullable: false),
                    ClaimType = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    ClaimValue = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserClaims", x => x.Id);
                    // Cascade: deleting a user deletes that user's claim rows.
                    table.ForeignKey(
                        name: "FK_AspNetUserClaims_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // External logins are keyed by LoginProvider and ProviderKey together. Each provider
            // and key pair can therefore exist once and belong to only one UserId.
            migrationBuilder.CreateTable(
                name: "AspNetUserLogins",
                columns: table => new
                {
                    LoginProvider = table.Column<string>(type: "NVARCHAR2(450)", nullable: false),
                    ProviderKey = table.Column<string>(type: "NVARCHAR2(450)", nullable: false),
                    ProviderDisplayName = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    UserId = table.Column<string>(type: "NVARCHAR2(450)", nullable: false),
                    Value = table.Column<string>(type: "CLOB", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserLogins", x => new { x.LoginProvider, x.ProviderKey });
                    // Cascade: deleting a user removes that user's external logins.
                    table.ForeignKey(
                        name: "FK_AspNetUserLogins_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table between users and roles; the composite key lets each user and role pair
            // appear only once.
            migrationBuilder.CreateTable(
                name: "AspNetUserRoles",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "NVARCHAR2(450)", nullable: false),
                    RoleId = table.Column<string>(type: "NVARCHAR2(450)", nullable: false)
                },
                constraints: table =>
                {
                    // The key leads with UserId, so it also serves lookups by user; only RoleId
                    // gets its own index later.
                    table.PrimaryKey("PK_AspNetUserRoles", x => new { x.UserId, x.RoleId });
                    // Both sides cascade, so deleting either the role or the user removes the
                    // pairing.
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_AspNetUserRoles_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Tokens are unique per user, provider and token name. The key's leading UserId also
            // covers the foreign key, so no separate UserId index is created.
            migrationBuilder.CreateTable(
                name: "AspNetUserTokens",
                columns: table => new
                {
                    UserId = table.Column<string>(type: "NVARCHAR2(450)", nullable: false),
                    LoginProvider = table.Column<string>(type: "NVARCHAR2(450)", nullable: false),
                    Name = table.Column<string>(type: "NVARCHAR2(450)", nullable: false),
                    Value = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetUserTokens", x => new { x.UserId, x.LoginProvider, x.Name });
                    table.ForeignKey(
                        name: "FK_AspNetUserTokens_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Log entries carry a nullable UserId with a foreign key. ConnectionProfileID and
            // ViewId are plain columns without foreign keys, so they may hold values that match no
            // profile or report. Message and Exception are CLOBs and so are not capped at 2000
            // characters.
            migrationBuilder.CreateTable(
                name: "Logs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    TimeStamp = table.Column<DateTime>(type: "TIMESTAMP(7)", nullable: true),
                    ApplicationType = table.Column<string>(type: "NVARCHAR2(250)", maxLength: 250, nullable: true),
                    ErrorType = table.Column<string>(type: "NVARCHAR2(50)", maxLength: 50, nullable: true),
                    Version = table.Column<string>(type: "NVARCHAR2(50)", maxLength: 50, nullable: true),
                    Process = table.Column<string>(type: "NVARCHAR2(50)", maxLength: 50, nullable: true),
                    MemoryUsage = table.Column<int>(type: "NUMBER(10)", nullable: true),
                    AvailableMemory = table.Column<int>(type: "NUMBER(10)", nullable: true),
                    UserId = table.Column<string>(type: "NVARCHAR2(450)", nullable: true),
                    ErrorId = table.Column<int>(type: "NUMBER(10)", nullable: true),
                    ConnectionProfileID = table.Column<int>(type: "NUMBER(10)", nullable: true),
                    ViewId = table.Column<string>(type: "NVARCHAR2(250)", maxLength: 250, nullable: true),
                    Message = table.Column<string>(type: "CLOB", nullable: true),
                    Exception = table.Column<string>(type: "CLOB", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_Logs", x => x.Id);
                    // No onDelete is given, so EF Core's default NoAction applies: the database
                    // refuses to delete a user who still has log rows.
                    table.ForeignKey(
                        name: "FK_Logs_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id");
                });

            // Private connection data per user: ConnectionProfileId is required, UserId is
            // optional, and Data is a CLOB.
            migrationBuilder.CreateTable(
                name: "ConnectionPrivate",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    ConnectionProfileId = table.Column<int>(type: "NUMBER(10)", nullable: false),
                    UserId = table.Column<string>(type: "NVARCHAR2(450)", nullable: true),
                    Data = table.Column<string>(type: "CLOB", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ConnectionPrivate", x => x.Id);
                    // NoAction on the user side: a user with private connection rows cannot be
                    // deleted while those rows remain.
                    table.ForeignKey(
                        name: "FK_ConnectionPrivate_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id");
                    // Cascade on the profile side: deleting a connection profile deletes its
                    // private rows.
                    table.ForeignKey(
                        name: "FK_ConnectionPrivate_ConnectionProfiles_ConnectionProfileId",
                        column: x => x.ConnectionProfileId,
                        principalTable: "ConnectionProfiles",
                        principalColumn: "ConnectionProfileId",
                        onDelete: ReferentialAction.Cascade);
                });

            // Join table that assigns defined fields to users; both columns are required and
            // together form the primary key.
            migrationBuilder.CreateTable(
                name: "UserDefinedFields",
                columns: table => new
                {
                    DefinedFieldId = table.Column<int>(type: "NUMBER(10)", nullable: false),
                    UserId = table.Column<string>(type: "NVARCHAR2(450)", nullable: false)
                },
                constraints: table =>
                {
                    // DefinedFieldId leads the key and so covers lookups on that foreign key; only
                    // UserId gets its own index later.
                    table.PrimaryKey("PK_UserDefinedFields", x => new { x.DefinedFieldId, x.UserId });
                    // Deleting either the user or the defined field removes the assignment,
                    // because both keys cascade.
                    table.ForeignKey(
                        name: "FK_UserDefinedFields_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    table.ForeignKey(
                        name: "FK_UserDefinedFields_DefinedFields_DefinedFieldId",
                        column: x => x.DefinedFieldId,
                        principalTable: "DefinedFields",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // View roles link a report view, a role, a connection profile and a report type, with
            // an optional integer Expiration. ConnectionProfileId is required, while ViewId and
            // RoleId are nullable.
            migrationBuilder.CreateTable(
                name: "AspNetViewRoles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    ViewId = table.Column<string>(type: "NVARCHAR2(450)", nullable: true),
                    RoleId = table.Column<string>(type: "NVARCHAR2(450)", nullable: true),
                    ConnectionProfileId = table.Column<int>(type: "NUMBER(10)", nullable: false),
                    ReportType = table.Column<string>(type: "NVARCHAR2(450)", nullable: true),
                    Expiration = table.Column<int>(type: "NUMBER(10)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_AspNetViewRoles", x => x.Id);
                    // NoAction: a role still named by a view role cannot be deleted.
                    table.ForeignKey(
                        name: "FK_AspNetViewRoles_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id");
                    // Cascade that chains into DataStorage. Deleting connection profile 5 removes
                    // every view role pointing at it, say view role 12. The DataStorage foreign
                    // key then cascades and removes every stored output with ViewRolesId 12.
                    table.ForeignKey(
                        name: "FK_AspNetViewRoles_ConnectionProfiles_ConnectionProfileId",
                        column: x => x.ConnectionProfileId,
                        principalTable: "ConnectionProfiles",
                        principalColumn: "ConnectionProfileId",
                        onDelete: ReferentialAction.Cascade);
                    // NoAction: a report cannot be deleted while view roles still reference its
                    // ViewId.
                    table.ForeignKey(
                        name: "FK_AspNetViewRoles_Reports_ViewId",
                        column: x => x.ViewId,
                        principalTable: "Reports",
                        principalColumn: "ViewId");
                });

            // Execution rows record start, end and failure times as nullable timestamps.
            // ReportScheduleId is nullable, so a row may exist without a schedule.
            migrationBuilder.CreateTable(
                name: "ReportsSchedulesExecutions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "NUMBER(10)", nullable: false)
                        .Annotation("Oracle:Identity", "START WITH 1 INCREMENT BY 1"),
                    ReportScheduleId = table.Column<int>(type: "NUMBER(10)", nullable: true),
                    ExecutionStartedAt = table.Column<DateTime>(type: "TIMESTAMP(7)", nullable: true),
                    ExecutionEndedAt = table.Column<DateTime>(type: "TIMESTAMP(7)", nullable: true),
                    ExecutionFailedAt = table.Column<DateTime>(type: "TIMESTAMP(7)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ReportsSchedulesExecutions", x => x.Id);
                    // NoAction: a schedule with recorded executions cannot be deleted until those
                    // rows are removed or unlinked.
                    table.ForeignKey(
                        name: "FK_ReportsSchedulesExecutions_ReportsSchedules_ReportScheduleId",
                        column: x => x.ReportScheduleId,
                        principalTable: "ReportsSchedules",
                        principalColumn: "Id");
                });

            // Stored report output is created last because it references AspNetViewRoles, Reports,
            // AspNetUsers and AspNetRoles. Id defaults to SYS_GUID(). CreationDate and ViewRolesId
            // are required, while Output and Parameters are BLOBs and LastUsed is nullable.
            migrationBuilder.CreateTable(
                name: "DataStorage",
                columns: table => new
                {
                    Id = table.Column<string>(type: "NVARCHAR2(450)", nullable: false, defaultValueSql: "SYS_GUID()"),
                    ReportType = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    ExportFileType = table.Column<string>(type: "NVARCHAR2(50)", maxLength: 50, nullable: true),
                    CreationDate = table.Column<DateTime>(type: "TIMESTAMP(7)", nullable: false),
                    ReportViewId = table.Column<string>(type: "NVARCHAR2(450)", nullable: true),
                    UserId = table.Column<string>(type: "NVARCHAR2(450)", nullable: true),
                    RoleId = table.Column<string>(type: "NVARCHAR2(450)", nullable: true),
                    ViewRolesId = table.Column<int>(type: "NUMBER(10)", nullable: false),
                    Output = table.Column<byte[]>(type: "BLOB", nullable: true),
                    Parameters = table.Column<byte[]>(type: "BLOB", nullable: true),
                    ShortURL = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    StampHash = table.Column<string>(type: "NVARCHAR2(2000)", nullable: true),
                    LastUsed = table.Column<DateTime>(type: "TIMESTAMP(7)", nullable: true)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_DataStorage", x => x.Id);
                    // NoAction: a role with stored outputs cannot be deleted first.
                    table.ForeignKey(
                        name: "FK_DataStorage_AspNetRoles_RoleId",
                        column: x => x.RoleId,
                        principalTable: "AspNetRoles",
                        principalColumn: "Id");
                    // NoAction: a user with stored outputs cannot be deleted first.
                    table.ForeignKey(
                        name: "FK_DataStorage_AspNetUsers_UserId",
                        column: x => x.UserId,
                        principalTable: "AspNetUsers",
                        principalColumn: "Id");
                    // The only cascading key on this table: removing a view role removes every
                    // output stored under it.
                    table.ForeignKey(
                        name: "FK_DataStorage_AspNetViewRoles_ViewRolesId",
                        column: x => x.ViewRolesId,
                        principalTable: "AspNetViewRoles",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // NoAction: a report with stored outputs blocks its own deletion.
                    table.ForeignKey(
                        name: "FK_DataStorage_Reports_ReportViewId",
                        column: x => x.ReportViewId,
                        principalTable: "Reports",
                        principalColumn: "ViewId");
                });

            // Index creation starts once all tables exist. The filter limits uniqueness to rows
            // that have a Name, so two keys with the same name are rejected while any number may
            // leave Name null.
            migrationBuilder.CreateIndex(
                name: "IX_APIKeys_Name",
                table: "APIKeys",
                column: "Name",
                unique: true,
                filter: "\"Name\" IS NOT NULL");

            // Index on the role claims foreign key column; this table has no composite key that
            // could cover RoleId.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetRoleClaims_RoleId",
                table: "AspNetRoleClaims",
                column: "RoleId");

            // One role per normalized name; roles whose NormalizedName is null are exempt.
            migrationBuilder.CreateIndex(
                name: "RoleNameIndex",
                table: "AspNetRoles",
                column: "NormalizedName",
                unique: true,
                filter: "\"NormalizedName\" IS NOT NULL");

            // Index on the user claims foreign key, which the surrogate Id key does not cover.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserClaims_UserId",
                table: "AspNetUserClaims",
                column: "UserId");

            // UserId is not part of the logins key, so it needs its own index.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserLogins_UserId",
                table: "AspNetUserLogins",
                column: "UserId");

            // RoleId is second in the user-role key, so it gets a separate index.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetUserRoles_RoleId",
                table: "AspNetUserRoles",
                column: "RoleId");

            // Not unique: several users may share a normalized email, unlike the user name index
            // below.
            migrationBuilder.CreateIndex(
                name: "EmailIndex",
                table: "AspNetUsers",
                column: "NormalizedEmail");

            // Normalized user names must be unique whenever they are present.
            migrationBuilder.CreateIndex(
                name: "UserNameIndex",
                table: "AspNetUsers",
                column: "NormalizedUserName",
                unique: true,
                filter: "\"NormalizedUserName\" IS NOT NULL");

            // View roles get single-column indexes on ConnectionProfileId and RoleId. ViewId gets
            // none because it leads the composite unique index below.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetViewRoles_ConnectionProfileId",
                table: "AspNetViewRoles",
                column: "ConnectionProfileId");

            migrationBuilder.CreateIndex(
                name: "IX_AspNetViewRoles_RoleId",
                table: "AspNetViewRoles",
                column: "RoleId");

            // Uniqueness applies only when ViewId, RoleId and ReportType are all set.
            // ConnectionProfileId is non-nullable, so it needs no condition. Two rows with view A,
            // role R, profile 5 and type X clash. If either row has a null RoleId, the rule does
            // not apply to it.
            migrationBuilder.CreateIndex(
                name: "IX_AspNetViewRoles_ViewId_RoleId_ConnectionProfileId_ReportType",
                table: "AspNetViewRoles",
                columns: new[] { "ViewId", "RoleId", "ConnectionProfileId", "ReportType" },
                unique: true,
                filter: "\"ViewId\" IS NOT NULL AND \"RoleId\" IS NOT NULL AND \"ReportType\" IS NOT NULL");

            // Both foreign key columns of the private connection table get their own index.
            migrationBuilder.CreateIndex(
                name: "IX_ConnectionPrivate_ConnectionProfileId",
                table: "ConnectionPrivate",
                column: "ConnectionProfileId");

            migrationBuilder.CreateIndex(
                name: "IX_ConnectionPrivate_UserId",
                table: "ConnectionPrivate",
                column: "UserId");

            // The filter skips rows that lack a RoleId or a UserId, so the profile, role and user
            // triple is unique only among rows that carry both. ConnectionProfileId is
            // non-nullable and needs no condition.
            migrationBuilder.CreateIndex(
                name: "IX_ConnectionProfilesRoles_ConnectionProfileId_RoleId_UserId",
                table: "ConnectionProfilesRoles",
                columns: new[] { "ConnectionProfileId", "RoleId", "UserId" },
                unique: true,
                filter: "\"RoleId\" IS NOT NULL AND \"UserId\" IS NOT NULL");

            // DataStorage gets one index for each of its four foreign keys: ReportViewId, RoleId,
            // UserId and ViewRolesId.
            migrationBuilder.CreateIndex(
                name: "IX_DataStorage_ReportViewId",
                table: "DataStorage",
                column: "ReportViewId");

            migrationBuilder.CreateIndex(
                name: "IX_DataStorage_RoleId",
                table: "DataStorage",
                column: "RoleId");

            migrationBuilder.CreateIndex(
                name: "IX_DataStorage_UserId",
                table: "DataStorage",
                column: "UserId");

            migrationBuilder.CreateIndex(
                name: "IX_DataStorage_ViewRolesId",
                table: "DataStorage",
                column: "ViewRolesId");

            // Each defined field name may appear once when set.
            migrationBuilder.CreateIndex(
                name: "IX_DefinedFields_Name",
                table: "DefinedFields",
                column: "Name",
                unique: true,
                filter: "\"Name\" IS NOT NULL");

            // QueryIdentifier has its own unique index, separate from Name, so the two are checked
            // independently.
            migrationBuilder.CreateIndex(
                name: "IX_DefinedFields_QueryIdentifier",
                table: "DefinedFields",
                column: "QueryIdentifier",
                unique: true,
                filter: "\"QueryIdentifier\" IS NOT NULL");

            // Index on the log table's user foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_Logs_UserId",
                table: "Logs",
                column: "UserId");

            // Index on the executions' schedule foreign key.
            migrationBuilder.CreateIndex(
                name: "IX_ReportsSchedulesExecutions_ReportScheduleId",
                table: "ReportsSchedulesExecutions",
                column: "ReportScheduleId");

            // UserId index for the field assignment table; DefinedFieldId is already covered by
            // the primary key.
            migrationBuilder.CreateIndex(
                name: "IX_UserDefinedFields_UserId",
                table: "UserDefinedFields",
                column: "UserId");
        }
    }
}
