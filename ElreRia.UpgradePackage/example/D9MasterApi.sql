create table dbo.ServerConfig (ServerName nvarchar(50), DatabaseName nvarchar(50), Account nvarchar(50), PassWord nvarchar(100), AccountSetName nvarchar(50))
