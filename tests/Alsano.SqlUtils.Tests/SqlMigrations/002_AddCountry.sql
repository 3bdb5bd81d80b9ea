ALTER TABLE [Customers] ADD [Country] [NVARCHAR](10) NULL DEFAULT 'IT';
INSERT INTO Customers (Id, Name) VALUES (1, 'Ada');
