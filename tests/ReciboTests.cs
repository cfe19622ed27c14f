/*
 * Drives the receipt endpoints end to end: each test creates its own operator login, and usually
 * an appointment, directly in the database through Servicio, then posts as that operator. Each
 * test then checks either the parsed result table or the ERROR[ text that comes back instead.
 * Appointment ids are random, so the appointment tests work on rows they created. A receipt is
 * opened with InicioRecibo before its pallets are validated or received and before it is
 * finalized.
 */
namespace garbeLix.Tests;

/// <summary>Las pantallas de recibo, cada una con su operador y su cita.</summary>
public class ReciboTests
{
    /// <summary>
    /// The same REC body both opens and closes a receipt, and the dock is the appointment's Anden,
    /// which is 7 for every NuevaCita.
    /// </summary>
    static object Recibo(Cita c) => new { Cve_Operacion = "REC", Id_Cita = c.Id, Id_Anden = c.Anden };

    /// <summary>
    /// Cap_Emp goes as decimal 12 and Fec_Cad stays null unless given. Callers pass the pallet id
    /// as the SKU too, because NuevaCita gives each pallet the SKU with its own id.
    /// </summary>
    static object Tarima(int tarima, int sku, double cantidad, string fecCad = null) =>
        new { Id_Tarima = tarima, Id_SKU = sku, Cap_Emp = 12m, Cantidad = cantidad, Cve_Unidad = "CJ", Fec_Cad = fecCad };

    /// <summary>
    /// A leading brace marks a result table rather than an ERROR[ reply, so setup fails here if the
    /// receipt cannot be opened.
    /// </summary>
    static async Task<(Operador, Cita)> ReciboIniciado()
    {
        var op = Servicio.NuevoOperador();
        var cita = Servicio.NuevaCita(op);
        Assert.StartsWith("{", await Servicio.Post("ReciboMcia/emu_InicioRecibo_pUP", op, Recibo(cita)));
        return (op, cita);
    }

    [Fact]
    public async Task BuscarMenu_DevuelveElArbolDeLaAplicacion()
    {
        var menu = Servicio.Tabla(await Servicio.Post("ReciboMcia/emu_BuscarMenu_pUP_v2", Servicio.NuevoOperador()));
        // Single demands exactly one root item, the one whose parent id is JSON null.
        var raiz = menu.Single(m => m.GetProperty("Id_Num_MenuPadre").ValueKind == System.Text.Json.JsonValueKind.Null);
        Assert.Equal("Recibo de mercancia", raiz.GetProperty("Desc_Menu").GetString());
        // Ids are compared as raw JSON text so the check holds whatever numeric form the column
        // has, and the root must have four direct children.
        Assert.Equal(4, menu.Count(m => m.GetProperty("Id_Num_MenuPadre").ToString() == raiz.GetProperty("Id_Num_Menu").ToString()));
    }

    [Fact]
    public async Task TrabajoAsignado_DevuelveLaCitaDelLogin_YNadaAOtro()
    {
        var op = Servicio.NuevoOperador();
        var cita = Servicio.NuevaCita(op);
        // NuevaCita's TrabajoAsignado row is this login's only assignment, so exactly one row
        // comes back.
        var trabajo = Servicio.Tabla(await Servicio.Post("ReciboMcia/emu_TrabajoAsignado", op)).Single();
        Assert.Equal(cita.Id, trabajo.GetProperty("Id_Num_Cita").GetInt32());
        Assert.Equal(cita.Anden, trabajo.GetProperty("Id_Num_Localidad").GetInt32());
        // A fresh operator has no TrabajoAsignado row and gets an empty table rather than an
        // error.
        Assert.Empty(Servicio.Tabla(await Servicio.Post("ReciboMcia/emu_TrabajoAsignado", Servicio.NuevoOperador())));
    }

    [Fact]
    public async Task InicioRecibo_AbreElRecibo_YRechazaCitaRepetidaODesconocida()
    {
        var op = Servicio.NuevoOperador();
        var cita = Servicio.NuevaCita(op);
        var recibo = Servicio.Tabla(await Servicio.Post("ReciboMcia/emu_InicioRecibo_pUP", op, Recibo(cita))).Single();
        Assert.Equal(cita.Id, recibo.GetProperty("Id_Num_Cita").GetInt32());
        Assert.Equal("A", recibo.GetProperty("Cve_Estatus").GetString());

        Assert.StartsWith("ERROR[La cita ya tiene recibo", await Servicio.Post("ReciboMcia/emu_InicioRecibo_pUP", op, Recibo(cita)));
        // NuevaCita ids start at 1, so the negated id names an appointment that NuevaCita never
        // creates.
        Assert.StartsWith("ERROR[La cita no existe", await Servicio.Post("ReciboMcia/emu_InicioRecibo_pUP", op, Recibo(cita with { Id = -cita.Id })));
    }

    [Fact]
    public async Task CargarInfoCitaRecibo_DevuelveLoEsperadoYLoRecibido()
    {
        var (op, cita) = await ReciboIniciado();
        await Servicio.Post("ReciboMcia/emu_RecibirTarima_pUP", op, Tarima(cita.TarimaSimple, cita.TarimaSimple, 38.5));
        var info = Servicio.Tabla(await Servicio.Post("ReciboMcia/emu_CargarInfoCitaRecibo_pUP", op)).Single();
        Assert.Equal(cita.Id, info.GetProperty("Id_Num_Cita").GetInt32());
        // NuevaCita creates two pallets expecting 40 and 30, giving 2 and 70; only the simple
        // pallet was received, with 38.5.
        Assert.Equal(2, info.GetProperty("Tarimas_Esperadas").GetInt32());
        Assert.Equal(1, info.GetProperty("Tarimas_Recibidas").GetInt32());
        Assert.Equal(70m, info.GetProperty("Cant_Esperada").GetDecimal());
        Assert.Equal(38.5m, info.GetProperty("Cant_Recibida").GetDecimal());
    }

    [Fact]
    public async Task ValidaTarima_DevuelveSuSKU_YRechazaLaDeOtraCita()
    {
        var (op, cita) = await ReciboIniciado();
        // The quality pallet's SKU is the id+1 row with unit PZ and quality flag 1, so its SKU id
        // equals its pallet id.
        var tarima = Servicio.Tabla(await Servicio.Post("ReciboMcia/emu_ValidaTarima_pUP", op, new { Id_Tarima = cita.TarimaCalidad })).Single();
        Assert.Equal(cita.TarimaCalidad, tarima.GetProperty("Id_Num_SKU").GetInt32());
        Assert.Equal("PZ", tarima.GetProperty("Cve_UnidadMedida").GetString());
        Assert.Equal(1, tarima.GetProperty("Bit_Calidad").GetInt32());

        // This appointment belongs to another operator, so its pallet exists but is not in this
        // operator's open receipt.
        var otra = Servicio.NuevaCita(Servicio.NuevoOperador());
        Assert.StartsWith("ERROR[La tarima no pertenece al recibo abierto o ya fue recibida",
            await Servicio.Post("ReciboMcia/emu_ValidaTarima_pUP", op, new { Id_Tarima = otra.TarimaSimple }));
    }

    [Fact]
    public async Task RecibirTarima_GuardaLaCantidad_YYaNoSeValida()
    {
        var (op, cita) = await ReciboIniciado();
        var tarima = Servicio.Tabla(await Servicio.Post("ReciboMcia/emu_RecibirTarima_pUP", op, Tarima(cita.TarimaSimple, cita.TarimaSimple, 40.25))).Single();
        Assert.Equal(40.25m, tarima.GetProperty("Cant_Recibida").GetDecimal());
        // 12 matches the Cap_Emp that Tarima sends.
        Assert.Equal(12m, tarima.GetProperty("Cap_Empaque").GetDecimal());

        // A pallet already received fails validation with the same error as a pallet from another
        // appointment.
        Assert.StartsWith("ERROR[La tarima no pertenece al recibo abierto o ya fue recibida",
            await Servicio.Post("ReciboMcia/emu_ValidaTarima_pUP", op, new { Id_Tarima = cita.TarimaSimple }));
    }

    [Fact]
    public async Task RecibirTarimaCalidad_GuardaLaFechaDeCaducidad_YRechazaUnaFechaInvalida()
    {
        var (op, cita) = await ReciboIniciado();
        // The rejection leaves the pallet unreceived, so the retry below with a valid date still
        // succeeds.
        Assert.StartsWith("ERROR[Fecha de caducidad no valida",
            await Servicio.Post("ReciboMcia/emu_RecibirTarima_Calidad_pUP", op, Tarima(cita.TarimaCalidad, cita.TarimaCalidad, 30, "sin fecha")));
        var tarima = Servicio.Tabla(await Servicio.Post("ReciboMcia/emu_RecibirTarima_Calidad_pUP", op, Tarima(cita.TarimaCalidad, cita.TarimaCalidad, 30, "2027-06-30"))).Single();
        // The date-only expiry comes back as a full timestamp at midnight.
        Assert.Equal("2027-06-30T00:00:00", tarima.GetProperty("Fec_Caducidad").GetString());
        Assert.Equal(30m, tarima.GetProperty("Cant_Recibida").GetDecimal());
    }

    [Fact]
    public async Task FinalizarRecibo_CierraElRecibo_YLaCitaDejaDeEstarAsignada()
    {
        var (op, cita) = await ReciboIniciado();
        await Servicio.Post("ReciboMcia/emu_RecibirTarima_pUP", op, Tarima(cita.TarimaSimple, cita.TarimaSimple, 40));
        // Finalizing takes the same REC body as opening, and the totals count only the one pallet
        // received, with 40.
        var fin = Servicio.Tabla(await Servicio.Post("ReciboMcia/emu_FinalizarRecibo_pUP", op, Recibo(cita))).Single();
        Assert.Equal("C", fin.GetProperty("Cve_Estatus").GetString());
        Assert.Equal(1, fin.GetProperty("Tarimas_Recibidas").GetInt32());
        Assert.Equal(40m, fin.GetProperty("Cant_Recibida").GetDecimal());

        // Once the receipt is closed, the operator has no open receipt and no assignment, and a
        // second finalize is refused.
        Assert.Empty(Servicio.Tabla(await Servicio.Post("ReciboMcia/emu_CargarInfoCitaRecibo_pUP", op)));
        Assert.Empty(Servicio.Tabla(await Servicio.Post("ReciboMcia/emu_TrabajoAsignado", op)));
        Assert.StartsWith("ERROR[No hay recibo abierto", await Servicio.Post("ReciboMcia/emu_FinalizarRecibo_pUP", op, Recibo(cita)));
    }
}
