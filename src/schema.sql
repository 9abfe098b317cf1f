CREATE TABLE groups (
    id INT IDENTITY(1,1) PRIMARY KEY,
    name VARCHAR(255) NOT NULL
);

CREATE TABLE releases (
    id INT IDENTITY(1,1) PRIMARY KEY,
    name VARCHAR(255) NOT NULL,
    fileCount INT NOT NULL,
    nzb_name VARCHAR(255) NOT NULL,
    insertedDate DATETIME NOT NULL,
    minPostDate DATETIME NULL,
    maxPostDate DATETIME NULL,
    size BIGINT NULL,
    postedDate DATETIME NULL
);

CREATE TABLE release_files (
    releaseID INT NOT NULL,
    name VARCHAR(255) NOT NULL,
    groupID INT NOT NULL,
    fileNumber INT NOT NULL,
    totalParts INT NOT NULL,
    size INT NOT NULL
);
