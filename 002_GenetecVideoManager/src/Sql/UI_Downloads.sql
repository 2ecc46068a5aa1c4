-- UI_Downloads: one row per video download that GenetecVideoManager tracks
-- (Services/DownloadDataAccess.cs; its rows have Description 'GenetecVideo').
-- Valid T-SQL for SQL Server; stubs/SqlServer runs it with --schema and skips it when the table exists.
CREATE TABLE [dbo].[UI_Downloads] (
    [DownloadID]      INT             NOT NULL PRIMARY KEY,
    [Filename]        NVARCHAR(255)   NULL,
    [Description]     NVARCHAR(255)   NULL,
    [CreationTime]    DATETIME        NULL,
    [Progress]        INT             NULL,
    [StatusID]        INT             NULL,
    [UserID]          INT             NULL,
    [MimeType]        NVARCHAR(100)   NULL,
    [DownloadUrl]     NVARCHAR(1024)  NULL,
    [DownloadDetails] NVARCHAR(1024)  NULL
);
GO
