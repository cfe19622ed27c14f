// Stand-in for SQL Server, for running the service here: no SQL Server can be had on these machines.
// It listens on 127.0.0.1:1433 and speaks the part of TDS 7.4 that Mono's SqlClient uses (PRELOGIN
// without encryption, LOGIN7, SQL batch, RPC sp_executesql) and hands every call on to MariaDB through
// MySqlConnector: the login's user, password and database become the MariaDB connection's, and
// "exec name @p0, @p1" becomes "CALL name(@p0, @p1)" with the values as parameters. Result sets and
// errors come back from MariaDB as TDS tokens; nothing is answered by this program itself.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;
using MySqlConnector;

string mariaDb = Environment.GetEnvironmentVariable("MARIADB") ?? "Server=/run/mysqld/mysqld.sock;Protocol=Unix";
int puerto = int.Parse(Environment.GetEnvironmentVariable("PUERTO_SQL") ?? "1433");
var escucha = new TcpListener(IPAddress.Loopback, puerto);
escucha.Start();
Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{puerto}, handing on to MariaDB");
while (true)
{
    TcpClient cliente = escucha.AcceptTcpClient();
    new Thread(() => new Sesion(cliente, mariaDb).Atender()) { IsBackground = true }.Start();
}

/// <summary>One TDS connection and the MariaDB connection it hands on to.</summary>
class Sesion(TcpClient cliente, string mariaDb)
{
    const int TamPaquete = 4096;
    static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    readonly NetworkStream red = cliente.GetStream();
    MySqlConnection db;

    public void Atender()
    {
        try
        {
            while (Leer(out byte tipo, out byte[] datos))
            {
                var r = new Respuesta();
                switch (tipo)
                {
                    // The prelogin reply always says encryption is not supported, so only clients
                    // that accept an unencrypted link can log in; SQL Server can offer TLS here.
                    case 0x12: Prelogin(r); break;
                    case 0x10: if (!Login(datos, r)) { Enviar(r); return; } break;
                    case 0x01: Ejecutar(Encoding.Unicode.GetString(datos, SaltarEncabezados(datos), datos.Length - SaltarEncabezados(datos)), [], r); break;
                    case 0x03: Rpc(datos, r); break;
                    case 0x06: r.Done(0x20, 0); break;
                    default: r.Error(0, $"TDS message {tipo} not supported"); r.Done(0x02, 0); break;
                }
                Enviar(r);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException) { }
        finally
        {
            db?.Dispose();
            cliente.Dispose();
        }
    }

    bool Leer(out byte tipo, out byte[] datos)
    {
        var mensaje = new MemoryStream();
        tipo = 0;
        byte estado;
        do
        {
            byte[] cab = new byte[8];
            if (!LeerExacto(cab)) { datos = null; return false; }
            tipo = cab[0];
            estado = cab[1];
            byte[] cuerpo = new byte[BinaryPrimitives.ReadUInt16BigEndian(cab.AsSpan(2)) - 8];
            if (!LeerExacto(cuerpo)) { datos = null; return false; }
            mensaje.Write(cuerpo);
        } while ((estado & 0x01) == 0);
        datos = mensaje.ToArray();
        return true;
    }

    bool LeerExacto(byte[] b)
    {
        int n = 0;
        while (n < b.Length)
        {
            int k = red.Read(b, n, b.Length - n);
            if (k == 0) return false;
            n += k;
        }
        return true;
    }

    void Enviar(Respuesta r)
    {
        byte[] todo = r.ToArray();
        int pos = 0;
        do
        {
            int n = Math.Min(TamPaquete - 8, todo.Length - pos);
            byte[] paquete = new byte[n + 8];
            paquete[0] = 0x04;
            paquete[1] = (byte)(pos + n == todo.Length ? 0x01 : 0x00);
            BinaryPrimitives.WriteUInt16BigEndian(paquete.AsSpan(2), (ushort)(n + 8));
            paquete[6] = 1;
            Array.Copy(todo, pos, paquete, 8, n);
            red.Write(paquete);
            pos += n;
        } while (pos < todo.Length);
    }

    static void Prelogin(Respuesta r)
    {
        // VERSION (6 bytes at 11) and ENCRYPTION (1 byte at 17): encryption not supported
        r.Bytes(0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF);
        r.Bytes(0x0F, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02);
    }

    bool Login(byte[] d, Respuesta r)
    {
        string Campo(int pos, bool clave = false)
        {
            int ofs = BitConverter.ToUInt16(d, pos), len = BitConverter.ToUInt16(d, pos + 2) * 2;
            byte[] b = d.AsSpan(ofs, len).ToArray();
            if (clave)
                for (int i = 0; i < b.Length; i++) { int x = b[i] ^ 0xA5; b[i] = (byte)(((x << 4) | (x >> 4)) & 0xFF); }
            return Encoding.Unicode.GetString(b);
        }
        string usuario = Campo(40), clave = Campo(44, true), baseDatos = Campo(68);
        try
        {
            db = new MySqlConnection(new MySqlConnectionStringBuilder(mariaDb) { UserID = usuario, Password = clave, Database = baseDatos }.ConnectionString);
            db.Open();
        }
        catch (MySqlException ex)
        {
            // Only an access-denied refusal from MariaDB becomes SQL Server's login error 18456.
            // Any other failure to connect, such as an unknown database, goes out as error 4060
            // carrying MariaDB's message text, not SQL Server's wording.
            if (ex.ErrorCode == MySqlErrorCode.AccessDenied)
                r.Error(18456, $"Login failed for user '{usuario}'.", 14);
            else
                r.Error(4060, ex.Message, 11);
            r.Done(0x02, 0);
            return false;
        }
        var ack = new Respuesta();
        ack.Bytes(0x01, 0x74, 0x00, 0x00, 0x04);
        ack.BVarChar("Microsoft SQL Server");
        ack.Bytes(0x0F, 0x00, 0x00, 0x00);
        r.Token(0xAD, ack);
        var env = new Respuesta();
        env.Bytes(0x01); env.BVarChar(baseDatos); env.BVarChar("");
        r.Token(0xE3, env);
        env = new Respuesta();
        env.Bytes(0x07, 0x05); env.Bytes(Collation); env.Bytes(0x00);
        r.Token(0xE3, env);
        env = new Respuesta();
        env.Bytes(0x04); env.BVarChar(TamPaquete.ToString()); env.BVarChar(TamPaquete.ToString());
        r.Token(0xE3, env);
        r.Done(0, 0);
        return true;
    }

    static int SaltarEncabezados(byte[] d) => BitConverter.ToInt32(d, 0);

    /// <summary>
    /// Every RPC is run as sp_executesql, and the procedure name or id it carries is skipped
    /// unread. SQL Server would run the named procedure instead.
    /// </summary>
    void Rpc(byte[] d, Respuesta r)
    {
        int p = SaltarEncabezados(d);
        ushort nombre = BitConverter.ToUInt16(d, p);
        p += nombre == 0xFFFF ? 4 : 2 + nombre * 2;
        p += 2;
        var valores = new List<(string, object)>();
        try
        {
            while (p < d.Length)
            {
                int lenNombre = d[p] * 2;
                string n = Encoding.Unicode.GetString(d, p + 1, lenNombre);
                p += 1 + lenNombre + 1;
                valores.Add((n, LeerValor(d, ref p)));
            }
        }
        catch (NotSupportedException ex)
        {
            r.Error(0, ex.Message);
            r.Done(0x02, 0);
            return;
        }
        // sp_executesql: the statement, the declarations, then the named values
        Ejecutar((string)valores[0].Item2, valores.Skip(2).ToList(), r);
    }

    static object LeerValor(byte[] d, ref int p)
    {
        byte tipo = d[p++];
        switch (tipo)
        {
            case 0x26: case 0x68: case 0x6D: case 0x6F:
            {
                p++;
                int len = d[p++];
                var v = d.AsSpan(p, len);
                p += len;
                if (len == 0) return DBNull.Value;
                return tipo switch
                {
                    0x68 => v[0] != 0,
                    0x6D => len == 8 ? BitConverter.ToDouble(v) : BitConverter.ToSingle(v),
                    0x6F => new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(v)).AddMilliseconds(BitConverter.ToUInt32(v[4..]) * 10 / 3.0),
                    _ => len switch { 1 => (object)v[0], 2 => BitConverter.ToInt16(v), 4 => BitConverter.ToInt32(v), _ => BitConverter.ToInt64(v) },
                };
            }
            case 0x6A: case 0x6C:
            {
                byte escala = d[p + 2];
                p += 3;
                int len = d[p++];
                if (len == 0) return DBNull.Value;
                var magnitud = new BigInteger(d.AsSpan(p + 1, len - 1), isUnsigned: true);
                decimal v = (decimal)magnitud / (decimal)BigInteger.Pow(10, escala);
                v = d[p] == 1 ? v : -v;
                p += len;
                return v;
            }
            case 0xE7: case 0xA7: case 0xEF: case 0xAF:
            {
                ushort max = BitConverter.ToUInt16(d, p);
                p += 7;
                Encoding cod = tipo is 0xE7 or 0xEF ? Encoding.Unicode : Encoding.Latin1;
                if (max != 0xFFFF)
                {
                    ushort len = BitConverter.ToUInt16(d, p);
                    p += 2;
                    if (len == 0xFFFF) return DBNull.Value;
                    p += len;
                    return cod.GetString(d, p - len, len);
                }
                ulong total = BitConverter.ToUInt64(d, p);
                p += 8;
                if (total == ulong.MaxValue) return DBNull.Value;
                var texto = new MemoryStream();
                while (true)
                {
                    int trozo = BitConverter.ToInt32(d, p);
                    p += 4;
                    if (trozo == 0) break;
                    texto.Write(d, p, trozo);
                    p += trozo;
                }
                return cod.GetString(texto.ToArray());
            }
            default:
                // Parameter types outside these integer, bit, float, datetime, decimal and
                // character types are refused with an error message, while SQL Server accepts
                // them.
                throw new NotSupportedException($"parameter type 0x{tipo:X2} not supported");
        }
    }

    void Ejecutar(string sql, List<(string, object)> valores, Respuesta r)
    {
        // The batch is not parsed as T-SQL. Only a leading exec or execute is rewritten, into a
        // MariaDB CALL; any other text reaches MariaDB unchanged, so T-SQL-only syntax fails here
        // where SQL Server would run it.
        Match exec = Regex.Match(sql, @"^\s*exec(?:ute)?\s+([\w.]+)\s*(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        if (exec.Success)
            sql = $"CALL {exec.Groups[1].Value}({exec.Groups[2].Value})";
        try
        {
            using var cmd = new MySqlCommand(sql, db);
            foreach (var (nombre, valor) in valores)
                cmd.Parameters.AddWithValue(nombre, valor);
            using var lector = cmd.ExecuteReader();
            do
            {
                if (lector.FieldCount == 0) continue;
                var columnas = lector.GetColumnSchema();
                var meta = new Respuesta();
                meta.UShort((ushort)columnas.Count);
                foreach (var c in columnas)
                {
                    meta.Bytes(0, 0, 0, 0, 0x01, 0x00);
                    meta.Tipo(c.DataType, (byte)(c.NumericScale ?? 0));
                    meta.BVarChar(c.ColumnName);
                }
                r.Token(0x81, meta, conLongitud: false);
                long filas = 0;
                while (lector.Read())
                {
                    r.Bytes(0xD1);
                    for (int i = 0; i < columnas.Count; i++)
                        r.Valor(columnas[i].DataType, (byte)(columnas[i].NumericScale ?? 0), lector.GetValue(i));
                    filas++;
                }
                r.Done(0x11, filas);
            } while (lector.NextResult());
            r.Done(0, 0);
        }
        catch (Exception ex) when (ex is MySqlException or InvalidOperationException)
        {
            // A MariaDB failure is always reported as error 50000 with MariaDB's message, not the
            // number and text SQL Server would send for the same fault.
            r.Error(50000, ex.Message);
            r.Done(0x02, 0);
        }
    }
}

/// <summary>The bytes of a TDS reply, token by token.</summary>
class Respuesta : MemoryStream
{
    public void Bytes(params byte[] b) => Write(b);
    public void UShort(ushort v) => Write(BitConverter.GetBytes(v));

    public void BVarChar(string s)
    {
        WriteByte((byte)s.Length);
        Write(Encoding.Unicode.GetBytes(s));
    }

    public void UsVarChar(string s)
    {
        UShort((ushort)s.Length);
        Write(Encoding.Unicode.GetBytes(s));
    }

    public void Token(byte token, Respuesta cuerpo, bool conLongitud = true)
    {
        WriteByte(token);
        if (conLongitud) UShort((ushort)cuerpo.Length);
        cuerpo.WriteTo(this);
    }

    public void Done(ushort estado, long filas)
    {
        WriteByte(0xFD);
        UShort(estado);
        UShort(0xC1);
        Write(BitConverter.GetBytes(filas));
    }

    public void Error(int numero, string mensaje, byte clase = 16)
    {
        var e = new Respuesta();
        e.Write(BitConverter.GetBytes(numero));
        e.Bytes(1, clase);
        e.UsVarChar(mensaje);
        e.BVarChar("");
        e.BVarChar("");
        e.Write(BitConverter.GetBytes(1));
        Token(0xAA, e);
    }

    static char Clase(Type t) => t == typeof(bool) ? 'b'
        : t == typeof(long) || t == typeof(ulong) || t == typeof(uint) ? 'l'
        : t == typeof(int) || t == typeof(short) || t == typeof(ushort) || t == typeof(sbyte) || t == typeof(byte) ? 'i'
        : t == typeof(decimal) ? 'd' : t == typeof(double) || t == typeof(float) ? 'f'
        : t == typeof(DateTime) ? 't' : 's';

    /// <summary>TYPE_INFO of a column: integers, bit, decimal, float, datetime; anything else as nvarchar(max).</summary>
    public void Tipo(Type t, byte escala)
    {
        switch (Clase(t))
        {
            case 'b': Bytes(0x68, 1); break;
            case 'i': Bytes(0x26, 4); break;
            case 'l': Bytes(0x26, 8); break;
            case 'd': Bytes(0x6A, 17, 38, escala); break;
            case 'f': Bytes(0x6D, 8); break;
            case 't': Bytes(0x6F, 8); break;
            // Columns of any type not matched above go out as nvarchar(max) text, whereas SQL
            // Server describes each column with its own type.
            default: Bytes(0xE7, 0xFF, 0xFF, 0x09, 0x04, 0xD0, 0x00, 0x34); break;
        }
    }

    public void Valor(Type t, byte escala, object v)
    {
        char c = Clase(t);
        if (v is DBNull)
        {
            if (c == 's') Write(BitConverter.GetBytes(ulong.MaxValue));
            else WriteByte(0);
            return;
        }
        switch (c)
        {
            case 'b': Bytes(1, (byte)(Convert.ToBoolean(v) ? 1 : 0)); break;
            case 'i': WriteByte(4); Write(BitConverter.GetBytes(Convert.ToInt32(v))); break;
            case 'l': WriteByte(8); Write(BitConverter.GetBytes(Convert.ToInt64(v))); break;
            case 'f': WriteByte(8); Write(BitConverter.GetBytes(Convert.ToDouble(v))); break;
            case 'd':
            {
                decimal d = Convert.ToDecimal(v);
                var magnitud = BigInteger.Abs(new BigInteger(Math.Round(d, escala) * (decimal)Math.Pow(10, escala)));
                byte[] b = new byte[16];
                magnitud.TryWriteBytes(b, out _, isUnsigned: true);
                Bytes(17, (byte)(d < 0 ? 0 : 1));
                Write(b);
                break;
            }
            case 't':
            {
                DateTime f = (DateTime)v;
                WriteByte(8);
                Write(BitConverter.GetBytes((f.Date - new DateTime(1900, 1, 1)).Days));
                Write(BitConverter.GetBytes((uint)Math.Round(f.TimeOfDay.TotalMilliseconds * 3 / 10)));
                break;
            }
            default:
            {
                byte[] s = Encoding.Unicode.GetBytes(Convert.ToString(v, CultureInfo.InvariantCulture));
                Write(BitConverter.GetBytes((ulong)s.Length));
                if (s.Length > 0)
                {
                    Write(BitConverter.GetBytes(s.Length));
                    Write(s);
                }
                Write(BitConverter.GetBytes(0));
                break;
            }
        }
    }
}
