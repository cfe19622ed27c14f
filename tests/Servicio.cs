using System.Net.Http.Json;
using System.Text.Json;
using MySqlConnector;

namespace garbeLix.Tests;

public record Operador(string Usuario, string Clave);

public record Cita(int Id, int Anden, int TarimaSimple, int TarimaCalidad);

/// <summary>
/// El servicio levantado por "bash run.sh test" (GARBELIX_URL) y su base de datos en MariaDB, leida como root.
/// </summary>
static class Servicio
{
    static readonly HttpClient http = new() { BaseAddress = new Uri(Environment.GetEnvironmentVariable("GARBELIX_URL") ?? "http://127.0.0.1:8080") };
    const string Root = "Server=/run/mysqld/mysqld.sock;Protocol=Unix;User ID=root;Database=garbeLix";

    public static Task<string> Get(string ruta) => http.GetStringAsync(ruta);

    /// <summary>POST como el emulador: el cuerpo de EntradaRequest mas los datos de la accion; devuelve la cadena respondida.</summary>
    public static async Task<string> Post(string accion, Operador op, object datos = null)
    {
        var cuerpo = new Dictionary<string, object>
        {
            ["Id_Ambiente"] = 1, ["Usuario"] = op.Usuario, ["Clave"] = op.Clave,
            ["Aplicacion"] = 1, ["Equipo"] = "E1", ["Sesion"] = 0, ["Pantalla"] = "Pruebas",
        };
        foreach (var p in datos?.GetType().GetProperties() ?? [])
            cuerpo[p.Name] = p.GetValue(datos);
        var respuesta = await http.PostAsJsonAsync("api/" + accion, cuerpo);
        respuesta.EnsureSuccessStatusCode();
        return await respuesta.Content.ReadFromJsonAsync<string>();
    }

    /// <summary>Las filas de una tabla del DataSet respondido en JSON.</summary>
    public static JsonElement[] Tabla(string json, string tabla = "Table")
    {
        Assert.StartsWith("{", json);
        return JsonDocument.Parse(json).RootElement.GetProperty(tabla).EnumerateArray().ToArray();
    }

    public static List<object[]> Sql(string sql, params object[] valores)
    {
        using var cn = new MySqlConnection(Root);
        cn.Open();
        using var cmd = new MySqlCommand(sql, cn);
        for (int i = 0; i < valores.Length; i++)
            cmd.Parameters.AddWithValue("@v" + i, valores[i]);
        using var lector = cmd.ExecuteReader();
        var filas = new List<object[]>();
        while (lector.Read())
        {
            var fila = new object[lector.FieldCount];
            lector.GetValues(fila);
            filas.Add(fila);
        }
        return filas;
    }

    /// <summary>Un login de operador nuevo con el rol operador.</summary>
    public static Operador NuevoOperador(string clave = "Clave")
    {
        var op = new Operador("op" + Guid.NewGuid().ToString("N")[..10], clave + Random.Shared.Next());
        Sql($"CREATE USER '{op.Usuario}'@'localhost' IDENTIFIED BY @v0", op.Clave);
        Sql($"GRANT operador TO '{op.Usuario}'@'localhost'");
        Sql($"SET DEFAULT ROLE operador FOR '{op.Usuario}'@'localhost'");
        return op;
    }

    /// <summary>Una cita de dos tarimas (una de un SKU con control de calidad) asignada al operador.</summary>
    public static Cita NuevaCita(Operador op)
    {
        int id = Random.Shared.Next(1, 1_000_000_000);
        var cita = new Cita(id, 7, id, id + 1);
        Sql("INSERT INTO Cita (Id_Num_Cita, Desc_Cita, Fec_Cita) VALUES (@v0, 'Proveedor de prueba', NOW())", id);
        Sql("INSERT INTO SKU VALUES (@v0, 'Agua', 12, 'CJ', 0), (@v1, 'Leche', 6, 'PZ', 1)", id, id + 1);
        Sql("INSERT INTO Tarima (Id_Fol_Tarima, Id_Num_Cita, Id_Num_SKU, Cant_Esperada) VALUES (@v0, @v0, @v0, 40), (@v1, @v0, @v1, 30)", id, id + 1);
        Sql("INSERT INTO TrabajoAsignado (Usuario, Id_Num_Cita, Id_Num_Localidad) VALUES (@v0, @v1, @v2)", op.Usuario, id, cita.Anden);
        return cita;
    }
}
