create table tFiles
(
	iID int identity(1,1) primary key,
	gFile image,
	cFileName nvarchar(255),
	cFileExtName char(10)
)
