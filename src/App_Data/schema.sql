-- Schema of a client database of the mailing back end (and of the monitoring database), T-SQL.
CREATE TABLE mail_histo (
    idmailhisto int IDENTITY(1,1) PRIMARY KEY,
    destinataire nvarchar(max),
    sujet nvarchar(500),
    corps nvarchar(max),
    datecreation datetime DEFAULT getdate(),
    repondrea nvarchar(255),
    piecejointe varbinary(max),
    nompiecejointe nvarchar(255)
)
GO
CREATE TABLE tab_enquete_sent (
    id int IDENTITY(1,1) PRIMARY KEY,
    email nvarchar(max),
    sujet nvarchar(500),
    corps nvarchar(max),
    result bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE tab_invitations (
    id int IDENTITY(1,1) PRIMARY KEY,
    email nvarchar(max),
    sujet nvarchar(500),
    corps nvarchar(max),
    ics nvarchar(max),
    sent bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE tab_mails_to_send_drabenia (
    id int IDENTITY(1,1) PRIMARY KEY,
    email nvarchar(max),
    sujet nvarchar(500),
    corps nvarchar(max),
    type nvarchar(50),
    sent bit NOT NULL DEFAULT 0,
    datesent datetime
)
GO
CREATE TABLE monitoring_alertes (
    Id int IDENTITY(1,1) PRIMARY KEY,
    titre nvarchar(500),
    message nvarchar(max),
    destinataires nvarchar(max),
    sent bit NOT NULL DEFAULT 0
)
GO
CREATE TABLE tab_clients_cloud (
    email nvarchar(255),
    url_drabenia nvarchar(500),
    url_superdi nvarchar(500),
    db nvarchar(100)
)
GO
CREATE TABLE employe (
    mat nvarchar(20) PRIMARY KEY,
    nompre nvarchar(200),
    adresse_mail nvarchar(255),
    sexe int
)
GO
CREATE TABLE reunion (
    nreunion int PRIMARY KEY,
    ordrejour nvarchar(max),
    matdecl nvarchar(20),
    dateprev datetime,
    heuredeb time
)
GO
CREATE TABLE PresentR (
    nreunion int,
    mat nvarchar(20)
)
GO
CREATE TABLE tab_ReunionMissingEmail (
    NR int,
    mat nvarchar(20),
    sent bit,
    datesent datetime,
    destination nvarchar(255)
)
GO
CREATE PROCEDURE usp_get_mails_to_send AS
SELECT idmailhisto, destinataire, sujet, corps, datecreation, repondrea, piecejointe, nompiecejointe
FROM mail_histo ORDER BY idmailhisto
GO
CREATE PROCEDURE usp_enquete_to_send AS
SELECT id, email, sujet, corps FROM tab_enquete_sent WHERE result = 0 ORDER BY id
GO
CREATE PROCEDURE usp_get_appointments_to_send AS
SELECT id, email, sujet, corps, ics FROM tab_invitations WHERE sent = 0 ORDER BY id
GO
CREATE PROCEDURE usp_get_other_mails_to_send AS
SELECT id, email, sujet, corps, type FROM tab_mails_to_send_drabenia WHERE sent = 0 ORDER BY id
GO
CREATE PROCEDURE usp_alertes_sql AS
SELECT Id, titre, message, destinataires FROM monitoring_alertes WHERE sent = 0 ORDER BY Id
GO
CREATE PROCEDURE usp_get_logo AS
SELECT 'logo.png'
GO
