-- The tables of one persistent store; dates are stored in UTC.
CREATE TABLE DeliveryTarget (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    Domain NVARCHAR(255),
    ParentName NVARCHAR(255) NOT NULL DEFAULT '',
    Name NVARCHAR(255),
    DisplayName NVARCHAR(255),
    Version NVARCHAR(64),
    RegistrationDateTime DATETIME,
    AuthorPhase TINYINT(1) NOT NULL DEFAULT 0,
    TestPhase TINYINT(1) NOT NULL DEFAULT 0,
    VerifiedPhase TINYINT(1) NOT NULL DEFAULT 0,
    LivePhase TINYINT(1) NOT NULL DEFAULT 1,
    Unregistered TINYINT(1) NOT NULL DEFAULT 0,
    LastServerCheck DATETIME NULL
) ENGINE=InnoDB;

CREATE TABLE Application (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    DeliveryTargetId INT NOT NULL,
    ApplicationId NVARCHAR(255) NOT NULL,
    SharedDownloadsFeatureEnabled TINYINT(1) NOT NULL DEFAULT 0,
    SharedDownloadsClient TINYINT(1) NOT NULL DEFAULT 0,
    LastCheckForUpdatesReminder DATETIME,
    LastUsedDateTime DATETIME,
    InactiveIfNotUsedDays INT NOT NULL DEFAULT 0,
    InternetConnectionMethod NVARCHAR(64),
    InstallLoggingMode NVARCHAR(64),
    ServerLoggingMode NVARCHAR(64),
    AutomaticUpdateSetting NVARCHAR(64) NULL,
    TimeOfDay NVARCHAR(4) NULL,
    Monday TINYINT(1) NOT NULL DEFAULT 0,
    Tuesday TINYINT(1) NOT NULL DEFAULT 0,
    Wednesday TINYINT(1) NOT NULL DEFAULT 0,
    Thursday TINYINT(1) NOT NULL DEFAULT 0,
    Friday TINYINT(1) NOT NULL DEFAULT 0,
    Saturday TINYINT(1) NOT NULL DEFAULT 0,
    Sunday TINYINT(1) NOT NULL DEFAULT 0,
    MessageServer TEXT NULL,
    MetricsServer TEXT NULL,
    PermitDiagnosticDataUpload TINYINT(1) NOT NULL DEFAULT 0,
    RemindMeLaterDate DATETIME NULL,
    FOREIGN KEY (DeliveryTargetId) REFERENCES DeliveryTarget (Id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE Component (
    DeliveryTargetId INT NOT NULL,
    ApplicationId NVARCHAR(255) NOT NULL,
    ComponentId NVARCHAR(255) NOT NULL,
    Enabled TINYINT(1) NOT NULL DEFAULT 1,
    AutomaticUpdateSetting NVARCHAR(64) NULL,
    FOREIGN KEY (DeliveryTargetId) REFERENCES DeliveryTarget (Id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE UXSettings (
    ApplicationId INT NOT NULL PRIMARY KEY,
    AppIconLocation TEXT,
    BackgroundColor NVARCHAR(64),
    BackgroundImageLocation TEXT,
    BackgroundImageLayout NVARCHAR(64),
    BannerImageLocation TEXT,
    BaseFlatStyle NVARCHAR(64),
    BaseFontFamilyName NVARCHAR(255),
    BaseFontSizeInPoints DOUBLE,
    ForegroundColor NVARCHAR(64),
    RecommendedAutomaticUpdateSetting NVARCHAR(64),
    UpdateWebsiteUri TEXT,
    UpdatesByMailSupported TINYINT(1) NOT NULL DEFAULT 0,
    PrivacyStatementUri TEXT,
    CustomerSupportWebsiteUri TEXT,
    CustomerSupportPhoneNumber NVARCHAR(64),
    UpdatesByMailPhoneNumber NVARCHAR(64),
    SupportedAutomaticUpdateSettings NVARCHAR(255),
    HighlightColor NVARCHAR(64),
    MaxDaysBetweenServerChecks INT NULL,
    FOREIGN KEY (ApplicationId) REFERENCES Application (Id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE ReporterSettings (
    ApplicationId INT NOT NULL PRIMARY KEY,
    ProblemReporterDestination TEXT,
    ProblemReporterAlternateDestination TEXT,
    DiagnosticsReporterDestination TEXT,
    DiagnosticsReporterAlternateDestination TEXT,
    ProductName NVARCHAR(255),
    Version NVARCHAR(64),
    FOREIGN KEY (ApplicationId) REFERENCES Application (Id) ON DELETE CASCADE
) ENGINE=InnoDB;

CREATE TABLE State (
    CheckingForUpdates TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB;

INSERT INTO State (CheckingForUpdates) VALUES (0);

-- The highest message Sequence that each channel of the message server has delivered.
CREATE TABLE MessageHistory (
    ChannelId NVARCHAR(255) NOT NULL PRIMARY KEY,
    LastSequence INT NOT NULL
) ENGINE=InnoDB;

-- Delivered packages, as the XML of their DeliveryPackageData.
CREATE TABLE DeliveryPackage (
    UniqueId NVARCHAR(255) NOT NULL PRIMARY KEY,
    ChannelId NVARCHAR(255) NOT NULL,
    Sequence INT NOT NULL,
    Data MEDIUMTEXT NOT NULL,
    Hidden TINYINT(1) NOT NULL DEFAULT 0,
    EndUserLicenseAgreementDeclined TINYINT(1) NOT NULL DEFAULT 0,
    DownloadPhase NVARCHAR(64) NOT NULL DEFAULT 'NotDownloaded'
) ENGINE=InnoDB;

-- What the client did: checks for updates, downloads and installs.
CREATE TABLE Activity (
    Id INT AUTO_INCREMENT PRIMARY KEY,
    ActivityType NVARCHAR(32) NOT NULL,
    ApplicationId NVARCHAR(255) NOT NULL,
    ChannelId NVARCHAR(255) NULL,
    PackageUniqueId NVARCHAR(255) NULL,
    StartDateTime DATETIME NOT NULL,
    EndDateTime DATETIME NOT NULL,
    ResultCode INT NULL,
    Message TEXT NULL,
    Details TEXT NULL,
    BytesTransferred BIGINT NOT NULL DEFAULT 0,
    RemoteName TEXT NULL,
    LocalName TEXT NULL,
    RestartType NVARCHAR(32) NULL,
    UserSolicited TINYINT(1) NOT NULL DEFAULT 0,
    FallbackMode TINYINT(1) NOT NULL DEFAULT 0,
    FallbackTrigger INT NULL,
    MetricsSender TINYINT(1) NOT NULL DEFAULT 0,
    Acknowledged TINYINT(1) NOT NULL DEFAULT 0
) ENGINE=InnoDB;

-- The client's own settings: one row.
CREATE TABLE Settings (
    InstallRateBytesPerSec DOUBLE NOT NULL DEFAULT 0,
    InstallCount INT NOT NULL DEFAULT 0
) ENGINE=InnoDB;

INSERT INTO Settings (InstallRateBytesPerSec, InstallCount) VALUES (0, 0);
