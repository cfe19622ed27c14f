/*
 * Configures the help-page samples so that the application/bson media type shows a fixed text
 * description instead of a generated sample.
 */
using System.Net.Http.Headers;
using System.Web;
using garbeLix.Areas.HelpPage.ModelDescriptions;
namespace garbeLix.Areas.HelpPage
{
    public static class HelpPageConfig
    {
        public static void Register(System.Web.Http.HttpConfiguration config)
        {
            config.SetSampleForMediaType(
                            new TextSample("Binary JSON content. See http://bsonspec.org for details."),
                            new MediaTypeHeaderValue("application/bson"));
        }
    }
}
