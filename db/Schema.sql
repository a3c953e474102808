-- The tables and columns that SlimAtt reads and writes.
CREATE TABLE Workers (
    WorkerNum int NOT NULL,
    WorkerLocalNum int NULL,
    Name nvarchar(50) NULL,
    Father nvarchar(50) NULL,
    Family nvarchar(50) NULL,
    SaveAttToAnotherDB bit NULL,
    DestAttProjNum int NULL,
    DestAttDB nvarchar(100) NULL
);

CREATE TABLE WorkSched_Hours (
    ProjectNum int NOT NULL,
    WorkerNum int NOT NULL,
    WorkDay datetime NOT NULL,
    EnterNum int NOT NULL,
    InOutMode int NOT NULL
);
