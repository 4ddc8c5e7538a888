CREATE TABLE Filmi (
    leto INTEGER,
    naslov TEXT,
    reziser TEXT
);
