-- Replacement for Alranor's SQL Server database, in SQLite: the two tables the NHibernate mappings
-- use, and the host's Contact and Object tables that ContactUtils reads.
CREATE TABLE IF NOT EXISTS AlranorContact (
    Id TEXT PRIMARY KEY,
    ClientName TEXT,
    ClientStatus TEXT,
    ClientAdd1 TEXT,
    ClientAdd2 TEXT,
    ClientAdd3 TEXT,
    ClientCityState TEXT,
    ClientZipCode TEXT,
    ClientAttention TEXT,
    ClientSalutation TEXT,
    ClientEmail TEXT,
    ClientEmail2 TEXT,
    ClientEmail3 TEXT,
    ClientBusPhone1 TEXT,
    ClientBusPhone2 TEXT,
    ClientFax TEXT,
    ClientResPhone TEXT,
    LastUpdate DATETIME
);

CREATE TABLE IF NOT EXISTS AlranorProject (
    Id TEXT PRIMARY KEY,
    Name TEXT,
    ClientId TEXT,
    FileNo TEXT,
    TicketId TEXT,
    Active TEXT,
    Boro TEXT,
    Block TEXT,
    Lot TEXT,
    HighLot TEXT,
    Applicant TEXT,
    StreetNumber TEXT,
    Street TEXT,
    ZipCode TEXT,
    TaxClass TEXT,
    BldgClass TEXT,
    Archived BIT NOT NULL DEFAULT 0,
    LastUpdate DATETIME
);

CREATE TABLE IF NOT EXISTS Contact (
    Id UNIQUEIDENTIFIER PRIMARY KEY,
    OwnerId UNIQUEIDENTIFIER,
    FirstName TEXT,
    LastName TEXT,
    ClientId TEXT
);

CREATE TABLE IF NOT EXISTS Object (
    Id UNIQUEIDENTIFIER PRIMARY KEY,
    IsDeleted BIT NOT NULL DEFAULT 0
);
