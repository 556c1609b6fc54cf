-- Base de datos y tabla en las que Program.cs inserta cada solicitud de alta.
CREATE DATABASE IF NOT EXISTS poc_registroinicial;

CREATE TABLE IF NOT EXISTS poc_registroinicial.reginic (
    Nombre             TEXT,
    Direccion          TEXT,
    Estado             TEXT,
    Fecha              DATETIME NULL,
    MaquinaId          VARCHAR(64),
    Email              TEXT,
    Telefono           TEXT,
    FechaSolicitudAlta DATETIME
);
