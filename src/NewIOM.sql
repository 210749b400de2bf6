-- The NewIOM database's tables, as UserIrisDB uses them. Run it in the NewIOM database.
CREATE TABLE Person (
    Id varchar(15),
    Name varchar(15),
    Gender varchar(15),
    CreationTime varchar(35),
    LastModifiedTime varchar(35),
    LIrisCodeData varbinary(8000),
    RIrisCodeData varbinary(8000)
);

CREATE TABLE TransitRecord (
    TransitTime varchar(50),
    Name varchar(30),
    MatchScore varchar(30),
    MatchResult varchar(15)
);
