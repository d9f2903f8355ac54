-- Market-data schema (read only for the server), named by SYSAFEN_DATA_DB_SCHEMA or reached
-- through SYSAFEN_DATA_DB_CONNECTION.

CREATE TABLE IF NOT EXISTS event_typ (
    id          INT AUTO_INCREMENT PRIMARY KEY,
    name        VARCHAR(255) NOT NULL,
    importance  INT NOT NULL DEFAULT 0,
    expectation INT NOT NULL DEFAULT 0
);

-- index and option data ("DSL" issue)
