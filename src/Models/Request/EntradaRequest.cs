namespace garbeLix.Models.Request
{
    /// <summary>
    /// Datos de entrada comunes de cada pantalla del emulador: ambiente, credenciales, aplicacion,
    /// equipo, sesion y pantalla
    /// </summary>
    public class EntradaRequest
    {
        public int Id_Ambiente { get; set; }
        public string Usuario { get; set; }
        public string Clave { get; set; }
        public int Aplicacion { get; set; }
        public string Equipo { get; set; }
        public int Sesion { get; set; }
        public string Pantalla { get; set; }
    }

    /// <summary>
    /// Licencia del cliente (empresa) y su ambiente
    /// </summary>
    public class LicenciaRequest : EntradaRequest
    {
        public string Lic_Cliente { get; set; }
        public string Lic_Ambiente { get; set; }
    }

    /// <summary>
    /// Inicio y fin de recibo: operacion, cita y anden
    /// </summary>
    public class rmIniFinRequest : EntradaRequest
    {
        public string Cve_Operacion { get; set; }
        public int Id_Cita { get; set; }
        public int Id_Anden { get; set; }
    }

    /// <summary>
    /// Tarima a validar o recibir
    /// </summary>
    public class rmRecibirRequest : EntradaRequest
    {
        public int Id_Tarima { get; set; }
        public int Id_SKU { get; set; }
        public decimal Cap_Emp { get; set; }
        public double Cantidad { get; set; }
        public string Cve_Unidad { get; set; }
        public string Fec_Cad { get; set; }
    }
}
