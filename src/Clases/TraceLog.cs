/*
 * Records session commands, trace lines and error messages, either through SQL Server stored
 * procedures or by appending to text files, with switches, paths and credentials read from
 * appSettings. Registrar_Session_Comando runs the session procedure with the caller's own login,
 * then hands the executed SQL to GrabaTrace; on failure it records the session once more as an
 * error and calls GrabaTrace and GrabaError. GrabaTrace and GrabaError write files unless
 * activarlog_error_archivo is NO, in which case they defer to GrabaTraceDB and GrabaErrorDB, which
 * connect with a separate log account.
 */
using System;
using System.Web;
using Encriptar_DesEncriptar;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.Text.RegularExpressions;


namespace garbeLix.Clases
{
    class TraceLog
    {
        /// <summary>
        /// Read when each instance is built, so every key must exist in appSettings: ToString on a
        /// missing (null) setting throws and the constructor fails. Registrar_Session_Comando uses
        /// lservidor and lbasedatos, while the database trace methods read their own copies of
        /// these settings.
        /// </summary>
        public string lservidor = System.Configuration.ConfigurationManager.AppSettings["servidor"].ToString();
        public string lbasedatos = System.Configuration.ConfigurationManager.AppSettings["basedatos"].ToString();
        public String lusuario_log = System.Configuration.ConfigurationManager.AppSettings["usuario_log"].ToString();
        public String lclave_log = System.Configuration.ConfigurationManager.AppSettings["clave_log"].ToString();

        public TraceLog()
        {
        }

        /// <summary>
        /// Runs cnxSesion_pUP with the caller's login, passing ten positional parameters whose
        /// order must match the procedure's parameter list, with the encryption flag last.
        /// </summary>
        public void Registrar_Session_Comando(int pAmbiente, String pUsuario, String pClave, int pId_Num_Aplicacion,
        String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base, String pCveOperacion,
        int pId_Usuario, String pDesc_Comando, String pDesc_Error, int pBit_Error)
        {
            string mensajeError = String.Empty;
            SqlConnection sqlConn = new SqlConnection();
            clsStoredProcedure stpr = new clsStoredProcedure(sqlConn);
            CCryptorEngine encriptador = new CCryptorEngine();
            // SqlConnectionStringBuilder turns a null user or password into an empty value and
            // quotes special characters, unlike the concatenated strings in the trace methods.
            string StrConnString = new SqlConnectionStringBuilder { DataSource = lservidor, InitialCatalog = lbasedatos, UserID = pUsuario ?? string.Empty, Password = pClave ?? string.Empty }.ConnectionString;
            String lencriptar = System.Configuration.ConfigurationManager.AppSettings["Encriptar"].ToString();
            int p_Encriptar = 0;
            // Only the exact value SI turns on encryption; p_Encriptar is then sent as 1,
            // otherwise 0, so the stored row says whether the command text is encrypted.
            if (lencriptar == "SI")
            {
                // ENCRIPTAR ANTES DE GUARDAR EN TABLAS TRACE
                pDesc_Comando = encriptador.Encriptar(pDesc_Comando);
                p_Encriptar = 1;
            }
            try
            {
                // The connection string is assigned inside the try, so a malformed string is
                // caught and recorded like any other failure.
                sqlConn.ConnectionString = StrConnString;
                stpr.reset();
                stpr.parametros.add(pCveOperacion);
                stpr.parametros.add(pId_Usuario);
                stpr.parametros.add(pId_Num_Aplicacion);
                stpr.parametros.add(Id_Num_cnxSesion);
                stpr.parametros.add(pNom_Equipo);
                stpr.parametros.add(Forma_Base);
                stpr.parametros.add(pDesc_Comando);
                stpr.parametros.add(pDesc_Error);
                stpr.parametros.add(pBit_Error);
                stpr.parametros.add(p_Encriptar);
                stpr.exec("cnxSesion_pUP");

                // On success, stpr.sql is passed on as the trace command, and GrabaTrace decides
                // whether it goes to a file or to the trace table.
                GrabaTrace(pUsuario, stpr.sql);
                sqlConn.Close();
            }
            catch (Exception Ex)
            {
                // Wraps the exception text, so a message X becomes ERROR[X], and this same string
                // goes to the session record, the trace and the error log.
                mensajeError = "ERROR[" + Ex.Message + "]";
                if (sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                }
                // Only a first-level failure is re-recorded. The nested call through
                // Graba_Sesion_Trace carries pBit_Error 1, so if it also fails it skips this
                // branch and the recursion stops after one retry.
                if (pBit_Error == 0)
                {
                    // Passes stpr.sql as the command, so the nested call applies the Encriptar
                    // setting to that text again, with operation M and user id 0 supplied by the
                    // overload.
                    Graba_Sesion_Trace(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion,
                       pNom_Equipo, Id_Num_cnxSesion, Forma_Base, stpr.sql,
                       true, mensajeError);
                }

                // These run after the retry, so any trace or error lines from a failed nested call
                // come before the ones for this failure.
                GrabaTrace(pUsuario, stpr.sql, true, mensajeError);
                GrabaError(mensajeError);
            }
        }

        /// <summary>
        /// Records a normal session command with operation code M, user id 0, an empty error text
        /// and error bit 0.
        /// </summary>
        public void Graba_Sesion_Trace(int pAmbiente, String pUsuario, String pClave, int pId_Num_Aplicacion,
                                  String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base, String pDesc_Comando)
        {
            Registrar_Session_Comando(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion,
                                      pNom_Equipo, Id_Num_cnxSesion, Forma_Base, "M",
                                      0, pDesc_Comando, "", 0);
        }
        /// <summary>
        /// Records a failed command with the given message; the error bit sent is fixed at 1
        /// whatever pError holds, which is what bounds the retry in Registrar_Session_Comando.
        /// </summary>
        public void Graba_Sesion_Trace(int pAmbiente, String pUsuario, String pClave, int pId_Num_Aplicacion,
                          String pNom_Equipo, int Id_Num_cnxSesion, String Forma_Base, String pDesc_Comando,
                          Boolean pError, String pMensajeError)
        {
            Registrar_Session_Comando(pAmbiente, pUsuario, pClave, pId_Num_Aplicacion,
                                      pNom_Equipo, Id_Num_cnxSesion, Forma_Base, "M",
                                      0, pDesc_Comando, pMensajeError, 1);
        }

        /// <summary>
        /// Writes one trace row through logRegistraTraceAplicacion_pUP using the log account,
        /// unless activartrace is exactly NO. The two argument-less add calls fill the positions
        /// where the other overload passes its error flag and message.
        /// </summary>
        public void GrabaTraceDB(String pUsuario, string pComando)
        {
            // Desactivado 
            if (System.Configuration.ConfigurationManager.AppSettings["activartrace"].ToString() == "NO")
                return;

            CCryptorEngine encriptador = new CCryptorEngine();
            String lservidor = System.Configuration.ConfigurationManager.AppSettings["servidor"].ToString();
            String lbasedatos = System.Configuration.ConfigurationManager.AppSettings["basedatos"].ToString();
            String lusuario_log = System.Configuration.ConfigurationManager.AppSettings["usuario_log"].ToString();
            string lclave_log = System.Configuration.ConfigurationManager.AppSettings["clave_log"].ToString();
            string lencriptar = System.Configuration.ConfigurationManager.AppSettings["Encriptar"].ToString();
            // clave_log is expected in encrypted form and is decrypted here before it goes into
            // the connection string.
            string lclave_log_desencriptar = encriptador.Desencriptar(lclave_log);


            string mensajeError = String.Empty;
            SqlConnection sqlConn = new SqlConnection();
            clsStoredProcedure stpr = new clsStoredProcedure(sqlConn);
            // Built by plain concatenation, so the setting values must not contain semicolons or
            // other connection-string delimiters.
            string StrConnString = "server=" + lservidor + ";database=" + lbasedatos + ";uid=" + lusuario_log + ";pwd=" + lclave_log_desencriptar;
            int p_Encriptar = 0;
            if (lencriptar == "SI")
            {
                // ENCRIPTAR ANTES DE GUARDAR EN TABLAS TRACE
                pComando = encriptador.Encriptar(pComando);
                p_Encriptar = 1;
            }
            try
            {
                sqlConn.ConnectionString = StrConnString;
                stpr.reset();
                stpr.parametros.add(pUsuario);
                stpr.parametros.add(pComando);
                stpr.parametros.add();
                stpr.parametros.add();
                stpr.parametros.add(p_Encriptar);
                stpr.exec("logRegistraTraceAplicacion_pUP");
                sqlConn.Close();
            }
            catch (Exception Ex)
            {
                mensajeError = "ERROR[" + Ex.Message + "]";
                if (sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                }
                // A failed trace write goes to GrabaErrorDB, which never calls back into the trace
                // methods, so the chain ends after that one attempt.
                GrabaErrorDB(mensajeError);
            }
        }

        /// <summary>
        /// Same flow as the two-argument overload, but it passes the error flag and message as the
        /// third and fourth procedure parameters.
        /// </summary>
        public void GrabaTraceDB(String pUsuario, string pComando, Boolean pError, String pMensajeError)
        {
            // Desactivado 
            if (System.Configuration.ConfigurationManager.AppSettings["activartrace"].ToString() == "NO")
                return;

            CCryptorEngine encriptador = new CCryptorEngine();
            String lservidor = System.Configuration.ConfigurationManager.AppSettings["servidor"].ToString();
            String lbasedatos = System.Configuration.ConfigurationManager.AppSettings["basedatos"].ToString();
            String lusuario_log = System.Configuration.ConfigurationManager.AppSettings["usuario_log"].ToString();
            string lclave_log = System.Configuration.ConfigurationManager.AppSettings["clave_log"].ToString();
            string lencriptar = System.Configuration.ConfigurationManager.AppSettings["Encriptar"].ToString();
            string lclave_log_desencriptar = encriptador.Desencriptar(lclave_log);

            string mensajeError = String.Empty;
            SqlConnection sqlConn = new SqlConnection();
            clsStoredProcedure stpr = new clsStoredProcedure(sqlConn);
            string StrConnString = "server=" + lservidor + ";database=" + lbasedatos + ";uid=" + lusuario_log + ";pwd=" + lclave_log_desencriptar;
            int p_Encriptar = 0;
            if (lencriptar == "SI")
            {
                // ENCRIPTAR ANTES DE GUARDAR EN TABLAS TRACE
                pComando = encriptador.Encriptar(pComando);
                p_Encriptar = 1;
            }
            try
            {
                sqlConn.ConnectionString = StrConnString;
                stpr.reset();
                stpr.parametros.add(pUsuario);
                stpr.parametros.add(pComando);
                stpr.parametros.add(pError);
                stpr.parametros.add(pMensajeError);
                stpr.parametros.add(p_Encriptar);
                stpr.exec("logRegistraTraceAplicacion_pUP");

                sqlConn.Close();
            }
            catch (Exception Ex)
            {
                mensajeError = "ERROR[" + Ex.Message + "]";
                if (sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                }
                GrabaErrorDB(mensajeError);
            }
        }
        /// <summary>
        /// Writes the message through logRegistraErrorAplicacion_pUP with the log account. Unlike
        /// the trace methods, it is not switched off by activartrace, and a failure here is caught
        /// with nothing further recorded.
        /// </summary>
        public void GrabaErrorDB(string pError)
        {
            CCryptorEngine encriptador = new CCryptorEngine();
            String lservidor = System.Configuration.ConfigurationManager.AppSettings["servidor"].ToString();
            String lbasedatos = System.Configuration.ConfigurationManager.AppSettings["basedatos"].ToString();
            String lusuario_log = System.Configuration.ConfigurationManager.AppSettings["usuario_log"].ToString();
            string lclave_log = System.Configuration.ConfigurationManager.AppSettings["clave_log"].ToString();
            string lclave_log_desencriptar = encriptador.Desencriptar(lclave_log);
            string mensajeError = String.Empty;

            SqlConnection sqlConn = new SqlConnection();
            clsStoredProcedure stpr = new clsStoredProcedure(sqlConn);
            string StrConnString = "server=" + lservidor + ";database=" + lbasedatos + ";uid=" + lusuario_log + ";pwd=" + lclave_log_desencriptar;
            try
            {
                sqlConn.ConnectionString = StrConnString;
                stpr.reset();
                stpr.parametros.add(pError);
                stpr.exec("logRegistraErrorAplicacion_pUP");
                sqlConn.Close();
            }
            catch (Exception Ex)
            {
                mensajeError = "ERROR[" + Ex.Message + "]";
                if (sqlConn.State == ConnectionState.Open)
                {
                    sqlConn.Close();
                }
            }
        }

        /// <summary>
        /// Appends one line to a per-user daily file, or defers to GrabaTraceDB when
        /// activarlog_error_archivo is exactly NO. The line is written only when activartrace is
        /// exactly SI; any other value still creates the folder but writes nothing.
        /// </summary>
        public void GrabaTrace(String pUsuario, string pComando)
        {
            if (System.Configuration.ConfigurationManager.AppSettings["activarlog_error_archivo"].ToString() == "NO")
            {
                GrabaTraceDB(pUsuario, pComando);
                return;
            }

            try
            {
                string lCarpetaArchivos = System.Configuration.ConfigurationManager.AppSettings["carpeta_archivos"].ToString();
                string lTraceActivo = System.Configuration.ConfigurationManager.AppSettings["activartrace"].ToString();
                string lrutaInicial = System.Configuration.ConfigurationManager.AppSettings["ruta_inicial"].ToString();
                // The folder is ruta_inicial, a backslash, carpeta_archivos and a trailing
                // backslash, so settings R and F give R\F\.
                lrutaInicial = lrutaInicial + "\\" + lCarpetaArchivos + "\\";
                if (!System.IO.Directory.Exists(lrutaInicial))
                {
                    System.IO.Directory.CreateDirectory(lrutaInicial);
                }
                if (lTraceActivo == "SI")
                {
                    // Removes CRLF, lone CR and lone LF so a multi-line command stays on one log
                    // line.
                    string lcomando = Regex.Replace(pComando, "\\r\\n?|\\n", "");
                    // Month and day are not zero-padded: user u on month 3, day 7 of year Y writes
                    // to u_Y_3_7.log, giving each user one file per day.
                    string linfo_file = lrutaInicial + pUsuario + "_" + DateTime.Now.Year + "_" + DateTime.Now.Month + "_" + DateTime.Now.Day + ".log";

                    try
                    {
                        System.IO.StreamWriter sW = new System.IO.StreamWriter(linfo_file, true);
                        String lFechahoy = String.Format("{0:dd}/{0:MM}/{0:yyyy} {0:HH}:{0:mm}:{0:ss}", DateTime.Now);
                        // The line holds the command, two tabs, -->, two tabs, then the local time
                        // as dd/MM/yyyy HH:mm:ss.
                        String lcadena = String.Format("{0}\t\t{1}\t\t{2}", lcomando, "-->", lFechahoy);
                        sW.WriteLine(lcadena);
                        sW.Close();
                        sW = null;
                    }
                    catch
                    {

                    }
                }
            }
            catch (Exception Ex)
            {
                // Reached when reading settings, creating the folder or Regex.Replace on a null
                // command fails, because write failures inside are swallowed earlier. The message
                // goes to ruta_archivos joined directly to archivo_error, so ruta_archivos must
                // end with its own separator.
                try
                {
                    String lruta_archivo_error = System.Configuration.ConfigurationManager.AppSettings["ruta_archivos"].ToString();
                    String larchivo_error = System.Configuration.ConfigurationManager.AppSettings["archivo_error"].ToString();

                    String lruta_completa_error = lruta_archivo_error + larchivo_error;
                    System.IO.StreamWriter sW = new System.IO.StreamWriter(lruta_completa_error, true);
                    String lFechahoy = String.Format("{0:dd}/{0:MM}/{0:yyyy} {0:HH}:{0:mm}:{0:ss}", DateTime.Now);
                    String lcadena = String.Format("{0}\t\t{1}\t\t{2}", Ex.Message, "-->", lFechahoy);
                    sW.WriteLine(lcadena);
                    sW.Close();
                    sW = null;
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Same flow as the two-argument GrabaTrace; the error flag and message reach only the
        /// database path, and the file line holds just the command.
        /// </summary>
        public void GrabaTrace(String pUsuario, string pComando, Boolean pError, String pMensajeError)
        {
            if (System.Configuration.ConfigurationManager.AppSettings["activarlog_error_archivo"].ToString() == "NO")
            {
                GrabaTraceDB(pUsuario, pComando, pError, pMensajeError);
                return;
            }
            try
            {
                string lCarpetaArchivos = System.Configuration.ConfigurationManager.AppSettings["carpeta_archivos"].ToString();
                string lTraceActivo = System.Configuration.ConfigurationManager.AppSettings["activartrace"].ToString();
                string lrutaInicial = System.Configuration.ConfigurationManager.AppSettings["ruta_inicial"].ToString();
                lrutaInicial = lrutaInicial + "\\" + lCarpetaArchivos + "\\";
                if (!System.IO.Directory.Exists(lrutaInicial))
                {
                    System.IO.Directory.CreateDirectory(lrutaInicial);
                }
                if (lTraceActivo == "SI")
                {
                    string lcomando = Regex.Replace(pComando, "\\r\\n?|\\n", "");
                    string linfo_file = lrutaInicial + pUsuario + "_" + DateTime.Now.Year + "_" + DateTime.Now.Month + "_" + DateTime.Now.Day + ".log";

                    try
                    {
                        System.IO.StreamWriter sW = new System.IO.StreamWriter(linfo_file, true);
                        String lFechahoy = String.Format("{0:dd}/{0:MM}/{0:yyyy} {0:HH}:{0:mm}:{0:ss}", DateTime.Now);
                        String lcadena = String.Format("{0}\t\t{1}\t\t{2}", lcomando, "-->", lFechahoy);
                        sW.WriteLine(lcadena);
                        sW.Close();
                        sW = null;
                    }
                    catch
                    {

                    }
                }
            }
            catch (Exception Ex)
            {
                try
                {
                    String lruta_archivo_error = System.Configuration.ConfigurationManager.AppSettings["ruta_archivos"].ToString();
                    String larchivo_error = System.Configuration.ConfigurationManager.AppSettings["archivo_error"].ToString();

                    String lruta_completa_error = lruta_archivo_error + larchivo_error;
                    System.IO.StreamWriter sW = new System.IO.StreamWriter(lruta_completa_error, true);
                    String lFechahoy = String.Format("{0:dd}/{0:MM}/{0:yyyy} {0:HH}:{0:mm}:{0:ss}", DateTime.Now);
                    String lcadena = String.Format("{0}\t\t{1}\t\t{2}", Ex.Message, "-->", lFechahoy);
                    sW.WriteLine(lcadena);
                    sW.Close();
                    sW = null;
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Appends a timestamped message to archivo_error under ruta_inicial and carpeta_archivos
        /// when activarlog_error is exactly SI, or defers to GrabaErrorDB when
        /// activarlog_error_archivo is exactly NO.
        /// </summary>
        public void GrabaError(string pError)
        {
            if (System.Configuration.ConfigurationManager.AppSettings["activarlog_error_archivo"].ToString() == "NO")
            {
                GrabaErrorDB(pError);
                return;
            }
            try
            {
                string lCarpetaArchivos = System.Configuration.ConfigurationManager.AppSettings["carpeta_archivos"].ToString();
                string larchivo_error = System.Configuration.ConfigurationManager.AppSettings["archivo_error"].ToString();
                string lactivarlogerror = System.Configuration.ConfigurationManager.AppSettings["activarlog_error"].ToString();
                string lrutaInicial = System.Configuration.ConfigurationManager.AppSettings["ruta_inicial"].ToString();
                lrutaInicial = lrutaInicial + "\\" + lCarpetaArchivos + "\\";
                if (!System.IO.Directory.Exists(lrutaInicial))
                {
                    System.IO.Directory.CreateDirectory(lrutaInicial);
                }
                if (lactivarlogerror == "SI")
                {
                    string lArchivoError = lrutaInicial + larchivo_error;
                    try
                    {
                        System.IO.StreamWriter sW = new System.IO.StreamWriter(lArchivoError, true);
                        // The line is dd/MM/yyyy HH:mm:ss, one tab, then the message, so the time
                        // comes first here but last in the trace lines.
                        sW.WriteLine(String.Format("{0:dd}/{0:MM}/{0:yyyy} {0:HH}:{0:mm}:{0:ss}\t{1}", DateTime.Now, pError));
                        sW.Close();
                        sW = null;
                    }
                    catch
                    {

                    }
                }

            }
            catch (Exception Ex)
            {
                // A failure in the settings or folder step lands in ruta_archivos plus
                // archivo_error, the same fallback file the trace methods use, and a failure
                // writing it is swallowed.
                try
                {
                    String lruta_archivo_error = System.Configuration.ConfigurationManager.AppSettings["ruta_archivos"].ToString();
                    String larchivo_error = System.Configuration.ConfigurationManager.AppSettings["archivo_error"].ToString();

                    String lruta_completa_error = lruta_archivo_error + larchivo_error;
                    System.IO.StreamWriter sW = new System.IO.StreamWriter(lruta_completa_error, true);
                    String lFechahoy = String.Format("{0:dd}/{0:MM}/{0:yyyy} {0:HH}:{0:mm}:{0:ss}", DateTime.Now);
                    String lcadena = String.Format("{0}\t\t{1}\t\t{2}", Ex.Message, "-->", lFechahoy);
                    sW.WriteLine(lcadena);
                    sW.Close();
                    sW = null;
                }
                catch
                {

                }
            }
        }
    }
}
