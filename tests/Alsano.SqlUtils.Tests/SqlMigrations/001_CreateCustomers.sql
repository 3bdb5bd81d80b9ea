CREATE TABLE Customers (
    [Id] [INT] NOT NULL,
    [Name] [NVARCHAR](50) NULL
, CONSTRAINT Pk_Customers PRIMARY KEY CLUSTERED([Id])
)
CREATE INDEX Ix_Customers_Name ON Customers ([Name])
