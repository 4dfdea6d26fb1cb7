-- The GardaTro database for MariaDB: the users, their videos and the procedures that DataAccess calls.
CREATE TABLE IF NOT EXISTS Users (
    UserID VARCHAR(36) PRIMARY KEY,
    Username VARCHAR(100) NOT NULL,
    Password VARCHAR(100),
    First_Name VARCHAR(100),
    Last_Name VARCHAR(100),
    Email VARCHAR(200),
    Mobile VARCHAR(50),
    Date_Of_Subscription DATE,
    Last_Subscription_Renewal_Date DATE,
    Server_Number VARCHAR(50),
    User_Notification_ID VARCHAR(500),
    FTP_Path VARCHAR(500),
    FTP_Username VARCHAR(100),
    FTP_Password VARCHAR(100),
    Local_Dir VARCHAR(500),
    Conversion_Path VARCHAR(500),
    Big_Merged_Path VARCHAR(500),
    Cloud_Storage_Path VARCHAR(500),
    Enabled INT NOT NULL DEFAULT 1,
    Videos_Copied INT NOT NULL DEFAULT 0,
    Videos_Converted INT NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Videos (
    VideoID INT AUTO_INCREMENT PRIMARY KEY,
    UserID VARCHAR(36) NOT NULL,
    Final_Vid_Link VARCHAR(500) NOT NULL,
    Number_Of_Videos INT NOT NULL,
    Created_At DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

DELIMITER //

CREATE OR REPLACE PROCEDURE GETAllUsers()
BEGIN
    SELECT UserID, Username, First_Name, Last_Name, Email, Mobile, Date_Of_Subscription,
           Last_Subscription_Renewal_Date, Server_Number, Cloud_Storage_Path, Enabled
    FROM Users ORDER BY Username;
END //

CREATE OR REPLACE PROCEDURE GetUserDetails(UserID VARCHAR(36))
BEGIN
    SELECT * FROM Users u WHERE u.UserID = UserID;
END //

CREATE OR REPLACE PROCEDURE AddNewUser(UserID VARCHAR(36), FTP_Path VARCHAR(500), Date_Of_Subscription DATE,
    User_Notification_ID VARCHAR(500), Server_Number VARCHAR(50), Username VARCHAR(100), Email VARCHAR(200),
    Password VARCHAR(100), Mobile VARCHAR(50), Cloud_Storage_Path VARCHAR(500), Last_Subscription_Renewal_Date DATE,
    First_Name VARCHAR(100), Last_Name VARCHAR(100), FtpUse VARCHAR(100), FtpPass VARCHAR(100), LocalDir VARCHAR(500),
    ConversionPath VARCHAR(500), BigMergedPath VARCHAR(500))
BEGIN
    INSERT INTO Users (UserID, FTP_Path, Date_Of_Subscription, User_Notification_ID, Server_Number, Username, Email,
        Password, Mobile, Cloud_Storage_Path, Last_Subscription_Renewal_Date, First_Name, Last_Name, FTP_Username,
        FTP_Password, Local_Dir, Conversion_Path, Big_Merged_Path)
    VALUES (UserID, FTP_Path, Date_Of_Subscription, User_Notification_ID, Server_Number, Username, Email,
        Password, Mobile, Cloud_Storage_Path, Last_Subscription_Renewal_Date, First_Name, Last_Name, FtpUse,
        FtpPass, LocalDir, ConversionPath, BigMergedPath);
END //

CREATE OR REPLACE PROCEDURE UserLogin(Username VARCHAR(100), Password VARCHAR(100))
BEGIN
    SELECT u.UserID FROM Users u WHERE u.Username = Username AND u.Password = Password AND u.Enabled = 1;
END //

CREATE OR REPLACE PROCEDURE DisableUserAccount(UserID VARCHAR(36))
BEGIN
    UPDATE Users u SET u.Enabled = 0 WHERE u.UserID = UserID;
END //

CREATE OR REPLACE PROCEDURE UpdateUserToken(UserID VARCHAR(36), NotificationId VARCHAR(500))
BEGIN
    UPDATE Users u SET u.User_Notification_ID = NotificationId WHERE u.UserID = UserID;
END //

CREATE OR REPLACE PROCEDURE GetUserVideos(UserID VARCHAR(36), NumberOfVideos INT)
BEGIN
    SELECT v.Final_Vid_Link, v.Number_Of_Videos, v.Created_At FROM Videos v
    WHERE v.UserID = UserID ORDER BY v.Created_At DESC, v.VideoID DESC LIMIT NumberOfVideos;
END //

CREATE OR REPLACE PROCEDURE MarkVideoAsCopied(UserID VARCHAR(36), Number_Of_Videos INT)
BEGIN
    UPDATE Users u SET u.Videos_Copied = Number_Of_Videos WHERE u.UserID = UserID;
END //

CREATE OR REPLACE PROCEDURE MarkVideoAsConverted(UserID VARCHAR(36), Number_Of_Videos INT)
BEGIN
    UPDATE Users u SET u.Videos_Converted = Number_Of_Videos WHERE u.UserID = UserID;
END //

CREATE OR REPLACE PROCEDURE SetVideoFinalLink(UserID VARCHAR(36), Final_Vid_Link VARCHAR(500), Number_Of_Videos INT)
BEGIN
    INSERT INTO Videos (UserID, Final_Vid_Link, Number_Of_Videos) VALUES (UserID, Final_Vid_Link, Number_Of_Videos);
END //

DELIMITER ;
