-- 1.12 is 1.11 with the legacy .sync state migrated into it. A migration cut short leaves the version at 1.11
-- and runs again from here, so what it had written is cleared first.
DELETE FROM FolderItemBlockHashes;
DELETE FROM FolderItem;
DELETE FROM Folder;
