-- Schema of the khndb4 database: the device table and the procedure that lists it.
CREATE DATABASE IF NOT EXISTS khndb4;
USE khndb4;

CREATE TABLE IF NOT EXISTS tblcamera_opt
(
    DeviceID INT NOT NULL PRIMARY KEY,
    Imei VARCHAR(50) NOT NULL,
    VehicleNumber VARCHAR(50) NULL,
    namedriver VARCHAR(100) NULL,
    driverid VARCHAR(50) NULL,
    DateSave_Video DATETIME NULL,
    DateSave_Img DATETIME NULL,
    lastname VARCHAR(255) NULL
);

CREATE OR REPLACE PROCEDURE sp_get_all_tblcamera_opt()
    SELECT DeviceID, Imei, VehicleNumber, namedriver, driverid, DateSave_Video, DateSave_Img, lastname
    FROM tblcamera_opt
    ORDER BY DeviceID;
