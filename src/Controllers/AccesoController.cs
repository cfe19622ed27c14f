/*
 * Two POST actions copy fields from a request model into a call on AccesoDB and return the
 * resulting string through Ok. A caught exception becomes "ERROR[message]" and still goes out as
 * HTTP 200, so clients must tell failure apart by the text prefix.
 */
using System;
using System.Web.Http;
using garbeLix.Database;
using garbeLix.Models.Request;

namespace garbeLix.Controllers
{
    public class AccesoController : ApiController
    {
        /// <summary>
        /// esta funcion valida que exista la licencia del cliente es decir, la empresa
        /// </summary>
        [HttpPost]
        public IHttpActionResult ValidaAcceso(LicenciaRequest licencia)
        {
            AccesoDB acceso = new AccesoDB();
            string valres = string.Empty;
            try
            {
                // If the request body is null, this line throws, and the catch below turns that
                // into an ERROR string.
                valres = acceso.ValidaAcceso(licencia.Id_Ambiente, licencia.Usuario, licencia.Clave, licencia.Aplicacion, 
                    licencia.Equipo, licencia.Sesion, licencia.Pantalla, licencia.Lic_Cliente, licencia.Lic_Ambiente);
            }
            catch (Exception ex)
            {
                valres = "ERROR[" + ex.Message + "]";
            }
            
            return Ok(valres);
        }
        /// <summary>
        /// devuelve el parameto de almacen
        /// </summary>
        [HttpPost]
        public IHttpActionResult CrearSesion_pUP(EntradaRequest infobase)
        {
            AccesoDB acceso = new AccesoDB();
            string valres = string.Empty;
            try
            {
                // Unlike ValidaAcceso, no license fields are passed here, only the seven common
                // session fields.
                valres = acceso.CrearSesion_pUP(infobase.Id_Ambiente, infobase.Usuario, infobase.Clave, infobase.Aplicacion,
                infobase.Equipo, infobase.Sesion, infobase.Pantalla);
            }
            catch (Exception ex)
            {
                valres = "ERROR[" + ex.Message + "]";
            }

            return Ok(valres);
        }
    }
}
