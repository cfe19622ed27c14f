/*
 * Fetches the service's home and help pages over HTTP and checks the returned HTML by substring,
 * so each test passes only while the rendered markup keeps these exact fragments.
 */
namespace garbeLix.Tests;

public class PaginasTests
{
    [Fact]
    public async Task Inicio_MuestraTituloYEnlaceALaAyuda()
    {
        // Get throws on a non-success status, so a missing page fails the test before any
        // assertion.
        string html = await Servicio.Get("/");
        Assert.Contains("Home Page", html);
        Assert.Contains("href=\"/Help\"", html);
    }

    [Fact]
    public async Task Ayuda_ListaLasDiezAcciones_YDescribeCuerpoYMuestraBson()
    {
        string indice = await Servicio.Get("/Help");
        // Each of the ten actions must appear as a help link whose path puts POST-api- before the
        // controller and joins it to the action with a hyphen.
        foreach (string accion in new[] { "Acceso-ValidaAcceso", "Acceso-CrearSesion_pUP", "ReciboMcia-emu_BuscarMenu_pUP_v2",
            "ReciboMcia-emu_TrabajoAsignado", "ReciboMcia-emu_InicioRecibo_pUP", "ReciboMcia-emu_FinalizarRecibo_pUP",
            "ReciboMcia-emu_CargarInfoCitaRecibo_pUP", "ReciboMcia-emu_ValidaTarima_pUP", "ReciboMcia-emu_RecibirTarima_pUP",
            "ReciboMcia-emu_RecibirTarima_Calidad_pUP" })
            Assert.Contains("href=\"/Help/Api/POST-api-" + accion + "\"", indice);

        // One action page checks the request type, a typed field row and the BSON formatter
        // sample.
        string api = await Servicio.Get("/Help/Api/POST-api-ReciboMcia-emu_RecibirTarima_pUP");
        Assert.Contains("rmRecibirRequest", api);
        Assert.Contains("<td>Cap_Emp</td><td>Decimal</td>", api);
        Assert.Contains("<td>Fec_Cad</td>", api);
        Assert.Contains("application/bson", api);
        Assert.Contains("Binary JSON content. See http://bsonspec.org for details.", api);
    }
}
