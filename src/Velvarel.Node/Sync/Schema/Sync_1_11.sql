-- The sync folder's metadata: the folder (one row: its replica id, last tick and sync summary as JSON)
-- and its items, keyed by item id, one row per path (paths compare case-insensitively, UTF8CI).
CREATE TABLE IF NOT EXISTS Folder (
    FolderId BLOB NOT NULL PRIMARY KEY,
    Tick INTEGER NOT NULL,
    SyncSummary TEXT NOT NULL,
    CreationTime DATETIME,
    LastUpdateTime DATETIME
);

CREATE TABLE IF NOT EXISTS FolderItem (
    ItemId BLOB NOT NULL PRIMARY KEY,
    Tick INTEGER NOT NULL,
    Path TEXT NOT NULL COLLATE UTF8CI,
    Size INTEGER,
    ChangeReplicaId INTEGER NOT NULL,
    ChangeTick INTEGER NOT NULL,
    SubFolder BOOLEAN NOT NULL,
    Tombstone BOOLEAN NOT NULL,
    ModifiedTime DATETIME,
    Checksum BLOB
);

CREATE UNIQUE INDEX IF NOT EXISTS FolderItem_Path ON FolderItem (Path COLLATE UTF8CI);
CREATE INDEX IF NOT EXISTS FolderItem_Tick ON FolderItem (Tick);

-- Block validation hashes of an item, by the item's tick
CREATE TABLE IF NOT EXISTS FolderItemBlockHashes (
    Tick INTEGER NOT NULL PRIMARY KEY,
    BlockHashes BLOB
);
