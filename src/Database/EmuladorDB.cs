/*
 * Runs one SQL Server stored procedure per public method and returns its DataSet as JSON text, or
 * "ERROR[message]" when anything inside the try fails. Each method follows the same path: it
 * builds a connection string from the configured server and database with the caller's pUsuario
 * and pClave, and hands a new connection to a clsStoredProcedure. It then adds its step values in
 * order, if it has any, and calls exec with the procedure name. Finally it writes session and
 * trace logs with sp.sql, closes the connection and serializes the result. Each call creates its
 * own connection, helper and TraceLog, so calls share only the configuration fields. Both outcomes
 * are plain strings, and callers tell them apart by the ERROR[ prefix.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using garbeLix.Clases;

namespace garbeLix.Database
{
    /// <summary>
    /// No access modifier is given, so the class is internal and reachable only inside this
    /// assembly.
    /// </summary>
    class EmuladorDB
    {
        //variables publicas para la conexion
        public String lservidor = System.Configuration.ConfigurationManager.AppSettings["servidor"].ToString();
        /// <summary>
        /// These initializers run on every construction and call ToString on each AppSettings
        /// value. lservidor and lbasedatos become the DataSource and InitialCatalog of every
        /// connection string built below.
        /// </summary>
        public String lbasedatos = System.Configuration.ConfigurationManager.AppSettings["basedatos"].ToString();
        public String lusuario_log = System.Configuration.ConfigurationManager.AppSettings["usuario_log"].ToString();
        public String lclave_log = System.Configuration.ConfigurationManager.AppSettings["clave_log"].ToString();

        /// <summary>
        /// Lista de menu a cargar en pantalla menu usuario
        /// </summary>
        public String emu_BuscarMenu_pUP_v2(int pAmbiente, string pUsuario, string pClave, int pId_Num_Aplicacion, String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base)
        {
            //variable de uso local
            TraceLog Log = new TraceLog();
            // Returns the menu as JSON. The only value sent to the procedure is
            // pId_Num_Aplicacion; pUsuario and pClave feed the connection, and the rest feed the
            // logs.
            string result = string.Empty;
            DataSet ds = new DataSet(); //dataset de salida
            //variables de conexion
            SqlConnection conn = new SqlConnection();
            // conn is a reference, so setting its ConnectionString later inside the try still
            // changes the object this helper was given.
            clsStoredProcedure sp = new clsStoredProcedure(conn);

            // The ?? string.Empty guards are needed because SqlConnectionStringBuilder setters
            // reject null, so a null user or pClave becomes an empty value instead of throwing.
            // pAmbiente plays no part in choosing the server.
            String strcnx = new SqlConnectionStringBuilder { DataSource = lservidor, InitialCatalog = lbasedatos, UserID = pUsuario ?? string.Empty, Password = pClave ?? string.Empty }.ConnectionString;

            try
            {
                //+++++++adecuar cadena de conexcion
                conn.ConnectionString = strcnx;
                //abrir la conexion y ejecutar comando
                sp.reset();
                // Values are added without names, so the order of the add calls is what lines them
                // up with the procedure's inputs.
                sp.parametros.add(pId_Num_Aplicacion);
                // The procedure name carries a trailing space, and every exec call in this class
                // is written the same way.
                ds = sp.exec("emu_BuscarMenu_pUP_v2 ");

                //+++++graba trace dentro de store procedurew+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql);
                // Logging runs after exec succeeds but before Close. If either log call throws,
                // control goes to the catch, and the caller gets an ERROR string even though the
                // procedure already ran.
                Log.GrabaTrace(pUsuario, sp.sql);
                //+++++++++++++++++++++++++++++++++

                conn.Close();
                // Newtonsoft writes a DataSet as an object keyed by table name, each table an
                // array of row objects; one table T with a row Id=1 becomes {"T":[{"Id":1}]}.
                string salida = JsonConvert.SerializeObject(ds);
                return salida;
            }
            catch (Exception ex)
            {
                result = "ERROR[" + ex.Message + "]";
                // This method never calls Open itself, so checking the state is how the catch
                // finds out whether the connection was left open.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                //+++++++graba log del sql que cause err+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql, true, result);
                // Both trace calls repeat the success-path arguments, adding true and the ERROR
                // text.
                Log.GrabaTrace(pUsuario, sp.sql, true, result);
                //++++++++++++++++++++++++++++++++++++++++++
                Log.GrabaError(result);
                // Example: an exception with message "Login failed" returns "ERROR[Login failed]"
                // after the trace and error logs are written.
                return result;
            }
        }
        /// <summary>
        /// Retorna el o los trabajos asignados a un usuario
        /// </summary>
        public String emu_TrabajoAsignado(int pAmbiente, string pUsuario, string pClave, int pId_Num_Aplicacion, String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base)
        {
            //variable de uso local
            TraceLog Log = new TraceLog();
            // Returns the assigned work as JSON. The procedure receives no parameters, so the only
            // caller-specific input it gets is the login in the connection string.
            string result = string.Empty;
            DataSet ds = new DataSet(); //dataset de salida
            //variables de conexion
            SqlConnection conn = new SqlConnection();
            clsStoredProcedure sp = new clsStoredProcedure(conn);

            String strcnx = new SqlConnectionStringBuilder { DataSource = lservidor, InitialCatalog = lbasedatos, UserID = pUsuario ?? string.Empty, Password = pClave ?? string.Empty }.ConnectionString;

            try
            {
                //+++++++adecuar cadena de conexcion
                conn.ConnectionString = strcnx;
                //abrir la conexion y ejecutar comando
                sp.reset();
                // No add calls come before exec, so the procedure runs with an empty parameter
                // list after reset.
                ds = sp.exec("emu_TrabajoAsignado ");
                //+++++graba trace dentro de store procedurew+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql);
                Log.GrabaTrace(pUsuario, sp.sql);
                //+++++++++++++++++++++++++++++++++

                conn.Close();
                // On success, result stays empty and is never returned; only the catch path uses
                // it.
                string salida = JsonConvert.SerializeObject(ds);
                return salida;
            }
            catch (Exception ex)
            {
                result = "ERROR[" + ex.Message + "]";
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                //+++++++graba log del sql que cause err+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql, true, result);
                Log.GrabaTrace(pUsuario, sp.sql, true, result);
                //++++++++++++++++++++++++++++++++++++++++++
                Log.GrabaError(result);
                return result;
            }
        }
        /// <summary>
        /// Inicia proceso de recibo con cita para pistoleo de entrada
        /// </summary>
        public String emu_InicioRecibo_pUP(int pAmbiente, string pUsuario, string pClave, int pId_Num_Aplicacion, String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base, String pCve_Movimiento, int pId_Num_Cita, int pId_Num_Localidad)
        {
            //variable de uso local
            TraceLog Log = new TraceLog();
            // Starts a receipt. pCve_Movimiento, pId_Num_Cita and pId_Num_Localidad go to the
            // procedure in that order: one string, then two ints.
            string result = string.Empty;
            DataSet ds = new DataSet(); //dataset de salida
            //variables de conexion
            SqlConnection conn = new SqlConnection();
            clsStoredProcedure sp = new clsStoredProcedure(conn);

            String strcnx = new SqlConnectionStringBuilder { DataSource = lservidor, InitialCatalog = lbasedatos, UserID = pUsuario ?? string.Empty, Password = pClave ?? string.Empty }.ConnectionString;

            try
            {
                //+++++++adecuar cadena de conexcion
                conn.ConnectionString = strcnx;
                //abrir la conexion y ejecutar comando
                sp.reset();
                // emu_FinalizarRecibo_pUP adds the same three values in the same order, so keep
                // the two lists in step when either one changes.
                sp.parametros.add(pCve_Movimiento);
                sp.parametros.add(pId_Num_Cita);
                sp.parametros.add(pId_Num_Localidad);

                // Trace writes happen only after exec returns, so a start that fails inside exec
                // is logged only through the catch path.
                ds = sp.exec("emu_InicioRecibo_pUP ");
                //+++++graba trace dentro de store procedurew+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql);
                Log.GrabaTrace(pUsuario, sp.sql);
                //+++++++++++++++++++++++++++++++++

                conn.Close();
                string salida = JsonConvert.SerializeObject(ds);
                return salida;
            }
            catch (Exception ex)
            {
                result = "ERROR[" + ex.Message + "]";
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                //+++++++graba log del sql que cause err+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql, true, result);
                Log.GrabaTrace(pUsuario, sp.sql, true, result);
                //++++++++++++++++++++++++++++++++++++++++++
                Log.GrabaError(result);
                return result;
            }
        }
        /// <summary>
        /// Retorna información de cita y recibo
        /// </summary>
        public String emu_CargarInfoCitaRecibo_pUP(int pAmbiente, string pUsuario, string pClave, int pId_Num_Aplicacion, String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base)
        {
            //variable de uso local
            TraceLog Log = new TraceLog();
            // Loads appointment and receipt information without sending any values, relying only
            // on the login, as emu_TrabajoAsignado does.
            string result = string.Empty;
            DataSet ds = new DataSet(); //dataset de salida
            //variables de conexion
            SqlConnection conn = new SqlConnection();
            clsStoredProcedure sp = new clsStoredProcedure(conn);

            String strcnx = new SqlConnectionStringBuilder { DataSource = lservidor, InitialCatalog = lbasedatos, UserID = pUsuario ?? string.Empty, Password = pClave ?? string.Empty }.ConnectionString;

            try
            {
                //+++++++adecuar cadena de conexcion
                conn.ConnectionString = strcnx;
                //abrir la conexion y ejecutar comando
                sp.reset();
                ds = sp.exec("emu_CargarInfoCitaRecibo_pUP ");
                //+++++graba trace dentro de store procedurew+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql);
                Log.GrabaTrace(pUsuario, sp.sql);
                //+++++++++++++++++++++++++++++++++

                conn.Close();
                string salida = JsonConvert.SerializeObject(ds);
                // Serialization runs after Close, which is fine because a DataSet holds its rows
                // in memory apart from the connection.
                return salida;
            }
            catch (Exception ex)
            {
                result = "ERROR[" + ex.Message + "]";
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                //+++++++graba log del sql que cause err+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql, true, result);
                Log.GrabaTrace(pUsuario, sp.sql, true, result);
                //++++++++++++++++++++++++++++++++++++++++++
                Log.GrabaError(result);
                return result;
            }
        }
        /// <summary>
        /// VAlida tarima a recibir
        /// </summary>
        public String emu_ValidaTarima_pUP(int pAmbiente, string pUsuario, string pClave, int pId_Num_Aplicacion, String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base, int pId_Fol_Tarima)
        {
            //variable de uso local
            TraceLog Log = new TraceLog();
            // Sends only the pallet number pId_Fol_Tarima and returns whatever the procedure
            // yields as JSON; no validation happens in this method.
            string result = string.Empty;
            DataSet ds = new DataSet(); //dataset de salida
            //variables de conexion
            SqlConnection conn = new SqlConnection();
            clsStoredProcedure sp = new clsStoredProcedure(conn);

            String strcnx = new SqlConnectionStringBuilder { DataSource = lservidor, InitialCatalog = lbasedatos, UserID = pUsuario ?? string.Empty, Password = pClave ?? string.Empty }.ConnectionString;

            try
            {
                //+++++++adecuar cadena de conexcion
                conn.ConnectionString = strcnx;
                //abrir la conexion y ejecutar comando
                sp.reset();

                // The int is added unchanged; nothing here checks its range, so zero or negative
                // numbers reach the procedure as given.
                sp.parametros.add(pId_Fol_Tarima);

                // Any result, even an empty DataSet, is serialized as JSON; an unknown pallet
                // becomes an ERROR string here only if exec throws.
                ds = sp.exec("emu_ValidaTarima_pUP ");
                //+++++graba trace dentro de store procedurew+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql);
                Log.GrabaTrace(pUsuario, sp.sql);
                //+++++++++++++++++++++++++++++++++

                conn.Close();
                string salida = JsonConvert.SerializeObject(ds);
                return salida;
            }
            catch (Exception ex)
            {
                result = "ERROR[" + ex.Message + "]";
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                //+++++++graba log del sql que cause err+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql, true, result);
                Log.GrabaTrace(pUsuario, sp.sql, true, result);
                //++++++++++++++++++++++++++++++++++++++++++
                Log.GrabaError(result);
                return result;
            }
        }
        /// <summary>
        /// Recibe tarima sin calidad
        /// </summary>
        public String emu_RecibirTarima_pUP(int pAmbiente, string pUsuario, string pClave, int pId_Num_Aplicacion, String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base, int pId_Fol_Tarima, int pId_Num_SKU, decimal pCap_Empaque, decimal pCant_Recibida, string pCve_UnidadMedida)
        {
            //variable de uso local
            TraceLog Log = new TraceLog();
            // Records a pallet receipt by sending five values in this order: pallet number, SKU
            // number, pack capacity, received quantity and unit code.
            string result = string.Empty;
            DataSet ds = new DataSet(); //dataset de salida
            //variables de conexion
            SqlConnection conn = new SqlConnection();
            clsStoredProcedure sp = new clsStoredProcedure(conn);

            String strcnx = new SqlConnectionStringBuilder { DataSource = lservidor, InitialCatalog = lbasedatos, UserID = pUsuario ?? string.Empty, Password = pClave ?? string.Empty }.ConnectionString;

            try
            {
                //+++++++adecuar cadena de conexcion
                conn.ConnectionString = strcnx;
                //abrir la conexion y ejecutar comando
                sp.reset();

                sp.parametros.add(pId_Fol_Tarima);
                //++++++
                sp.parametros.add(pId_Num_SKU);
                // Both decimals are passed unchanged; this method does not compare the received
                // quantity against pack capacity.
                sp.parametros.add(pCap_Empaque);
                sp.parametros.add(pCant_Recibida);
                // A null unit code goes to add as null; no default is applied here.
                sp.parametros.add(pCve_UnidadMedida);
                //++++++

                ds = sp.exec("emu_RecibirTarima_pUP ");
                //+++++graba trace dentro de store procedurew+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql);
                Log.GrabaTrace(pUsuario, sp.sql);
                //+++++++++++++++++++++++++++++++++

                conn.Close();
                string salida = JsonConvert.SerializeObject(ds);
                // This JSON is what the emu_RecibirTarima_pUP action in ReciboMciaController sends
                // back through Ok.
                return salida;
            }
            catch (Exception ex)
            {
                result = "ERROR[" + ex.Message + "]";
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                //+++++++graba log del sql que cause err+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql, true, result);
                Log.GrabaTrace(pUsuario, sp.sql, true, result);
                //++++++++++++++++++++++++++++++++++++++++++
                Log.GrabaError(result);
                return result;
            }
        }
        /// <summary>
        /// Recibe tarima con calidad
        /// </summary>
        public String emu_RecibirTarima_Calidad_pUP(int pAmbiente, string pUsuario, string pClave, int pId_Num_Aplicacion, String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base, int pId_Fol_Tarima, int pId_Num_SKU, decimal pCap_Empaque, decimal pCant_Recibida, string pCve_UnidadMedida, string pFecCad)
        {
            //variable de uso local
            TraceLog Log = new TraceLog();
            // Sends the same five values as emu_RecibirTarima_pUP and then pFecCad as a sixth. The
            // date stays a string, so its format is whatever the client sent.
            string result = string.Empty;
            DataSet ds = new DataSet(); //dataset de salida
            //variables de conexion
            SqlConnection conn = new SqlConnection();
            clsStoredProcedure sp = new clsStoredProcedure(conn);

            String strcnx = new SqlConnectionStringBuilder { DataSource = lservidor, InitialCatalog = lbasedatos, UserID = pUsuario ?? string.Empty, Password = pClave ?? string.Empty }.ConnectionString;

            try
            {
                //+++++++adecuar cadena de conexcion
                conn.ConnectionString = strcnx;
                //abrir la conexion y ejecutar comando
                sp.reset();

                sp.parametros.add(pId_Fol_Tarima);
                //++++++
                sp.parametros.add(pId_Num_SKU);
                sp.parametros.add(pCap_Empaque);
                sp.parametros.add(pCant_Recibida);
                sp.parametros.add(pCve_UnidadMedida);
                // pFecCad must stay last, after the unit code, in the add order.
                sp.parametros.add(pFecCad);
                //++++++

                ds = sp.exec("emu_RecibirTarima_Calidad_pUP ");
                //+++++graba trace dentro de store procedurew+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql);
                Log.GrabaTrace(pUsuario, sp.sql);
                //+++++++++++++++++++++++++++++++++

                conn.Close();
                string salida = JsonConvert.SerializeObject(ds);
                return salida;
            }
            catch (Exception ex)
            {
                result = "ERROR[" + ex.Message + "]";
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                //+++++++graba log del sql que cause err+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql, true, result);
                Log.GrabaTrace(pUsuario, sp.sql, true, result);
                //++++++++++++++++++++++++++++++++++++++++++
                Log.GrabaError(result);
                return result;
            }
        }
        /// <summary>
        /// Finaliza recibo 
        /// </summary>
        public String emu_FinalizarRecibo_pUP(int pAmbiente, string pUsuario, string pClave, int pId_Num_Aplicacion, String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base, String pCve_Movimiento, int pId_Num_Cita, int pId_Num_Localidad)
        {
            //variable de uso local
            TraceLog Log = new TraceLog();
            // Closes a receipt using the same three values and order as emu_InicioRecibo_pUP; the
            // two methods differ only in the procedure they call.
            string result = string.Empty;
            DataSet ds = new DataSet(); //dataset de salida
            //variables de conexion
            SqlConnection conn = new SqlConnection();
            clsStoredProcedure sp = new clsStoredProcedure(conn);

            String strcnx = new SqlConnectionStringBuilder { DataSource = lservidor, InitialCatalog = lbasedatos, UserID = pUsuario ?? string.Empty, Password = pClave ?? string.Empty }.ConnectionString;

            try
            {
                //+++++++adecuar cadena de conexcion
                conn.ConnectionString = strcnx;
                //abrir la conexion y ejecutar comando
                sp.reset();

                sp.parametros.add(pCve_Movimiento);
                sp.parametros.add(pId_Num_Cita);
                sp.parametros.add(pId_Num_Localidad);
                
                ds = sp.exec("emu_FinalizarRecibo_pUP ");
                //+++++graba trace dentro de store procedurew+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql);
                Log.GrabaTrace(pUsuario, sp.sql);
                //+++++++++++++++++++++++++++++++++

                conn.Close();
                string salida = JsonConvert.SerializeObject(ds);
                return salida;
            }
            catch (Exception ex)
            {
                // The error path matches every other method in this class: the ERROR text, a Close
                // only if the connection is open, two trace writes flagged true, then GrabaError.
                result = "ERROR[" + ex.Message + "]";
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                //+++++++graba log del sql que cause err+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql, true, result);
                Log.GrabaTrace(pUsuario, sp.sql, true, result);
                //++++++++++++++++++++++++++++++++++++++++++
                Log.GrabaError(result);
                // The ERROR string is returned instead of rethrowing, so failures inside this try
                // never reach the controller's own catch.
                return result;
            }
        }
    }
}
