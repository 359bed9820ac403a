-- Schema of the ManfProdReg catalog (the MPDB): the tables and columns that the
-- table adapters in Mpdb.Designer.cs read and write.

CREATE TABLE IF NOT EXISTS Assembly (
    AssemblyUID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    SerialNo VARCHAR(50) NOT NULL,
    DrawingNo VARCHAR(50),
    Revision VARCHAR(10)
);

CREATE TABLE IF NOT EXISTS Dongle (
    AssemblyUID INT NOT NULL,
    DUSN INT NOT NULL
);

CREATE TABLE IF NOT EXISTS FirmwareVersion (
    AssemblyUID INT NOT NULL,
    DSN INT NOT NULL,
    Version VARCHAR(50),
    Who VARCHAR(50)
);

CREATE TABLE IF NOT EXISTS DongleData (
    AssemblyUID INT NOT NULL,
    Who VARCHAR(50)
);

CREATE TABLE IF NOT EXISTS TestProc (
    TestProcUID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    DocName VARCHAR(100) NOT NULL,
    DocTitle VARCHAR(255),
    Revision VARCHAR(10),
    Issue VARCHAR(10)
);

CREATE TABLE IF NOT EXISTS TestDefinition (
    TestUID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    TestProcUID INT NOT NULL,
    SeqNumber VARCHAR(20) NOT NULL,
    TestNo VARCHAR(50) NOT NULL,
    Description VARCHAR(255) NOT NULL,
    Units VARCHAR(20) NOT NULL,
    MinThreshold DOUBLE,
    MaxThreshold DOUBLE
);

CREATE TABLE IF NOT EXISTS TestRecord (
    TestRecordUID INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
    Updated DATETIME NOT NULL,
    Who VARCHAR(50) NOT NULL,
    AssemblyUID INT NOT NULL,
    TestUID INT NOT NULL,
    Pass SMALLINT NOT NULL,
    ValueResult DOUBLE,
    TextResult VARCHAR(255) NOT NULL
);
