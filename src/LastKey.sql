CREATE TABLE LastKey
(
	Type int primary key,
	LastKey int,
	TableName nvarchar(50)
)
