/*
 * Posts to the Acceso actions with freshly made operators, then queries the session-command, trace
 * and error tables to check what each call recorded. The checks cover the command text in the form
 * clsStoredProcedure.sql renders it, the error flag, and the stored error message.
 */
namespace garbeLix.Tests;

/// <summary>Acceso y las reglas de TraceLog: comando de sesion, trace y errores con la cuenta del log.</summary>
public class AccesoTests
{
    /// <summary>
    /// Two sessions for one operator must get different ids and both report store "01". Each call
    /// must leave one command row and one matching trace. The expected text follows Texto: the
    /// integer 1 prints as 1 and the string E1 as 'E1', giving exec CrearSesion_pUP 1, 'E1'.
    /// </summary>
    [Fact]
    public async Task CrearSesion_DaOtroIdCadaVezConElAlmacen_YDejaComandoYTrace()
    {
        var op = Servicio.NuevoOperador();
        var primera = Servicio.Tabla(await Servicio.Post("Acceso/CrearSesion_pUP", op)).Single();
        var segunda = Servicio.Tabla(await Servicio.Post("Acceso/CrearSesion_pUP", op)).Single();
        Assert.NotEqual(primera.GetProperty("Id_Num_cnxSesion").GetInt32(), segunda.GetProperty("Id_Num_cnxSesion").GetInt32());
        Assert.Equal("01", segunda.GetProperty("Almacen").GetString());

        var comandos = Servicio.Sql("SELECT Desc_Comando, Bit_Error, Nom_Equipo, Forma_Base FROM cnxSesionComando WHERE Usuario = @v0", op.Usuario);
        Assert.Equal(2, comandos.Count);
        // Bit_Error is read back as a boxed sbyte, so the expected array holds (sbyte)0; a plain
        // int 0 would not compare equal as an object.
        Assert.All(comandos, c => Assert.Equal(new object[] { "exec CrearSesion_pUP 1, 'E1'", (sbyte)0, "E1", "Pruebas" }, c));
        var traces = Servicio.Sql("SELECT Comando FROM logTraceAplicacion WHERE Usuario = @v0 AND Bit_Error = 0", op.Usuario);
        Assert.Equal(2, traces.Count(t => (string)t[0] == "exec CrearSesion_pUP 1, 'E1'"));
        Assert.Equal(2, traces.Count(t => ((string)t[0]).StartsWith("exec cnxSesion_pUP 'M', 0, 1, 0, 'E1', 'Pruebas'")));

        // una clave con ';' es solo la clave: el comando se graba con el login del operador
        var conPuntoYComa = Servicio.NuevoOperador("Cla;ve");
        // A password containing ';' must still log in: SqlConnectionStringBuilder keeps it as a
        // single Password value, and the JSON reply starts with '{' rather than ERROR[.
        Assert.StartsWith("{", await Servicio.Post("Acceso/CrearSesion_pUP", conPuntoYComa));
        Assert.Single(Servicio.Sql("SELECT 1 FROM cnxSesionComando WHERE Usuario = @v0 AND Bit_Error = 0", conPuntoYComa.Usuario));
    }

    /// <summary>
    /// A rejected license comes back as ERROR[ plus the exception message. That whole string must
    /// appear as Desc_Error on the command row with Bit_Error 1, as Mensaje_Error on a failed
    /// trace, and in the error log.
    /// </summary>
    [Fact]
    public async Task ValidaAcceso_RechazaLaLicencia_YGrabaElErrorDelComando()
    {
        var op = Servicio.NuevoOperador();
        string respuesta = await Servicio.Post("Acceso/ValidaAcceso", op, new { Lic_Cliente = "EMPRESA", Lic_Ambiente = "PROD" });
        Assert.StartsWith("ERROR[Licencia no valida para el cliente y ambiente", respuesta);

        var comando = Servicio.Sql("SELECT Desc_Comando, Desc_Error, Bit_Error FROM cnxSesionComando WHERE Usuario = @v0", op.Usuario).Single();
        Assert.Equal(new object[] { "exec ValidaAcceso 'EMPRESA', 'PROD'", respuesta, (sbyte)1 }, comando);
        Assert.Single(Servicio.Sql("SELECT 1 FROM logTraceAplicacion WHERE Usuario = @v0 AND Comando = @v1 AND Bit_Error = 1 AND Mensaje_Error = @v2",
            op.Usuario, "exec ValidaAcceso 'EMPRESA', 'PROD'", respuesta));
        Assert.NotEmpty(Servicio.Sql("SELECT 1 FROM logErrorAplicacion WHERE Desc_Error = @v0", respuesta));
    }

    /// <summary>
    /// With a wrong password the login fails, so no command row is written. A failed trace still
    /// holds the command text, because exec builds sql before it opens the connection. The message
    /// in ERROR[ is the server's login-failed text.
    /// </summary>
    [Fact]
    public async Task ClaveIncorrecta_RespondeLoginFallido_YElErrorLlegaConLaCuentaDelLog()
    {
        var op = Servicio.NuevoOperador() with { Clave = "incorrecta" };
        string respuesta = await Servicio.Post("Acceso/CrearSesion_pUP", op);
        Assert.StartsWith($"ERROR[Login failed for user '{op.Usuario}'.", respuesta);

        Assert.Empty(Servicio.Sql("SELECT 1 FROM cnxSesionComando WHERE Usuario = @v0", op.Usuario));
        Assert.NotEmpty(Servicio.Sql("SELECT 1 FROM logErrorAplicacion WHERE Desc_Error = @v0", respuesta));
        Assert.NotEmpty(Servicio.Sql("SELECT 1 FROM logTraceAplicacion WHERE Usuario = @v0 AND Comando = 'exec CrearSesion_pUP 1, ''E1''' AND Bit_Error = 1",
            op.Usuario));
    }
}
