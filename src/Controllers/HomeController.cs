/*
 * Serves the MVC home page view and sets only its title.
 */
using System.Web.Mvc;

namespace garbeLix.Controllers
{
    public class HomeController : Controller
    {
        public ActionResult Index()
        {
            ViewBag.Title = "Home Page";

            return View();
        }
    }
}
