-- The example's data: each provider's client parameters, a time zone, a user and a meeting.
INSERT INTO TblEspMasterParam (GmailParamId, ParamTypeId, ClientId, ClientSecret) VALUES (1, 2, 'example-google-client', 'example-google-secret');
INSERT INTO TblEspMasterParam (ProviderType, ParamKey, ClientId, ClientSecret, Scope) VALUES (2, 1, 'example-outlook-client', 'example-outlook-secret', 'User.Read Calendars.ReadWrite');
INSERT INTO TblGeneralTimeZone (TzCode, Offset, Description) VALUES ('Europe/Istanbul', '+03:00', '(UTC+03:00) Istanbul');
INSERT INTO TblSSOKullanici (UserName, Name, SurName, TimeZone) VALUES ('ali@example.com', 'Ali', 'Demir', 'Europe/Istanbul');
INSERT INTO TblMeetMaster (Guid, Name, Description, Url, StartDate, EndDate, TimeZoneId, OlusturanId, IsletmeId)
VALUES ('3f8e5c1a-7b2d-4e9f-a6c4-0d1b2e3f4a5b', 'Kickoff', 'Project kickoff', '/conference-center/3f8e5c1a-7b2d-4e9f-a6c4-0d1b2e3f4a5b', '2030-01-15 07:00:00', '2030-01-15 08:00:00', 1, 1, 1);
