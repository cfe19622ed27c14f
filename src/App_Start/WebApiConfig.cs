/*
 * Adds the Web API route; because {action} is in the template, each request names its method
 * outright, and the trailing id may be omitted.
 */
using System.Web.Http;

namespace garbeLix
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            // los controladores nombran sus acciones por metodo
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
        }
    }
}
