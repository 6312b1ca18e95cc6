-- The tables the services use; columns are the entities' properties (SQLite, as the data library stand-in runs it).
CREATE TABLE TblEspUserInformation (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    IsletmeId INTEGER NOT NULL,
    FirmaId INTEGER,
    SubeId INTEGER,
    UserId INTEGER NOT NULL,
    Email TEXT,
    AccessToken TEXT,
    RefreshToken TEXT,
    IdToken TEXT,
    Data TEXT,
    ExpireDate TEXT NOT NULL,
    Aktif INTEGER NOT NULL DEFAULT 0,
    Silindi INTEGER NOT NULL DEFAULT 0,
    WriteToProvider INTEGER NOT NULL DEFAULT 0,
    ReLoginRequired INTEGER NOT NULL DEFAULT 0,
    GuncelleyenId INTEGER,
    GuncellemeTarihi TEXT
);

CREATE TABLE TblEspMasterParam (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    ProviderType INTEGER,
    GmailParamId INTEGER,
    ParamTypeId INTEGER,
    ParamKey INTEGER,
    ClientId TEXT,
    ClientSecret TEXT,
    Scope TEXT,
    IsDeleted INTEGER NOT NULL DEFAULT 0,
    Pasif INTEGER NOT NULL DEFAULT 0,
    GuncelleyenId INTEGER,
    GuncellemeTarihi TEXT
);

CREATE TABLE TblGeneralTimeZone (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    TzCode TEXT,
    Offset TEXT,
    Description TEXT,
    GuncelleyenId INTEGER,
    GuncellemeTarihi TEXT
);

CREATE TABLE TblSSOKullanici (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    UserName TEXT COLLATE NOCASE,
    Name TEXT,
    SurName TEXT,
    TimeZone TEXT,
    Silindi INTEGER NOT NULL DEFAULT 0,
    GuncelleyenId INTEGER,
    GuncellemeTarihi TEXT
);

CREATE TABLE TblMeetMaster (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Guid TEXT NOT NULL,
    Name TEXT,
    Description TEXT,
    Url TEXT,
    StartDate TEXT NOT NULL,
    EndDate TEXT,
    TimeZoneId INTEGER,
    TypeId INTEGER NOT NULL DEFAULT 0,
    KindId INTEGER NOT NULL DEFAULT 0,
    OlusturanId INTEGER NOT NULL DEFAULT 0,
    IsletmeId INTEGER NOT NULL DEFAULT 0,
    FirmaId INTEGER,
    SubeId INTEGER,
    IntegratedProviderType INTEGER,
    IntegratedEmail TEXT,
    IntegratedItemId TEXT,
    IntegrationOfficialUrl TEXT,
    SyncedStatus INTEGER,
    GuncelleyenId INTEGER,
    GuncellemeTarihi TEXT
);
