-- Base de datos local de la sucursal: sólo las tablas y columnas que usa wsWellaNia.
-- Las columnas de footer y WiFi de sucursales las agrega el programa (VerificarEstructuraSucursales).
CREATE DATABASE IF NOT EXISTS ventawellania;
USE ventawellania;

CREATE TABLE articulos (
    id_articulo INT PRIMARY KEY,
    articulo VARCHAR(200),
    preciopublico DECIMAL(10,2),
    preciomatutino DECIMAL(10,2),
    preciovespertino DECIMAL(10,2),
    precionocturno DECIMAL(10,2),
    codigo VARCHAR(50),
    seccion INT,
    comando INT
);

CREATE TABLE seccionarticulos (
    id_seccionArticulos INT PRIMARY KEY,
    seccionarticulos VARCHAR(100)
);

CREATE TABLE paquetes (
    id_paquete INT,
    id_articulo INT,
    cantidad INT
);

CREATE TABLE horarios (
    inicial INT,
    final INT
);

CREATE TABLE sucursales (
    id_sucursal INT PRIMARY KEY,
    sucursal VARCHAR(100),
    domicilio VARCHAR(200)
);

CREATE TABLE ticket (
    id_ticket INT PRIMARY KEY,
    fecha DATETIME,
    id_turno INT,
    id_usuario INT
);

CREATE TABLE ticket_detalle (
    id_ticket INT,
    fecha DATETIME,
    cuenta VARCHAR(50),
    abono DECIMAL(10,2)
);

CREATE TABLE venta (
    id_venta INT AUTO_INCREMENT PRIMARY KEY,
    id_ticket INT,
    id_articulo INT,
    fecha DATETIME,
    precio DECIMAL(10,2),
    cantidad INT
);
