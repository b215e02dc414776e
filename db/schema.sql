-- The LandaLin database: tables and stored procedures, one procedure per data operation.
-- Loaded by scripts/start.sh into a new MariaDB data directory.
CREATE DATABASE IF NOT EXISTS LandaLin CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
USE LandaLin;

-- Holidays -------------------------------------------------------------------------------------------

CREATE TABLE HolidayGroups (
    holidayGroupPK VARCHAR(4) NOT NULL PRIMARY KEY,
    description VARCHAR(100) NOT NULL
);

-- A holiday on a fixed date has its month, day and duration (days); a calculated one (Easter,
-- Thanksgiving, ...) has none, and the client works its date out.
CREATE TABLE Holidays (
    holidayPK INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    holidayGroupPK VARCHAR(4) NOT NULL,
    resourceKey VARCHAR(50) NOT NULL,
    isCalculated BOOL NOT NULL DEFAULT 0,
    month TINYINT NULL,
    day TINYINT NULL,
    duration TINYINT NULL,
    FOREIGN KEY (holidayGroupPK) REFERENCES HolidayGroups (holidayGroupPK)
);

-- Localized text: one row a key and language; 'en' is the base language.
CREATE TABLE Resources (
    resourceKey VARCHAR(50) NOT NULL,
    language VARCHAR(10) NOT NULL,
    resourceValue VARCHAR(200) NOT NULL,
    PRIMARY KEY (resourceKey, language)
);

DELIMITER //

-- The holidays of the groups in a comma-terminated list ("US,CA,"), or of every group when none is given,
-- named in the language asked for (English where there is no translation).
CREATE PROCEDURE GetHolidays(IN `groups` VARCHAR(128), IN `language` VARCHAR(10))
BEGIN
    SELECT h.holidayGroupPK,
           en.resourceValue AS enResourceValue,
           COALESCE(loc.resourceValue, en.resourceValue) AS resourceValue,
           h.isCalculated, h.month, h.day, h.duration
    FROM Holidays h
    JOIN Resources en ON en.resourceKey = h.resourceKey AND en.language = 'en'
    LEFT JOIN Resources loc ON loc.resourceKey = h.resourceKey AND loc.language = COALESCE(`language`, 'en')
    WHERE `groups` IS NULL OR FIND_IN_SET(h.holidayGroupPK, `groups`) > 0
    ORDER BY h.holidayGroupPK, h.holidayPK;
END //

DELIMITER ;
