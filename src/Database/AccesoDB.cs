using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using Newtonsoft.Json;
using garbeLix.Clases;

namespace garbeLix.Database
{
    class AccesoDB
    {
        //variables publicas para la conexion
        public String lservidor = System.Configuration.ConfigurationManager.AppSettings["servidor"].ToString();
        /// <summary>
        /// A missing key gives null and ToString then throws, so building an AccesoDB fails if any
        /// of these settings is absent.
        /// </summary>
        public String lbasedatos = System.Configuration.ConfigurationManager.AppSettings["basedatos"].ToString();
        public String lusuario_log = System.Configuration.ConfigurationManager.AppSettings["usuario_log"].ToString();
        public String lclave_log = System.Configuration.ConfigurationManager.AppSettings["clave_log"].ToString();

        /// <summary>
        /// Valida que exista la licencia del cliente (empresa) en su ambiente
        /// </summary>
        public String ValidaAcceso(int pAmbiente, string pUsuario, string pClave, int pId_Num_Aplicacion, String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base, String pLic_Cliente, String pLic_Ambiente)
        {
            //variable de uso local
            TraceLog Log = new TraceLog();
            string result = string.Empty;
            DataSet ds = new DataSet(); //dataset de salida
            //variables de conexion
            SqlConnection conn = new SqlConnection();
            clsStoredProcedure sp = new clsStoredProcedure(conn);

            // Server and database come from configuration, while the login is the caller's own
            // user and password. The builder quotes values, so a password such as Cla;ve stays one
            // value. Null credentials become empty.
            String strcnx = new SqlConnectionStringBuilder { DataSource = lservidor, InitialCatalog = lbasedatos, UserID = pUsuario ?? string.Empty, Password = pClave ?? string.Empty }.ConnectionString;

            try
            {
                //+++++++adecuar cadena de conexcion
                conn.ConnectionString = strcnx;
                //abrir la conexion y ejecutar comando
                sp.reset();
                // The order must match the procedure's parameters, since they go as @p0 then @p1.
                // For example: exec ValidaAcceso 'EMPRESA', 'PROD'.
                sp.parametros.add(pLic_Cliente);
                sp.parametros.add(pLic_Ambiente);

                // exec opens the connection itself. It fills sp.sql before opening, so even a
                // failed login leaves the attempted command for the error trace.
                ds = sp.exec("ValidaAcceso ");
                //+++++graba trace dentro de store procedurew+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql);
                // The trace is written only after exec succeeds.
                Log.GrabaTrace(pUsuario, sp.sql);
                //+++++++++++++++++++++++++++++++++

                conn.Close();
                // Json.NET writes the DataSet keyed by table name, for example
                // {"Table":[{"Id_Num_cnxSesion":5,"Almacen":"01"}]}.
                string salida = JsonConvert.SerializeObject(ds);
                return salida;
            }
            catch (Exception ex)
            {
                // Failures come back as text rather than an exception, for example ERROR[Login
                // failed for user 'x'.]. Callers tell them apart by the ERROR[ prefix.
                result = "ERROR[" + ex.Message + "]";
                // The connection is open only if the failure came after exec opened it.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
                //+++++++graba log del sql que cause err+++++
                Log.Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion, pNom_Equipo, Id_Num_cnxSesion, Forma_Base, sp.sql, true, result);
                // The same ERROR text goes to the session trace, the trace log and the error log.
                Log.GrabaTrace(pUsuario, sp.sql, true, result);
                //++++++++++++++++++++++++++++++++++++++++++
                Log.GrabaError(result);
                return result;
            }
        }
        /// <summary>
        /// Crea la sesion del usuario en el equipo y devuelve el parametro de almacen
        /// </summary>
        public String CrearSesion_pUP(int pAmbiente, string pUsuario, string pClave, int pId_Num_Aplicacion, String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base)
        {
            //variable de uso local
            TraceLog Log = new TraceLog();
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
                // Application id then equipment name become @p0 and @p1. For example: exec
                // CrearSesion_pUP 1, 'E1'.
                sp.parametros.add(pId_Num_Aplicacion);
                sp.parametros.add(pNom_Equipo);

                ds = sp.exec("CrearSesion_pUP ");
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
                // This follows the same error path as ValidaAcceso: nothing is thrown and the
                // ERROR[...] text is returned.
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
    }
}
