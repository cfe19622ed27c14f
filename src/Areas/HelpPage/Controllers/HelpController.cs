/*
 * Serves the API help pages from the API explorer of the global Web API configuration. Index lists
 * every described API. Api finds one API by friendly id, ignoring case, and hands the view its
 * body model and the samples registered on the configuration.
 */
using System;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using System.Web.Mvc;
using garbeLix.Areas.HelpPage.ModelDescriptions;

namespace garbeLix.Areas.HelpPage.Controllers
{
    /// <summary>
    /// Paginas de ayuda de la API
    /// </summary>
    public class HelpController : Controller
    {
        private HttpConfiguration Configuration
        {
            get { return GlobalConfiguration.Configuration; }
        }

        public ActionResult Index()
        {
            return View(Configuration.Services.GetApiExplorer().ApiDescriptions);
        }

        public ActionResult Api(string apiId)
        {
            ApiDescription api = Configuration.Services.GetApiExplorer().ApiDescriptions
                .FirstOrDefault(d => String.Equals(d.GetFriendlyId(), apiId, StringComparison.OrdinalIgnoreCase));
            // An unknown id answers 404 rather than rendering the view with a null model.
            if (api == null)
            {
                return HttpNotFound();
            }
            ApiParameterDescription cuerpo = api.ParameterDescriptions.FirstOrDefault(p => p.Source == ApiParameterSource.FromBody);
            // Only the first from-body parameter is described; when there is none, the view gets
            // null and shows no model.
            ViewBag.Modelo = cuerpo == null ? null : ModelDescription.Describe(cuerpo.ParameterDescriptor.ParameterType);
            ViewBag.Muestras = Configuration.GetSamples();
            return View(api);
        }
    }
}
