-- The table the updater reads the newest release from (Updater.CheckVersions, software 36).
-- version is stored zero-padded (01.02.04); sha2 is the lower-case SHA-256 of the release's
-- SOLRENIX.zip. The updater's database user only needs SELECT on ixbero.
CREATE DATABASE IF NOT EXISTS ixbero;
CREATE TABLE IF NOT EXISTS ixbero.releasedversions (
    id INT AUTO_INCREMENT PRIMARY KEY,
    software INT NOT NULL,
    version VARCHAR(20) NOT NULL,
    sha2 CHAR(64) NOT NULL
);
