/*
 * POST actions that each forward one request model to the EmuladorDB method of the same name and
 * return that method's string through Ok. Every action passes the seven shared session fields
 * first and then its step-specific values, by position. EmuladorDB methods catch exceptions inside
 * their own try blocks and return ERROR[...] themselves. The catch here handles what escapes them,
 * such as a null request body. Success and failure both reach the client as HTTP 200 with a string
 * body.
 */
using System;
using System.Web.Http;
using garbeLix.Database;
using garbeLix.Models.Request;

namespace garbeLix.Controllers
{
    public class ReciboMciaController : ApiController
    {
        /// <summary>
        /// Retorna Arbol de menu
        /// </summary>
        [HttpPost]
        public IHttpActionResult emu_BuscarMenu_pUP_v2(EntradaRequest infobase)
        {
            // A new EmuladorDB is built per request, and its field initializers read
            // configuration. This line sits before the try, so only exceptions from the call below
            // become an ERROR string.
            EmuladorDB emulador = new EmuladorDB();
            string valres = string.Empty;
            try
            {
                // The seven shared fields go in a fixed order, Id_Ambiente through Pantalla,
                // matching EmuladorDB's first seven parameters; Pantalla lands in Forma_Base.
                valres = emulador.emu_BuscarMenu_pUP_v2(infobase.Id_Ambiente, infobase.Usuario, infobase.Clave,
                    infobase.Aplicacion, infobase.Equipo, infobase.Sesion, infobase.Pantalla);
            }
            catch (Exception ex)
            {
                // Example: an exception with message "Invalid object" yields the body
                // "ERROR[Invalid object]" with status 200.
                valres = "ERROR[" + ex.Message + "]";
            }

            return Ok(valres);
        }
        /// <summary>
        /// Consultar si el operador tiene un trabajo asignado.
        /// </summary>
        [HttpPost]
        public IHttpActionResult emu_TrabajoAsignado(EntradaRequest infobase)
        {
            EmuladorDB emulador = new EmuladorDB();
            string valres = string.Empty;
            try
            {
                // Only the session fields are sent, and EmuladorDB forwards none of them to the
                // stored procedure; it uses them for the connection and its trace log.
                valres = emulador.emu_TrabajoAsignado(infobase.Id_Ambiente, infobase.Usuario, infobase.Clave,
                    infobase.Aplicacion, infobase.Equipo, infobase.Sesion, infobase.Pantalla);
            }
            catch (Exception ex)
            {
                valres = "ERROR[" + ex.Message + "]";
            }

            return Ok(valres);
        }
        /// <summary>
        /// Inicia recibo con cita para pistoleo de entrada de productos.
        /// </summary>
        [HttpPost]
        public IHttpActionResult emu_InicioRecibo_pUP(rmIniFinRequest recibo)
        {
            EmuladorDB emulador = new EmuladorDB();
            string valres = string.Empty;
            try
            {
                // Cve_Operacion, Id_Cita and Id_Anden fill pCve_Movimiento, pId_Num_Cita and
                // pId_Num_Localidad, so the names differ on each side.
                valres = emulador.emu_InicioRecibo_pUP(recibo.Id_Ambiente, recibo.Usuario, recibo.Clave,
                    recibo.Aplicacion, recibo.Equipo, recibo.Sesion, recibo.Pantalla, recibo.Cve_Operacion,
                    recibo.Id_Cita, recibo.Id_Anden);
            }
            catch (Exception ex)
            {
                valres = "ERROR[" + ex.Message + "]";
            }

            return Ok(valres);
        }

        [HttpPost]
        public IHttpActionResult emu_FinalizarRecibo_pUP(rmIniFinRequest recibo)
        {
            // Uses the same rmIniFinRequest and the same three trailing arguments as
            // emu_InicioRecibo_pUP; only the EmuladorDB method called differs.
            EmuladorDB emulador = new EmuladorDB();
            string valres = string.Empty;
            try
            {
                valres = emulador.emu_FinalizarRecibo_pUP(recibo.Id_Ambiente, recibo.Usuario, recibo.Clave,
                    recibo.Aplicacion, recibo.Equipo, recibo.Sesion, recibo.Pantalla, recibo.Cve_Operacion,
                    recibo.Id_Cita, recibo.Id_Anden);
            }
            catch (Exception ex)
            {
                valres = "ERROR[" + ex.Message + "]";
            }

            return Ok(valres);
        }
        /// <summary>
        /// Cargar información Cita y Recibo
        /// </summary>
        [HttpPost]
        public IHttpActionResult emu_CargarInfoCitaRecibo_pUP(EntradaRequest infobase)
        {
            EmuladorDB emulador = new EmuladorDB();
            string valres = string.Empty;
            try
            {
                // As in emu_TrabajoAsignado, no step-specific values are sent, and the procedure
                // receives no parameters.
                valres = emulador.emu_CargarInfoCitaRecibo_pUP(infobase.Id_Ambiente, infobase.Usuario, infobase.Clave,
                    infobase.Aplicacion, infobase.Equipo, infobase.Sesion, infobase.Pantalla);
            }
            catch (Exception ex)
            {
                valres = "ERROR[" + ex.Message + "]";
            }

            return Ok(valres);
        }
        /// <summary>
        /// Pistoleo y Validación de Número de Tarima
        /// </summary>
        [HttpPost]
        public IHttpActionResult emu_ValidaTarima_pUP(rmRecibirRequest recibo)
        {
            EmuladorDB emulador = new EmuladorDB();
            string valres = string.Empty;
            try
            {
                // Only Id_Tarima is used from rmRecibirRequest here; the SKU, quantity and unit
                // fields are ignored.
                valres = emulador.emu_ValidaTarima_pUP(recibo.Id_Ambiente, recibo.Usuario, recibo.Clave,
                    recibo.Aplicacion, recibo.Equipo, recibo.Sesion, recibo.Pantalla, recibo.Id_Tarima);
            }
            catch (Exception ex)
            {
                valres = "ERROR[" + ex.Message + "]";
            }

            return Ok(valres);
        }
        /// <summary>
        /// recibe tarima sin control de calidad
        /// </summary>
        [HttpPost]
        public IHttpActionResult emu_RecibirTarima_pUP(rmRecibirRequest recibo)
        {
            EmuladorDB emulador = new EmuladorDB();
            string valres = string.Empty;
            try
            {
                // Cantidad is cast to decimal for pCant_Recibida, while Cap_Emp goes to
                // pCap_Empaque without a cast. Fec_Cad is not sent by this action.
                valres = emulador.emu_RecibirTarima_pUP(recibo.Id_Ambiente, recibo.Usuario, recibo.Clave,
                    recibo.Aplicacion, recibo.Equipo, recibo.Sesion, recibo.Pantalla, recibo.Id_Tarima,
                    recibo.Id_SKU, recibo.Cap_Emp, (decimal)recibo.Cantidad, recibo.Cve_Unidad);
            }
            catch (Exception ex)
            {
                valres = "ERROR[" + ex.Message + "]";
            }

            return Ok(valres);
        }
        /// <summary>
        /// recibe tarima con control de calidad
        /// </summary>
        [HttpPost]
        public IHttpActionResult emu_RecibirTarima_Calidad_pUP(rmRecibirRequest recibo)
        {
            EmuladorDB emulador = new EmuladorDB();
            string valres = string.Empty;
            try
            {
                // Same arguments as emu_RecibirTarima_pUP plus Fec_Cad, which is passed through as
                // a string with no date parsing here.
                valres = emulador.emu_RecibirTarima_Calidad_pUP(recibo.Id_Ambiente, recibo.Usuario, recibo.Clave,
                    recibo.Aplicacion, recibo.Equipo, recibo.Sesion, recibo.Pantalla, recibo.Id_Tarima,
                    recibo.Id_SKU, recibo.Cap_Emp, (decimal)recibo.Cantidad, recibo.Cve_Unidad, recibo.Fec_Cad);
            }
            catch (Exception ex)
            {
                valres = "ERROR[" + ex.Message + "]";
            }

            return Ok(valres);
        }
    }
}
