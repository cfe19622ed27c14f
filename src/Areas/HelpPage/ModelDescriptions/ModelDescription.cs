using System;
using System.Collections.Generic;
using System.Linq;

namespace garbeLix.Areas.HelpPage.ModelDescriptions
{
    /// <summary>
    /// Describe el tipo del cuerpo de una peticion: su nombre y sus propiedades publicas con su tipo
    /// </summary>
    public class ModelDescription
    {
        public string Name { get; private set; }
        public IList<KeyValuePair<string, string>> Properties { get; private set; }

        public static ModelDescription Describe(Type type)
        {
            return new ModelDescription
            {
                Name = type.Name,
                Properties = type.GetProperties().Select(p => new KeyValuePair<string, string>(p.Name, p.PropertyType.Name)).ToList()
            };
        }
    }
}
