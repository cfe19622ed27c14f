using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Web.Http;

namespace garbeLix.Areas.HelpPage
{
    /// <summary>
    /// Muestra de texto para un tipo de contenido que no se puede mostrar como texto
    /// </summary>
    public class TextSample
    {
        public TextSample(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }

        public override string ToString()
        {
            return Text;
        }
    }

    public static class HelpPageConfigurationExtensions
    {
        private const string MuestrasKey = "garbeLix.HelpPage.Muestras";

        /// <summary>
        /// Registra la muestra que las paginas de ayuda muestran para el tipo de contenido
        /// </summary>
        public static void SetSampleForMediaType(this HttpConfiguration config, object sample, MediaTypeHeaderValue mediaType)
        {
            config.GetSamples()[mediaType.MediaType] = sample;
        }

        public static IDictionary<string, object> GetSamples(this HttpConfiguration config)
        {
            return (IDictionary<string, object>)config.Properties.GetOrAdd(MuestrasKey, k => new Dictionary<string, object>());
        }
    }
}
