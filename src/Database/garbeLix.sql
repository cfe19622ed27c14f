-- Esquema de garbeLix (dialecto de MariaDB): tablas, procedimientos, cuenta del log y permisos.
-- Se puede cargar de nuevo sin perder datos: mariadb -u root < src/Database/garbeLix.sql
-- Los operadores son logins de la base de datos con el rol operador:
--   CREATE USER 'op'@'localhost' IDENTIFIED BY '...'; GRANT operador TO 'op'@'localhost';
--   SET DEFAULT ROLE operador FOR 'op'@'localhost';
CREATE DATABASE IF NOT EXISTS garbeLix CHARACTER SET utf8mb4;
USE garbeLix;

-- sesiones, trace y errores (TraceLog)
CREATE TABLE IF NOT EXISTS cnxSesion (
    Id_Num_cnxSesion INT AUTO_INCREMENT PRIMARY KEY,
    Usuario VARCHAR(80) NOT NULL,
    Id_Num_Aplicacion INT NOT NULL,
    Nom_Equipo VARCHAR(100),
    Fec_Inicio DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS cnxSesionComando (
    Id_Comando INT AUTO_INCREMENT PRIMARY KEY,
    Usuario VARCHAR(80) NOT NULL,
    Cve_Operacion VARCHAR(10),
    Id_Usuario INT,
    Id_Num_Aplicacion INT,
    Id_Num_cnxSesion INT,
    Nom_Equipo VARCHAR(100),
    Forma_Base VARCHAR(100),
    Desc_Comando TEXT,
    Desc_Error TEXT,
    Bit_Error TINYINT,
    Bit_Encriptado TINYINT,
    Fec_Registro DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS logTraceAplicacion (
    Id_Trace INT AUTO_INCREMENT PRIMARY KEY,
    Usuario VARCHAR(80),
    Comando TEXT,
    Bit_Error TINYINT,
    Mensaje_Error TEXT,
    Bit_Encriptado TINYINT,
    Fec_Registro DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);
CREATE TABLE IF NOT EXISTS logErrorAplicacion (
    Id_Error INT AUTO_INCREMENT PRIMARY KEY,
    Desc_Error TEXT,
    Fec_Registro DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP
);

-- licencias de los clientes (empresas): se dan de alta fuera de este servicio
CREATE TABLE IF NOT EXISTS Licencia (
    Lic_Cliente VARCHAR(100) NOT NULL,
    Lic_Ambiente VARCHAR(100) NOT NULL,
    Fec_Vencimiento DATE NOT NULL,
    PRIMARY KEY (Lic_Cliente, Lic_Ambiente)
);

-- parametros del almacen
CREATE TABLE IF NOT EXISTS Parametro (
    Cve_Parametro VARCHAR(30) PRIMARY KEY,
    Valor VARCHAR(100)
);
INSERT IGNORE INTO Parametro (Cve_Parametro, Valor) VALUES ('ALMACEN', '01');

-- menu de las pantallas del emulador, por aplicacion
CREATE TABLE IF NOT EXISTS Menu (
    Id_Num_Menu INT PRIMARY KEY,
    Id_Num_Aplicacion INT NOT NULL,
    Id_Num_MenuPadre INT NULL,
    Desc_Menu VARCHAR(100) NOT NULL,
    Forma_Base VARCHAR(100),
    Num_Orden INT NOT NULL
);
INSERT IGNORE INTO Menu (Id_Num_Menu, Id_Num_Aplicacion, Id_Num_MenuPadre, Desc_Menu, Forma_Base, Num_Orden) VALUES
    (1, 1, NULL, 'Recibo de mercancia', NULL, 1),
    (2, 1, 1, 'Trabajo asignado', 'emu_TrabajoAsignado', 1),
    (3, 1, 1, 'Inicio de recibo', 'emu_InicioRecibo', 2),
    (4, 1, 1, 'Recibir tarima', 'emu_RecibirTarima', 3),
    (5, 1, 1, 'Finalizar recibo', 'emu_FinalizarRecibo', 4);

-- citas, SKU, tarimas y asignaciones: vienen de otras partes del sistema del almacen
CREATE TABLE IF NOT EXISTS Cita (
    Id_Num_Cita INT PRIMARY KEY,
    Desc_Cita VARCHAR(200),
    Fec_Cita DATETIME
);
CREATE TABLE IF NOT EXISTS SKU (
    Id_Num_SKU INT PRIMARY KEY,
    Desc_SKU VARCHAR(200),
    Cap_Empaque DECIMAL(12,3) NOT NULL,
    Cve_UnidadMedida VARCHAR(10) NOT NULL,
    Bit_Calidad TINYINT NOT NULL DEFAULT 0
);
CREATE TABLE IF NOT EXISTS Tarima (
    Id_Fol_Tarima INT PRIMARY KEY,
    Id_Num_Cita INT NOT NULL,
    Id_Num_SKU INT NOT NULL,
    Cant_Esperada DECIMAL(12,3) NOT NULL,
    Cap_Empaque DECIMAL(12,3),
    Cant_Recibida DECIMAL(12,3),
    Cve_UnidadMedida VARCHAR(10),
    Fec_Caducidad DATE,
    Id_Num_Recibo INT,
    Fec_Recibo DATETIME
);
CREATE TABLE IF NOT EXISTS TrabajoAsignado (
    Id_Trabajo INT AUTO_INCREMENT PRIMARY KEY,
    Usuario VARCHAR(80) NOT NULL,
    Id_Num_Cita INT NOT NULL,
    Id_Num_Localidad INT NOT NULL
);
CREATE TABLE IF NOT EXISTS Recibo (
    Id_Num_Recibo INT AUTO_INCREMENT PRIMARY KEY,
    Id_Num_Cita INT NOT NULL,
    Id_Num_Localidad INT NOT NULL,
    Cve_Movimiento VARCHAR(10),
    Usuario VARCHAR(80) NOT NULL,
    Cve_Estatus CHAR(1) NOT NULL DEFAULT 'A',
    Fec_Inicio DATETIME NOT NULL DEFAULT CURRENT_TIMESTAMP,
    Fec_Fin DATETIME
);

DELIMITER //

-- login que ejecuta, sin el host
CREATE OR REPLACE FUNCTION fnUsuario() RETURNS VARCHAR(80) DETERMINISTIC
    RETURN SUBSTRING_INDEX(USER(), '@', 1) //

CREATE OR REPLACE PROCEDURE cnxSesion_pUP(pCve_Operacion VARCHAR(10), pId_Usuario INT, pId_Num_Aplicacion INT,
    pId_Num_cnxSesion INT, pNom_Equipo VARCHAR(100), pForma_Base VARCHAR(100), pDesc_Comando TEXT,
    pDesc_Error TEXT, pBit_Error TINYINT, pBit_Encriptado TINYINT)
BEGIN
    INSERT INTO cnxSesionComando (Usuario, Cve_Operacion, Id_Usuario, Id_Num_Aplicacion, Id_Num_cnxSesion, Nom_Equipo,
        Forma_Base, Desc_Comando, Desc_Error, Bit_Error, Bit_Encriptado)
    VALUES (fnUsuario(), pCve_Operacion, pId_Usuario, pId_Num_Aplicacion, pId_Num_cnxSesion, pNom_Equipo,
        pForma_Base, pDesc_Comando, pDesc_Error, pBit_Error, pBit_Encriptado);
END //

CREATE OR REPLACE PROCEDURE logRegistraTraceAplicacion_pUP(pUsuario VARCHAR(80), pComando TEXT, pBit_Error TINYINT,
    pMensaje_Error TEXT, pBit_Encriptado TINYINT)
BEGIN
    INSERT INTO logTraceAplicacion (Usuario, Comando, Bit_Error, Mensaje_Error, Bit_Encriptado)
    VALUES (pUsuario, pComando, IFNULL(pBit_Error, 0), pMensaje_Error, pBit_Encriptado);
END //

CREATE OR REPLACE PROCEDURE logRegistraErrorAplicacion_pUP(pError TEXT)
BEGIN
    INSERT INTO logErrorAplicacion (Desc_Error) VALUES (pError);
END //

-- licencia vigente del cliente en su ambiente
CREATE OR REPLACE PROCEDURE ValidaAcceso(pLic_Cliente VARCHAR(100), pLic_Ambiente VARCHAR(100))
BEGIN
    IF NOT EXISTS (SELECT 1 FROM Licencia WHERE Lic_Cliente = pLic_Cliente AND Lic_Ambiente = pLic_Ambiente
                   AND Fec_Vencimiento >= CURDATE()) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Licencia no valida para el cliente y ambiente';
    END IF;
    SELECT Lic_Cliente, Lic_Ambiente, Fec_Vencimiento FROM Licencia
    WHERE Lic_Cliente = pLic_Cliente AND Lic_Ambiente = pLic_Ambiente;
END //

-- abre la sesion y devuelve el parametro de almacen
CREATE OR REPLACE PROCEDURE CrearSesion_pUP(pId_Num_Aplicacion INT, pNom_Equipo VARCHAR(100))
BEGIN
    INSERT INTO cnxSesion (Usuario, Id_Num_Aplicacion, Nom_Equipo) VALUES (fnUsuario(), pId_Num_Aplicacion, pNom_Equipo);
    SELECT LAST_INSERT_ID() AS Id_Num_cnxSesion, (SELECT Valor FROM Parametro WHERE Cve_Parametro = 'ALMACEN') AS Almacen;
END //

CREATE OR REPLACE PROCEDURE emu_BuscarMenu_pUP_v2(pId_Num_Aplicacion INT)
BEGIN
    SELECT Id_Num_Menu, Id_Num_MenuPadre, Desc_Menu, Forma_Base, Num_Orden FROM Menu
    WHERE Id_Num_Aplicacion = pId_Num_Aplicacion ORDER BY IFNULL(Id_Num_MenuPadre, 0), Num_Orden;
END //

CREATE OR REPLACE PROCEDURE emu_TrabajoAsignado()
BEGIN
    SELECT t.Id_Num_Cita, t.Id_Num_Localidad, c.Desc_Cita, c.Fec_Cita FROM TrabajoAsignado t
    JOIN Cita c ON c.Id_Num_Cita = t.Id_Num_Cita
    WHERE t.Usuario = fnUsuario()
      AND NOT EXISTS (SELECT 1 FROM Recibo r WHERE r.Id_Num_Cita = t.Id_Num_Cita AND r.Cve_Estatus = 'C');
END //

CREATE OR REPLACE PROCEDURE emu_InicioRecibo_pUP(pCve_Movimiento VARCHAR(10), pId_Num_Cita INT, pId_Num_Localidad INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM Cita WHERE Id_Num_Cita = pId_Num_Cita) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'La cita no existe';
    END IF;
    IF EXISTS (SELECT 1 FROM Recibo WHERE Id_Num_Cita = pId_Num_Cita) THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'La cita ya tiene recibo';
    END IF;
    INSERT INTO Recibo (Id_Num_Cita, Id_Num_Localidad, Cve_Movimiento, Usuario)
    VALUES (pId_Num_Cita, pId_Num_Localidad, pCve_Movimiento, fnUsuario());
    SELECT Id_Num_Recibo, Id_Num_Cita, Id_Num_Localidad, Cve_Movimiento, Cve_Estatus FROM Recibo
    WHERE Id_Num_Recibo = LAST_INSERT_ID();
END //

-- cita y recibo abiertos del login, con lo esperado y lo recibido
CREATE OR REPLACE PROCEDURE emu_CargarInfoCitaRecibo_pUP()
BEGIN
    SELECT r.Id_Num_Recibo, r.Id_Num_Cita, c.Desc_Cita, r.Id_Num_Localidad, r.Cve_Movimiento,
        COUNT(t.Id_Fol_Tarima) AS Tarimas_Esperadas, COUNT(t.Id_Num_Recibo) AS Tarimas_Recibidas,
        IFNULL(SUM(t.Cant_Esperada), 0) AS Cant_Esperada, IFNULL(SUM(t.Cant_Recibida), 0) AS Cant_Recibida
    FROM Recibo r JOIN Cita c ON c.Id_Num_Cita = r.Id_Num_Cita
    LEFT JOIN Tarima t ON t.Id_Num_Cita = r.Id_Num_Cita
    WHERE r.Usuario = fnUsuario() AND r.Cve_Estatus = 'A'
    GROUP BY r.Id_Num_Recibo, r.Id_Num_Cita, c.Desc_Cita, r.Id_Num_Localidad, r.Cve_Movimiento;
END //

CREATE OR REPLACE PROCEDURE emu_ValidaTarima_pUP(pId_Fol_Tarima INT)
BEGIN
    IF NOT EXISTS (SELECT 1 FROM Tarima t JOIN Recibo r ON r.Id_Num_Cita = t.Id_Num_Cita
                   WHERE t.Id_Fol_Tarima = pId_Fol_Tarima AND t.Id_Num_Recibo IS NULL
                   AND r.Usuario = fnUsuario() AND r.Cve_Estatus = 'A') THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'La tarima no pertenece al recibo abierto o ya fue recibida';
    END IF;
    SELECT t.Id_Fol_Tarima, t.Id_Num_SKU, s.Desc_SKU, s.Cap_Empaque, s.Cve_UnidadMedida, t.Cant_Esperada, s.Bit_Calidad
    FROM Tarima t JOIN SKU s ON s.Id_Num_SKU = t.Id_Num_SKU WHERE t.Id_Fol_Tarima = pId_Fol_Tarima;
END //

CREATE OR REPLACE PROCEDURE emu_RecibirTarima_Calidad_pUP(pId_Fol_Tarima INT, pId_Num_SKU INT, pCap_Empaque DECIMAL(12,3),
    pCant_Recibida DECIMAL(12,3), pCve_UnidadMedida VARCHAR(10), pFecCad VARCHAR(30))
BEGIN
    DECLARE vRecibo INT;
    SELECT r.Id_Num_Recibo INTO vRecibo FROM Tarima t JOIN Recibo r ON r.Id_Num_Cita = t.Id_Num_Cita
    WHERE t.Id_Fol_Tarima = pId_Fol_Tarima AND t.Id_Num_Recibo IS NULL AND r.Usuario = fnUsuario() AND r.Cve_Estatus = 'A';
    IF vRecibo IS NULL THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'La tarima no pertenece al recibo abierto o ya fue recibida';
    END IF;
    IF pFecCad IS NOT NULL AND CAST(pFecCad AS DATE) IS NULL THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'Fecha de caducidad no valida';
    END IF;
    UPDATE Tarima SET Id_Num_SKU = pId_Num_SKU, Cap_Empaque = pCap_Empaque, Cant_Recibida = pCant_Recibida,
        Cve_UnidadMedida = pCve_UnidadMedida, Fec_Caducidad = CAST(pFecCad AS DATE), Id_Num_Recibo = vRecibo, Fec_Recibo = NOW()
    WHERE Id_Fol_Tarima = pId_Fol_Tarima;
    SELECT Id_Fol_Tarima, Id_Num_SKU, Cap_Empaque, Cant_Recibida, Cve_UnidadMedida, Fec_Caducidad, Id_Num_Recibo
    FROM Tarima WHERE Id_Fol_Tarima = pId_Fol_Tarima;
END //

-- sin control de calidad: la misma recepcion, sin fecha de caducidad
CREATE OR REPLACE PROCEDURE emu_RecibirTarima_pUP(pId_Fol_Tarima INT, pId_Num_SKU INT, pCap_Empaque DECIMAL(12,3),
    pCant_Recibida DECIMAL(12,3), pCve_UnidadMedida VARCHAR(10))
BEGIN
    CALL emu_RecibirTarima_Calidad_pUP(pId_Fol_Tarima, pId_Num_SKU, pCap_Empaque, pCant_Recibida, pCve_UnidadMedida, NULL);
END //

CREATE OR REPLACE PROCEDURE emu_FinalizarRecibo_pUP(pCve_Movimiento VARCHAR(10), pId_Num_Cita INT, pId_Num_Localidad INT)
BEGIN
    DECLARE vRecibo INT;
    SELECT Id_Num_Recibo INTO vRecibo FROM Recibo
    WHERE Id_Num_Cita = pId_Num_Cita AND Id_Num_Localidad = pId_Num_Localidad AND Usuario = fnUsuario() AND Cve_Estatus = 'A';
    IF vRecibo IS NULL THEN
        SIGNAL SQLSTATE '45000' SET MESSAGE_TEXT = 'No hay recibo abierto de la cita en el anden';
    END IF;
    UPDATE Recibo SET Cve_Estatus = 'C', Cve_Movimiento = pCve_Movimiento, Fec_Fin = NOW() WHERE Id_Num_Recibo = vRecibo;
    SELECT r.Id_Num_Recibo, r.Id_Num_Cita, r.Cve_Estatus, COUNT(t.Id_Fol_Tarima) AS Tarimas_Recibidas,
        IFNULL(SUM(t.Cant_Recibida), 0) AS Cant_Recibida
    FROM Recibo r LEFT JOIN Tarima t ON t.Id_Num_Recibo = r.Id_Num_Recibo
    WHERE r.Id_Num_Recibo = vRecibo GROUP BY r.Id_Num_Recibo, r.Id_Num_Cita, r.Cve_Estatus;
END //

DELIMITER ;

-- cuenta del log (usuario_log de Web.config; clave_log es esta clave cifrada) y rol de los operadores
CREATE USER IF NOT EXISTS 'usrlog'@'localhost' IDENTIFIED BY 'TraceLog#2026';
GRANT EXECUTE ON PROCEDURE garbeLix.logRegistraTraceAplicacion_pUP TO 'usrlog'@'localhost';
GRANT EXECUTE ON PROCEDURE garbeLix.logRegistraErrorAplicacion_pUP TO 'usrlog'@'localhost';
CREATE ROLE IF NOT EXISTS operador;
GRANT EXECUTE ON PROCEDURE garbeLix.cnxSesion_pUP TO operador;
GRANT EXECUTE ON PROCEDURE garbeLix.ValidaAcceso TO operador;
GRANT EXECUTE ON PROCEDURE garbeLix.CrearSesion_pUP TO operador;
GRANT EXECUTE ON PROCEDURE garbeLix.emu_BuscarMenu_pUP_v2 TO operador;
GRANT EXECUTE ON PROCEDURE garbeLix.emu_TrabajoAsignado TO operador;
GRANT EXECUTE ON PROCEDURE garbeLix.emu_InicioRecibo_pUP TO operador;
GRANT EXECUTE ON PROCEDURE garbeLix.emu_CargarInfoCitaRecibo_pUP TO operador;
GRANT EXECUTE ON PROCEDURE garbeLix.emu_ValidaTarima_pUP TO operador;
GRANT EXECUTE ON PROCEDURE garbeLix.emu_RecibirTarima_pUP TO operador;
GRANT EXECUTE ON PROCEDURE garbeLix.emu_RecibirTarima_Calidad_pUP TO operador;
GRANT EXECUTE ON PROCEDURE garbeLix.emu_FinalizarRecibo_pUP TO operador;
