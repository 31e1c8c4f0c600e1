/*
 * Builds a PostgreSQL schema for a computer-based testing system in one migration step: exams with
 * questions and options, per-student exam sessions with answers, per-session question order and
 * webcam captures, users tied to centers and devices, and separate subscription, payment, audit
 * and settings tables. Up creates the tables in dependency order, so that each foreign key's
 * target already exists: tables without foreign keys first, then users, then tables that point at
 * exams and users, then sessions and their children. It then seeds one administrator row, adds the
 * indexes, and creates four tables holding only an Id. Down drops all twenty-three tables that Up
 * creates, children before the tables they reference, so no drop is blocked by a foreign key that
 * still points at it.
 */
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace CBT.Data.Migrations
{
    /// <inheritdoc />
    public partial class AddExamSessionQuestionAssignments : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Declares no foreign keys, so it can be created before everything else. Id is an
            // identity column of the "by default" kind: PostgreSQL generates a value when an
            // insert leaves Id out, but still accepts an explicit one. Most columns are nullable;
            // only Id, PlanId, Status and CreatedAt are required.
            migrationBuilder.CreateTable(
                name: "account_subscriptions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    AccountId = table.Column<string>(type: "text", nullable: true),
                    Name = table.Column<string>(type: "text", nullable: true),
                    Email = table.Column<string>(type: "text", nullable: true),
                    PlanId = table.Column<int>(type: "integer", nullable: false),
                    PlanName = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: false),
                    EndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    InstitutionName = table.Column<string>(type: "text", nullable: true),
                    InstitutionAddress = table.Column<string>(type: "text", nullable: true),
                    CenterLevel = table.Column<string>(type: "text", nullable: true),
                    UserRegistrationDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    LastPaymentAmount = table.Column<decimal>(type: "numeric", nullable: true),
                    LastPaymentDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    NextBillingDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    PaymentMethod = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Every table here gets a surrogate integer key named PK_ plus the table name.
                    // Renaming a table later does not rename this constraint, so a later migration
                    // that touches it must use this exact name.
                    table.PrimaryKey("PK_account_subscriptions", x => x.Id);
                });

            // UserId, SubscriptionAccountId and SubscriptionPlanId are plain integers with no
            // foreign key. A row can name a user or plan that never existed or was deleted, and
            // deleting that user leaves the row in place. CurrentCount and AttemptedCount are
            // required while MaxCount may be null, so readers must handle a missing limit.
            migrationBuilder.CreateTable(
                name: "audit_logs",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    EventType = table.Column<string>(type: "text", nullable: false),
                    Severity = table.Column<string>(type: "text", nullable: false),
                    Message = table.Column<string>(type: "text", nullable: false),
                    UserId = table.Column<int>(type: "integer", nullable: true),
                    UserRole = table.Column<string>(type: "text", nullable: true),
                    SubscriptionAccountId = table.Column<int>(type: "integer", nullable: true),
                    SubscriptionPlanId = table.Column<int>(type: "integer", nullable: true),
                    CurrentCount = table.Column<int>(type: "integer", nullable: false),
                    MaxCount = table.Column<int>(type: "integer", nullable: true),
                    AttemptedCount = table.Column<int>(type: "integer", nullable: false),
                    AdditionalData = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // No index is declared on this table besides the primary key, so filtering by
                    // EventType, UserId or CreatedAt scans the whole table.
                    table.PrimaryKey("PK_audit_logs", x => x.Id);
                });

            // Must exist before users, whose CenterId foreign key points here. Code gets a unique
            // index further down; Name does not, so two centers may share a name but not a code.
            migrationBuilder.CreateTable(
                name: "centers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Code = table.Column<string>(type: "text", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Deleting a center does not delete its users: the users foreign key uses
                    // SetNull, so those users keep their rows with CenterId cleared.
                    table.PrimaryKey("PK_centers", x => x.Id);
                });

            // Exams must be created before questions, exam_schedules, accreditations and
            // exam_sessions, which all reference it with cascading deletes. ExamMode is stored as
            // an integer, so reordering or renumbering whatever enum feeds it silently changes the
            // meaning of existing rows. CreatedBy is a bare integer with no foreign key to users.
            migrationBuilder.CreateTable(
                name: "exams",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Title = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Instructions = table.Column<string>(type: "text", nullable: true),
                    DurationMinutes = table.Column<int>(type: "integer", nullable: false),
                    PassingScore = table.Column<int>(type: "integer", nullable: false),
                    TotalMarks = table.Column<int>(type: "integer", nullable: false),
                    QuestionsToDisplay = table.Column<int>(type: "integer", nullable: false),
                    ExamMode = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    ShuffleQuestions = table.Column<bool>(type: "boolean", nullable: false),
                    ShuffleOptions = table.Column<bool>(type: "boolean", nullable: false),
                    ShowResults = table.Column<bool>(type: "boolean", nullable: false),
                    AllowCandidateCorrections = table.Column<bool>(type: "boolean", nullable: false),
                    RequiresAccreditation = table.Column<bool>(type: "boolean", nullable: false),
                    ScheduleStartDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ScheduleEndDate = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    AllowedClasses = table.Column<string>(type: "text", nullable: true),
                    CreatedBy = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Deleting one exam row cascades through questions, sessions, schedules and
                    // accreditations. Through questions and sessions it reaches options, answers,
                    // per-session question rows and webcam snapshots too, so a single delete here
                    // can remove a large amount of history.
                    table.PrimaryKey("PK_exams", x => x.Id);
                });

            // A standalone record with no foreign keys; PaymentId is just an integer.
            // PaymentReference is required and has no unique index, so the same reference can be
            // stored twice. Amount uses numeric without precision or scale, which PostgreSQL
            // stores exactly at whatever precision the value carries.
            migrationBuilder.CreateTable(
                name: "payment_histories",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    PaymentId = table.Column<int>(type: "integer", nullable: false),
                    PaymentReference = table.Column<string>(type: "text", nullable: false),
                    GatewayReference = table.Column<string>(type: "text", nullable: true),
                    Amount = table.Column<decimal>(type: "numeric", nullable: false),
                    Currency = table.Column<string>(type: "text", nullable: true),
                    PaymentMethod = table.Column<string>(type: "text", nullable: true),
                    PaymentGateway = table.Column<string>(type: "text", nullable: true),
                    Status = table.Column<string>(type: "text", nullable: true),
                    PaidAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    PlanName = table.Column<string>(type: "text", nullable: true),
                    PlanSlug = table.Column<string>(type: "text", nullable: true),
                    SyncedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // SyncedAt is required while PaidAt is nullable, so a row can record that it
                    // was written without recording when payment happened.
                    table.PrimaryKey("PK_payment_histories", x => x.Id);
                });

            // Name has a unique index further down, so inserting a second package with an existing
            // name fails. PostgreSQL compares text case-sensitively, so "Basic" and "basic" would
            // both be accepted. MaxExams and MaxStudents are nullable, and callers must decide
            // what a null limit means.
            migrationBuilder.CreateTable(
                name: "subscription_packages",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Name = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    Price = table.Column<decimal>(type: "numeric", nullable: false),
                    DurationDays = table.Column<int>(type: "integer", nullable: false),
                    Features = table.Column<string>(type: "text", nullable: true),
                    MaxExams = table.Column<int>(type: "integer", nullable: true),
                    MaxStudents = table.Column<int>(type: "integer", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Unlike most tables here, ModifiedAt is required, so every insert must supply
                    // it rather than leave it null until the first update.
                    table.PrimaryKey("PK_subscription_packages", x => x.Id);
                });

            // Holds key/value settings. SettingKey is unique through an index declared further
            // down, so writers must update an existing key, not insert it again. SettingValue is
            // free text and DataType is a separate required string, so parsing the value is left
            // to code that reads both. ModifiedBy is an integer with no foreign key.
            migrationBuilder.CreateTable(
                name: "system_settings",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    SettingKey = table.Column<string>(type: "text", nullable: false),
                    SettingValue = table.Column<string>(type: "text", nullable: true),
                    Category = table.Column<string>(type: "text", nullable: false),
                    Description = table.Column<string>(type: "text", nullable: true),
                    DataType = table.Column<string>(type: "text", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedBy = table.Column<int>(type: "integer", nullable: true)
                },
                constraints: table =>
                {
                    // SettingKey is the natural key; Id is a surrogate only.
                    table.PrimaryKey("PK_system_settings", x => x.Id);
                });

            // Created after centers because of the CenterId foreign key, and before every table
            // that references a user. Role is stored as an integer, and the seeded administrator
            // row depends on its numbering. PostgreSQL does not advance the identity sequence when
            // InsertData writes an explicit Id, so the sequence options on Id decide whether the
            // first generated user Id clashes with the seeded row.
            migrationBuilder.CreateTable(
                name: "users",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:IdentitySequenceOptions", "'2', '1', '', '', 'False', '1'")
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    Username = table.Column<string>(type: "text", nullable: false),
                    PasswordHash = table.Column<string>(type: "text", nullable: false),
                    FullName = table.Column<string>(type: "text", nullable: false),
                    Email = table.Column<string>(type: "text", nullable: false),
                    RegistrationNumber = table.Column<string>(type: "text", nullable: true),
                    Phone = table.Column<string>(type: "text", nullable: true),
                    ClassName = table.Column<string>(type: "text", nullable: true),
                    SeatNumber = table.Column<string>(type: "text", nullable: true),
                    Role = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CenterId = table.Column<int>(type: "integer", nullable: true),
                    ProfilePictureUrl = table.Column<string>(type: "text", nullable: true),
                    LastLogin = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Username gets a unique index further down; Email, though required, does not,
                    // so two accounts may share an email address.
                    table.PrimaryKey("PK_users", x => x.Id);
                    // SetNull needs CenterId to be nullable, which it is; making that column
                    // required would make this rule fail on every delete of a center that has
                    // users.
                    table.ForeignKey(
                        name: "FK_users_centers_CenterId",
                        column: x => x.CenterId,
                        principalTable: "centers",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // Holds only an exam link and an active flag. More than one schedule per exam is
            // possible because ExamId has a plain, non-unique index.
            migrationBuilder.CreateTable(
                name: "exam_schedules",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ExamId = table.Column<int>(type: "integer", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false)
                },
                constraints: table =>
                {
                    // Cascade on ExamId means schedules vanish with their exam; nothing else
                    // references this table.
                    table.PrimaryKey("PK_exam_schedules", x => x.Id);
                    // Must run after exams exists, which the creation order guarantees.
                    table.ForeignKey(
                        name: "FK_exam_schedules_exams_ExamId",
                        column: x => x.ExamId,
                        principalTable: "exams",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Questions belong to exactly one exam. OrderIndex has no unique constraint per exam,
            // so duplicate or missing positions are not caught by the database. Type is an integer
            // enum and Marks is a required integer, so any total computed from it is whole marks
            // only.
            migrationBuilder.CreateTable(
                name: "questions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ExamId = table.Column<int>(type: "integer", nullable: false),
                    QuestionText = table.Column<string>(type: "text", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    Marks = table.Column<int>(type: "integer", nullable: false),
                    OrderIndex = table.Column<int>(type: "integer", nullable: false),
                    ImageUrl = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Three tables reference question Ids: question_options, answers and
                    // exam_session_questions, all with cascading deletes.
                    table.PrimaryKey("PK_questions", x => x.Id);
                    // Deleting an exam removes its questions, and each question's options, answers
                    // and session rows go with it.
                    table.ForeignKey(
                        name: "FK_questions_exams_ExamId",
                        column: x => x.ExamId,
                        principalTable: "exams",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Links a student to an exam. No unique index covers (ExamId, StudentId), so the
            // database allows several accreditation rows for the same pair, and readers must pick
            // one. VerifiedBy is an integer without a foreign key, unlike StudentId.
            migrationBuilder.CreateTable(
                name: "accreditations",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ExamId = table.Column<int>(type: "integer", nullable: false),
                    StudentId = table.Column<int>(type: "integer", nullable: false),
                    IsAccredited = table.Column<bool>(type: "boolean", nullable: false),
                    VerifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    VerifiedBy = table.Column<int>(type: "integer", nullable: true),
                    Notes = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Both foreign keys cascade, so removing either the exam or the student
                    // deletes the row.
                    table.PrimaryKey("PK_accreditations", x => x.Id);
                    // Only ExamId and StudentId are constrained; VerifiedBy is not.
                    table.ForeignKey(
                        name: "FK_accreditations_exams_ExamId",
                        column: x => x.ExamId,
                        principalTable: "exams",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // This is a cascade to users, so deleting a student also erases their
                    // accreditation records.
                    table.ForeignKey(
                        name: "FK_accreditations_users_StudentId",
                        column: x => x.StudentId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Stores one required text field per row; the column is text, not bytea, so any binary
            // payload must be text-encoded before storing. Type is an integer enum, and nothing
            // stops several active rows of the same type for one user.
            migrationBuilder.CreateTable(
                name: "biometric_data",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    UserId = table.Column<int>(type: "integer", nullable: false),
                    Type = table.Column<int>(type: "integer", nullable: false),
                    BiometricDataEncrypted = table.Column<string>(type: "text", nullable: false),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // Rows are owned by a user and have no other dependants.
                    table.PrimaryKey("PK_biometric_data", x => x.Id);
                    // Cascade means deleting the user deletes all of their stored biometric rows
                    // too.
                    table.ForeignKey(
                        name: "FK_biometric_data_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Registers client machines. DeviceId is the external identifier and is unique through
            // an index created later, while Id is the key other tables use. UserId is optional, so
            // a device can exist without an assigned user.
            migrationBuilder.CreateTable(
                name: "devices",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    DeviceId = table.Column<string>(type: "text", nullable: false),
                    MachineName = table.Column<string>(type: "text", nullable: false),
                    IPAddress = table.Column<string>(type: "text", nullable: false),
                    SeatNumber = table.Column<string>(type: "text", nullable: true),
                    UserId = table.Column<int>(type: "integer", nullable: true),
                    IsActive = table.Column<bool>(type: "boolean", nullable: false),
                    RegisteredAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    LastSeen = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ModifiedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true)
                },
                constraints: table =>
                {
                    // exam_sessions.DeviceId points at this Id, not at the DeviceId text column.
                    table.PrimaryKey("PK_devices", x => x.Id);
                    // SetNull keeps the device row when its user is deleted, clearing only the
                    // assignment.
                    table.ForeignKey(
                        name: "FK_devices_users_UserId",
                        column: x => x.UserId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                });

            // RecipientId is required and cascades, so deleting a user also removes the history of
            // messages sent to them. RecipientPhone is copied into the row, which lets a message
            // keep the number it was sent to even if the user's Phone changes. Status is an
            // integer enum.
            migrationBuilder.CreateTable(
                name: "sms_notifications",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    RecipientId = table.Column<int>(type: "integer", nullable: false),
                    RecipientPhone = table.Column<string>(type: "text", nullable: false),
                    Message = table.Column<string>(type: "text", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SentAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    Provider = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // No index exists on Status or CreatedAt, so finding pending messages scans
                    // the table.
                    table.PrimaryKey("PK_sms_notifications", x => x.Id);
                    // Cascade from users; this table has no dependants.
                    table.ForeignKey(
                        name: "FK_sms_notifications_users_RecipientId",
                        column: x => x.RecipientId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // IsCorrect is a per-option flag with no constraint on how many options of one
            // question are marked correct, so zero or several correct options are both storable.
            // OrderIndex is the default display order.
            migrationBuilder.CreateTable(
                name: "question_options",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    QuestionId = table.Column<int>(type: "integer", nullable: false),
                    OptionText = table.Column<string>(type: "text", nullable: false),
                    IsCorrect = table.Column<bool>(type: "boolean", nullable: false),
                    OrderIndex = table.Column<int>(type: "integer", nullable: false),
                    ImageUrl = table.Column<string>(type: "text", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // answers.SelectedOptionId references this key with SetNull, so deleting an
                    // option keeps the answer row but clears its choice.
                    table.PrimaryKey("PK_question_options", x => x.Id);
                    // Cascade: options go with their question, which in turn goes with its exam.
                    table.ForeignKey(
                        name: "FK_question_options_questions_QuestionId",
                        column: x => x.QuestionId,
                        principalTable: "questions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // One row per attempt by a student at an exam. No unique index on (ExamId, StudentId),
            // so repeated attempts are all kept. TotalMarks, Score and Percentage are nullable
            // until results exist, while IsPassed is required and holds a value even before
            // scoring. DeviceId is nullable so the session survives removal of its device.
            migrationBuilder.CreateTable(
                name: "exam_sessions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ExamId = table.Column<int>(type: "integer", nullable: false),
                    StudentId = table.Column<int>(type: "integer", nullable: false),
                    Status = table.Column<int>(type: "integer", nullable: false),
                    StartTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    EndTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    SubmittedTime = table.Column<DateTime>(type: "timestamp with time zone", nullable: true),
                    ClientIpAddress = table.Column<string>(type: "text", nullable: true),
                    ClientMachineName = table.Column<string>(type: "text", nullable: true),
                    TotalMarks = table.Column<int>(type: "integer", nullable: true),
                    Score = table.Column<int>(type: "integer", nullable: true),
                    Percentage = table.Column<decimal>(type: "numeric", nullable: true),
                    IsPassed = table.Column<bool>(type: "boolean", nullable: false),
                    TimeSpentMinutes = table.Column<int>(type: "integer", nullable: true),
                    DeviceId = table.Column<int>(type: "integer", nullable: true),
                    CreatedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // Created after devices, exams and users because it points at all three;
                    // answers, exam_session_questions and webcam_snapshots come after it.
                    table.PrimaryKey("PK_exam_sessions", x => x.Id);
                    // SetNull on DeviceId: deleting a device clears the link but keeps the session
                    // and its results.
                    table.ForeignKey(
                        name: "FK_exam_sessions_devices_DeviceId",
                        column: x => x.DeviceId,
                        principalTable: "devices",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // Cascade on ExamId: deleting an exam deletes every attempt at it along with
                    // their answers and snapshots.
                    table.ForeignKey(
                        name: "FK_exam_sessions_exams_ExamId",
                        column: x => x.ExamId,
                        principalTable: "exams",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade on StudentId: deleting a user deletes their sessions and everything
                    // hanging off them.
                    table.ForeignKey(
                        name: "FK_exam_sessions_users_StudentId",
                        column: x => x.StudentId,
                        principalTable: "users",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Answers reference a session, a question and, optionally, a chosen option. The
            // database does not check that the option belongs to the question or that the question
            // belongs to the session's exam. No unique key covers (ExamSessionId, QuestionId), so
            // re-answering inserts another row unless application code updates the existing one.
            migrationBuilder.CreateTable(
                name: "answers",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ExamSessionId = table.Column<int>(type: "integer", nullable: false),
                    QuestionId = table.Column<int>(type: "integer", nullable: false),
                    SelectedOptionId = table.Column<int>(type: "integer", nullable: true),
                    TextAnswer = table.Column<string>(type: "text", nullable: true),
                    IsCorrect = table.Column<bool>(type: "boolean", nullable: false),
                    MarksObtained = table.Column<int>(type: "integer", nullable: false),
                    AnsweredAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false)
                },
                constraints: table =>
                {
                    // This table has three foreign keys; only SelectedOptionId uses SetNull, the
                    // other two cascade.
                    table.PrimaryKey("PK_answers", x => x.Id);
                    // Cascade from exam_sessions: answers go with their session.
                    table.ForeignKey(
                        name: "FK_answers_exam_sessions_ExamSessionId",
                        column: x => x.ExamSessionId,
                        principalTable: "exam_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // SelectedOptionId is nullable, which SetNull requires; a text answer or an
                    // unanswered question also leaves it null.
                    table.ForeignKey(
                        name: "FK_answers_question_options_SelectedOptionId",
                        column: x => x.SelectedOptionId,
                        principalTable: "question_options",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.SetNull);
                    // A question deleted on its own, without deleting its exam, also removes every
                    // answer given to it.
                    table.ForeignKey(
                        name: "FK_answers_questions_QuestionId",
                        column: x => x.QuestionId,
                        principalTable: "questions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Fixes, per session, which questions appear and in what order. OptionOrderJson is
            // free text with no shape enforced by the database, and null is allowed, so readers
            // must fall back to another order when it is missing. No unique constraint stops the
            // same question or the same OrderIndex appearing twice in one session.
            migrationBuilder.CreateTable(
                name: "exam_session_questions",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ExamSessionId = table.Column<int>(type: "integer", nullable: false),
                    QuestionId = table.Column<int>(type: "integer", nullable: false),
                    OrderIndex = table.Column<int>(type: "integer", nullable: false),
                    OptionOrderJson = table.Column<string>(type: "text", nullable: true)
                },
                constraints: table =>
                {
                    // Both parent tables must exist first, which is why this comes after
                    // exam_sessions and questions.
                    table.PrimaryKey("PK_exam_session_questions", x => x.Id);
                    // Cascade from exam_sessions: a session's assigned questions are deleted with
                    // it.
                    table.ForeignKey(
                        name: "FK_exam_session_questions_exam_sessions_ExamSessionId",
                        column: x => x.ExamSessionId,
                        principalTable: "exam_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // Cascade from questions as well, so deleting a question takes it out of every
                    // session that had it assigned.
                    table.ForeignKey(
                        name: "FK_exam_session_questions_questions_QuestionId",
                        column: x => x.QuestionId,
                        principalTable: "questions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // ImageUrl is required text holding a reference, not the image bytes. SequenceNumber
            // has no unique constraint per session, so ordering by it can meet ties.
            migrationBuilder.CreateTable(
                name: "webcam_snapshots",
                columns: table => new
                {
                    Id = table.Column<int>(type: "integer", nullable: false)
                        .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn),
                    ExamSessionId = table.Column<int>(type: "integer", nullable: false),
                    ImageUrl = table.Column<string>(type: "text", nullable: false),
                    CapturedAt = table.Column<DateTime>(type: "timestamp with time zone", nullable: false),
                    SequenceNumber = table.Column<int>(type: "integer", nullable: false)
                },
                constraints: table =>
                {
                    // Only exam_sessions references are kept; the table has no dependants.
                    table.PrimaryKey("PK_webcam_snapshots", x => x.Id);
                    // Cascade: snapshots are deleted with their session.
                    table.ForeignKey(
                        name: "FK_webcam_snapshots_exam_sessions_ExamSessionId",
                        column: x => x.ExamSessionId,
                        principalTable: "exam_sessions",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Seeds the single administrator account with an explicit Id of 1, so there is a login
            // from the first run. The password is stored only as a precomputed hash string, so the
            // seed needs no hashing at migration time, and whatever verifies logins must use the
            // same scheme or this account cannot sign in. CreatedAt uses DateTimeKind.Utc, as
            // Npgsql's timestamptz mapping requires for writes.
            migrationBuilder.InsertData(
                table: "users",
                columns: new[] { "Id", "CenterId", "ClassName", "CreatedAt", "Email", "FullName", "IsActive", "LastLogin", "ModifiedAt", "PasswordHash", "Phone", "ProfilePictureUrl", "RegistrationNumber", "Role", "SeatNumber", "Username" },
                values: new object[] { 1, null, null, new DateTime(2026, 1, 1, 0, 0, 0, 0, DateTimeKind.Utc), "admin@cbt.local", "Administrator", true, null, null, "6G94qKPK8LYNjnTllCqm2G3BUM08AzOK7yW30tfjrMc=", null, null, null, 1, null, "admin" });

            // Indexes are created after all tables and the seed row. Each foreign key column gets
            // a plain index here because PostgreSQL does not create one automatically, and
            // cascades and joins on these columns would otherwise scan the child table.
            migrationBuilder.CreateIndex(
                name: "IX_accreditations_ExamId",
                table: "accreditations",
                column: "ExamId");

            // Supports both the cascade from users and lookups of a student's accreditations.
            migrationBuilder.CreateIndex(
                name: "IX_accreditations_StudentId",
                table: "accreditations",
                column: "StudentId");

            // Lets a session's answers be read and cascaded without a full scan.
            migrationBuilder.CreateIndex(
                name: "IX_answers_ExamSessionId",
                table: "answers",
                column: "ExamSessionId");

            // Index backing the cascade from questions to answers.
            migrationBuilder.CreateIndex(
                name: "IX_answers_QuestionId",
                table: "answers",
                column: "QuestionId");

            // Index backing the SetNull rule from question_options.
            migrationBuilder.CreateIndex(
                name: "IX_answers_SelectedOptionId",
                table: "answers",
                column: "SelectedOptionId");

            // Index backing the cascade from users to biometric_data.
            migrationBuilder.CreateIndex(
                name: "IX_biometric_data_UserId",
                table: "biometric_data",
                column: "UserId");

            // Unique: a second center with an existing Code fails on insert. The comparison is
            // case-sensitive because it is a plain text column.
            migrationBuilder.CreateIndex(
                name: "IX_centers_Code",
                table: "centers",
                column: "Code",
                unique: true);

            // Unique on the external DeviceId, so registering the same machine twice fails instead
            // of creating a duplicate device row.
            migrationBuilder.CreateIndex(
                name: "IX_devices_DeviceId",
                table: "devices",
                column: "DeviceId",
                unique: true);

            // Non-unique: one user may have several devices.
            migrationBuilder.CreateIndex(
                name: "IX_devices_UserId",
                table: "devices",
                column: "UserId");

            // Non-unique, so an exam may have several schedule rows.
            migrationBuilder.CreateIndex(
                name: "IX_exam_schedules_ExamId",
                table: "exam_schedules",
                column: "ExamId");

            // Reading a session's question list in order filters on this column and then sorts by
            // OrderIndex, which is not part of the index.
            migrationBuilder.CreateIndex(
                name: "IX_exam_session_questions_ExamSessionId",
                table: "exam_session_questions",
                column: "ExamSessionId");

            // Backs the cascade from questions to exam_session_questions.
            migrationBuilder.CreateIndex(
                name: "IX_exam_session_questions_QuestionId",
                table: "exam_session_questions",
                column: "QuestionId");

            // Backs the SetNull rule from devices to exam_sessions.
            migrationBuilder.CreateIndex(
                name: "IX_exam_sessions_DeviceId",
                table: "exam_sessions",
                column: "DeviceId");

            // Used for listing all attempts at an exam and for its cascade.
            migrationBuilder.CreateIndex(
                name: "IX_exam_sessions_ExamId",
                table: "exam_sessions",
                column: "ExamId");

            // Used for listing a student's attempts and for the cascade from users.
            migrationBuilder.CreateIndex(
                name: "IX_exam_sessions_StudentId",
                table: "exam_sessions",
                column: "StudentId");

            // Backs loading a question's options and the cascade from questions.
            migrationBuilder.CreateIndex(
                name: "IX_question_options_QuestionId",
                table: "question_options",
                column: "QuestionId");

            // Backs loading an exam's questions and the cascade from exams.
            migrationBuilder.CreateIndex(
                name: "IX_questions_ExamId",
                table: "questions",
                column: "ExamId");

            // Backs the cascade from users to sms_notifications.
            migrationBuilder.CreateIndex(
                name: "IX_sms_notifications_RecipientId",
                table: "sms_notifications",
                column: "RecipientId");

            // Unique package name; see subscription_packages.
            migrationBuilder.CreateIndex(
                name: "IX_subscription_packages_Name",
                table: "subscription_packages",
                column: "Name",
                unique: true);

            // Unique setting key; duplicate inserts fail, so writers update instead.
            migrationBuilder.CreateIndex(
                name: "IX_system_settings_SettingKey",
                table: "system_settings",
                column: "SettingKey",
                unique: true);

            // Backs the SetNull rule from centers and listing a center's users.
            migrationBuilder.CreateIndex(
                name: "IX_users_CenterId",
                table: "users",
                column: "CenterId");

            // Unique username, checked case-sensitively, so "Admin" and "admin" are separate
            // accounts. The seeded row already holds one name.
            migrationBuilder.CreateIndex(
                name: "IX_users_Username",
                table: "users",
                column: "Username",
                unique: true);

            // Backs the cascade from exam_sessions to webcam_snapshots.
            migrationBuilder.CreateIndex(
                name: "IX_webcam_snapshots_ExamSessionId",
                table: "webcam_snapshots",
                column: "ExamSessionId");

            // Tables no entity maps yet; created so that Down, which drops them, undoes exactly what Up does
            foreach (var table in new[] { "client_settings", "connection_logs", "virtual_class_sessions", "virtual_class_participants" })
            {
                // Each table gets only an identity Id and a primary key whose name is built as PK_
                // plus the table name, matching the pattern of the tables above.
                migrationBuilder.CreateTable(
                    name: table,
                    columns: t => new
                    {
                        Id = t.Column<int>(type: "integer", nullable: false)
                            .Annotation("Npgsql:ValueGenerationStrategy", NpgsqlValueGenerationStrategy.IdentityByDefaultColumn)
                    },
                    constraints: t => t.PrimaryKey("PK_" + table, x => x.Id));
            }
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Tables with no incoming foreign keys are dropped first. Dropping a table also drops
            // its indexes and constraints, so no DropIndex calls are needed.
            migrationBuilder.DropTable(
                name: "audit_logs");

            // No foreign keys in or out, so its position in the order is free.
            migrationBuilder.DropTable(
                name: "payment_histories");

            // Likewise independent of every other table.
            migrationBuilder.DropTable(
                name: "account_subscriptions");

            // Must go before exams and users, which it references.
            migrationBuilder.DropTable(
                name: "accreditations");

            // Must go before exam_sessions, question_options and questions, all referenced here.
            migrationBuilder.DropTable(
                name: "answers");

            // Must go before users.
            migrationBuilder.DropTable(
                name: "biometric_data");

            // One of the four Id-only tables from the end of Up; it has no foreign keys.
            migrationBuilder.DropTable(
                name: "client_settings");

            // Id-only table from Up, independent of the rest.
            migrationBuilder.DropTable(
                name: "connection_logs");

            // Must go before exams.
            migrationBuilder.DropTable(
                name: "exam_schedules");

            // Must go before exam_sessions and questions.
            migrationBuilder.DropTable(
                name: "exam_session_questions");

            // Must go before users.
            migrationBuilder.DropTable(
                name: "sms_notifications");

            // Standalone; dropping it removes every stored setting.
            migrationBuilder.DropTable(
                name: "system_settings");

            // Id-only table; it is dropped before virtual_class_sessions, though neither declares
            // a foreign key.
            migrationBuilder.DropTable(
                name: "virtual_class_participants");

            // Must go before exam_sessions.
            migrationBuilder.DropTable(
                name: "webcam_snapshots");

            // Standalone, with no foreign keys.
            migrationBuilder.DropTable(
                name: "subscription_packages");

            // Safe to drop only after answers is gone, since answers referenced it; it must
            // precede questions.
            migrationBuilder.DropTable(
                name: "question_options");

            // Id-only table from Up.
            migrationBuilder.DropTable(
                name: "virtual_class_sessions");

            // Dropped only after answers, exam_session_questions and webcam_snapshots, which all
            // referenced it; it must precede devices, exams and users.
            migrationBuilder.DropTable(
                name: "exam_sessions");

            // All referencing tables are gone by now; it must precede exams.
            migrationBuilder.DropTable(
                name: "questions");

            // Its only referencer, exam_sessions, is already dropped; it must precede users.
            migrationBuilder.DropTable(
                name: "devices");

            // Every table that referenced exams has been dropped above.
            migrationBuilder.DropTable(
                name: "exams");

            // Dropping users also removes the seeded administrator row; re-running Up inserts it
            // again.
            migrationBuilder.DropTable(
                name: "users");

            // Last, because users referenced it until the previous step.
            migrationBuilder.DropTable(
                name: "centers");
        }
    }
}
