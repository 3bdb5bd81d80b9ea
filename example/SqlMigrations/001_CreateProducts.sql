CREATE TABLE Products (
    [Id] [INT] NOT NULL,
    [Name] [NVARCHAR](40) NOT NULL,
    [Price] [DECIMAL](18,2) NULL,
    [Category] [NVARCHAR](50) NULL
, CONSTRAINT Pk_Products PRIMARY KEY CLUSTERED([Id])
)
CREATE INDEX Ix_Products_Category ON Products ([Category])
