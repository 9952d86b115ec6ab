CREATE TABLE DocumentFiles (
    Id INTEGER PRIMARY KEY,
    Status INTEGER NOT NULL DEFAULT 0,
    IsMetadataCleaned INTEGER NOT NULL DEFAULT 0,
    IsImagesCleaned INTEGER NOT NULL DEFAULT 0,
    MetadataCleanedNote TEXT,
    RemovedFields TEXT,
    HashOut TEXT
);

CREATE TABLE DocumentImages (
    Id INTEGER PRIMARY KEY,
    DocumentFileId INTEGER NOT NULL REFERENCES DocumentFiles (Id),
    PageNumber INTEGER NOT NULL,
    ImageIndex INTEGER NOT NULL,
    IsReplaced INTEGER NOT NULL DEFAULT 0
);
