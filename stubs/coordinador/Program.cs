// Stand-in for the ZalraRa coordinator server. The real coordinator runs on the VPS and is not
// part of this project; this small program answers only the HTTP routes the client calls
// (ClienteCoordinador, GestorActivacionHub), on 127.0.0.1, so the tray and the service can be run
// and tested on this machine. It keeps everything in memory: one-time codes, session tokens,
// stations and their services. One-time codes are printed on this console instead of mailed.
// Station keys are real WireGuard pairs made with `wg genkey` / `wg pubkey` (wireguard-tools).
//
// mono ZalraRa.CoordinadorSimulado.exe [--puerto 18080] [--emails a@b.c,d@e.f]
//      [--subred 127.50.1.0/24] [--endpoint 127.0.0.1:51820]
//      [--script-vps /opt/ZalraRa/scripts/agregar-peer-vps.sh] [--peers-vps /var/lib/zalrara-vps/peers.txt]
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ZalraRa.Nucleo.Modelos;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.CoordinadorSimulado;

/// <summary>
/// Main reads --name value pairs, exits with 2 on an unknown name or a missing value, and with 1
/// when Coordinador cannot be built, as when the subnet prefix is outside 8 to 30 or wg fails. Each
/// request then passes through Atender, which sends Enrutar's status and body, turning a
/// JsonException into 400 and other exceptions into 500. Station routes other than activation need
/// a bearer token, which OTP verification stores. A new station without a requested address gets
/// the first free one after the hub's, a WireGuard key pair, and an attempt at VPS registration
/// through the peer list or the script.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        var opciones = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["puerto"] = "18080",
            ["emails"] = "admin@coordinador.example",
            ["subred"] = "127.50.1.0/24",
            ["endpoint"] = "127.0.0.1:51820",
            ["script-vps"] = "/opt/ZalraRa/scripts/agregar-peer-vps.sh",
            ["peers-vps"] = "/var/lib/zalrara-vps/peers.txt",
        };
        for (int i = 0; i < args.Length; i += 2)
        {
            string nombre = args[i].StartsWith("--", StringComparison.Ordinal) ? args[i].Substring(2) : "";
            if (!opciones.ContainsKey(nombre) || i + 1 >= args.Length)
            {
                Console.Error.WriteLine("Uso: ZalraRa.CoordinadorSimulado.exe [--puerto N] [--emails a@b.c,...] "
                    + "[--subred 127.50.1.0/24] [--endpoint host:puerto] [--script-vps ruta] [--peers-vps ruta]");
                return 2;
            }
            opciones[nombre] = args[i + 1];
        }

        Coordinador coordinador;
        try
        {
            coordinador = new Coordinador(opciones);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Error: " + ex.Message);
            return 1;
        }

        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{int.Parse(opciones["puerto"])}/");
        listener.Start();
        Console.WriteLine($"Coordinador simulado en http://127.0.0.1:{opciones["puerto"]}/ "
            + $"(subred {opciones["subred"]}, endpoint {opciones["endpoint"]}, clave pública hub {coordinador.HubPublica})");
        Console.WriteLine("Correos autorizados: " + opciones["emails"]);
        // One request at a time: the state needs no locking.
        while (true)
            coordinador.Atender(listener.GetContext());
    }
}

internal sealed class Estacion
{
    public EstacionHub Datos { get; set; } = new();
    public string ClavePrivada { get; set; } = "";
    public string ClaveActivacion { get; set; } = "";
    /// <summary>Services with their passwords; replies copy them without the password unless asked.</summary>
    public List<ServicioEstacionHub> Servicios { get; set; } = new();
}

internal sealed class Coordinador
{
    private const string RutaScriptVpsRemoto = "/opt/ZalraRa/scripts/agregar-peer-vps.sh";
    private const string PrefijoEstaciones = "/api/v1/hub/estaciones";

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions JsonSalida = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    private readonly HashSet<string> _emails;
    private readonly uint _red;
    private readonly uint _difusion;
    private readonly string _subred;
    private readonly string _endpoint;
    private readonly string _scriptVps;
    private readonly string _peersVps;
    private readonly Dictionary<string, (string Codigo, DateTime Creado)> _codigos = new();
    private readonly Dictionary<string, string> _tokens = new();
    private readonly List<Estacion> _estaciones = new();
    private int _siguienteEstacion = 1;
    private int _siguienteServicio = 1;

    public string HubPublica { get; }

    public Coordinador(Dictionary<string, string> opciones)
    {
        _emails = new HashSet<string>(
            opciones["emails"].Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(e => e.Trim().ToLowerInvariant()));
        _endpoint = opciones["endpoint"].Trim();
        _scriptVps = opciones["script-vps"];
        _peersVps = opciones["peers-vps"];

        string[] partes = opciones["subred"].Trim().Split('/');
        int prefijo = partes.Length == 2 ? int.Parse(partes[1]) : 24;
        if (prefijo < 8 || prefijo > 30)
            throw new ArgumentException("Subred inválida: " + opciones["subred"]);
        uint mascara = uint.MaxValue << (32 - prefijo);
        _red = ANumero(IPAddress.Parse(partes[0])) & mascara;
        _difusion = _red | ~mascara;
        _subred = ATexto(_red) + "/" + prefijo;

        string hubPrivada = EjecutarWg("genkey", null);
        HubPublica = EjecutarWg("pubkey", hubPrivada);
    }

    public void Atender(HttpListenerContext ctx)
    {
        HttpListenerRequest req = ctx.Request;
        int estado;
        object? cuerpo;
        try
        {
            (estado, cuerpo) = Enrutar(req);
        }
        catch (JsonException)
        {
            (estado, cuerpo) = (400, Error("JSON inválido"));
        }
        catch (Exception ex)
        {
            (estado, cuerpo) = (500, Error(ex.Message));
        }

        try
        {
            HttpListenerResponse resp = ctx.Response;
            resp.StatusCode = estado;
            if (cuerpo != null)
            {
                byte[] datos = Encoding.UTF8.GetBytes(cuerpo as string ?? JsonSerializer.Serialize(cuerpo, cuerpo.GetType(), JsonSalida));
                resp.ContentType = "application/json; charset=utf-8";
                resp.ContentLength64 = datos.Length;
                resp.OutputStream.Write(datos, 0, datos.Length);
            }
            resp.Close();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("Respuesta no enviada: " + ex.Message);
        }
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} {req.HttpMethod} {req.Url.PathAndQuery} -> {estado}");
    }

    private (int, object?) Enrutar(HttpListenerRequest req)
    {
        string ruta = req.Url.AbsolutePath.TrimEnd('/');
        string metodo = req.HttpMethod.ToUpperInvariant();

        if (ruta == "/salud")
            return metodo == "GET" ? (200, "{\"estado\":\"ok\"}") : NoPermitido();
        if (ruta == "/api/v1/auth/otp/solicitar")
            return metodo == "POST" ? SolicitarOtp(Leer<SolicitudOtpSolicitar>(req)) : NoPermitido();
        if (ruta == "/api/v1/auth/otp/verificar")
            return metodo == "POST" ? VerificarOtp(Leer<SolicitudOtpVerificar>(req)) : NoPermitido();
        // Activation carries no session: the activation key is the credential.
        if (ruta == PrefijoEstaciones + "/activar")
            return metodo == "POST" ? Activar(Leer<SolicitudActivarEstacionHub>(req)) : NoPermitido();
        if (ruta != PrefijoEstaciones && !ruta.StartsWith(PrefijoEstaciones + "/", StringComparison.Ordinal))
            return (404, Error("ruta desconocida"));

        if (!Autorizado(req))
            return (401, Error("token ausente o inválido"));

        string[] partes = ruta.Substring(PrefijoEstaciones.Length).Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        if (partes.Length == 0)
        {
            if (metodo == "GET")
                return (200, _estaciones.Select(Vista).ToList());
            if (metodo == "POST")
                return Crear(Leer<SolicitudCrearEstacionHub>(req));
            return NoPermitido();
        }

        Estacion? estacion = _estaciones.FirstOrDefault(e => e.Datos.Id == partes[0]);
        if (partes.Length > 2 || (partes.Length == 2 && partes[1] != "registrar-vps" && partes[1] != "servicios"))
            return (404, Error("ruta desconocida"));
        if (estacion == null)
            return (404, Error("estación no encontrada"));

        if (partes.Length == 1)
        {
            if (metodo == "PATCH")
            {
                var s = Leer<SolicitudActualizarAliasEstacionHub>(req);
                estacion.Datos.Alias = s.Alias?.Trim() ?? "";
                return (200, Vista(estacion));
            }
            if (metodo == "DELETE")
            {
                _estaciones.Remove(estacion);
                return (204, null);
            }
            return NoPermitido();
        }

        if (partes[1] == "registrar-vps")
        {
            if (metodo != "POST")
                return NoPermitido();
            var (registrado, error) = RegistrarEnVps(estacion);
            return (200, new RespuestaRegistrarVpsHub
            {
                RegistradoVps = registrado,
                ErrorVps = error,
                ComandoVps = ComandoVps(estacion)
            });
        }

        if (metodo == "GET")
            return (200, ServiciosPublicos(estacion, req.QueryString["incluir_credenciales"] == "1"));
        if (metodo == "PUT")
            return GuardarServicios(estacion, Leer<SolicitudGuardarServiciosEstacion>(req));
        return NoPermitido();
    }

    private (int, object?) SolicitarOtp(SolicitudOtpSolicitar s)
    {
        string email = (s.Email ?? "").Trim().ToLowerInvariant();
        if (!_emails.Contains(email))
            return (403, Error("correo no autorizado"));
        if (_codigos.TryGetValue(email, out var previo) && DateTime.UtcNow - previo.Creado < TimeSpan.FromMinutes(1))
            return (429, Error("espere un minuto antes de solicitar otro código"));

        string codigo = (NumeroAleatorio() % 1000000).ToString("D6");
        _codigos[email] = (codigo, DateTime.UtcNow);
        // In place of the mail.
        Console.WriteLine($"[correo] Código de acceso para {email}: {codigo}");
        return (202, new Dictionary<string, string> { ["estado"] = "enviado" });
    }

    private (int, object?) VerificarOtp(SolicitudOtpVerificar s)
    {
        string email = (s.Email ?? "").Trim().ToLowerInvariant();
        string codigo = (s.Codigo ?? "").Trim();
        // A code is good for ten minutes and one login.
        if (!_codigos.TryGetValue(email, out var pendiente) || pendiente.Codigo != codigo
            || DateTime.UtcNow - pendiente.Creado > TimeSpan.FromMinutes(10))
            return (401, Error("código incorrecto o caducado"));

        _codigos.Remove(email);
        string token = Hex(BytesAleatorios(32));
        _tokens[token] = email;
        return (200, new UsuarioAutenticado { Token = token, Nombre = email.Split('@')[0] });
    }

    private bool Autorizado(HttpListenerRequest req)
    {
        string cabecera = req.Headers["Authorization"] ?? "";
        return cabecera.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
               && _tokens.ContainsKey(cabecera.Substring(7).Trim());
    }

    private (int, object?) Crear(SolicitudCrearEstacionHub s)
    {
        string nombre = (s.Nombre ?? "").Trim();
        if (nombre.Length == 0)
            return (400, Error("falta el nombre"));

        uint ip;
        if (string.IsNullOrWhiteSpace(s.IpVpn))
        {
            uint? libre = SiguienteLibre();
            if (libre == null)
                return (409, Error("no quedan direcciones libres en " + _subred));
            ip = libre.Value;
        }
        else
        {
            if (!IPAddress.TryParse(s.IpVpn.Trim().Split('/')[0], out var pedida)
                || pedida.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                return (400, Error("ip_vpn inválida"));
            ip = ANumero(pedida);
            if (ip <= _red + 1 || ip >= _difusion)
                return (400, Error($"ip_vpn fuera de {_subred} (la primera es del hub)"));
            if (_estaciones.Any(e => e.Datos.IpVpn == ATexto(ip)))
                return (409, Error("ip_vpn ya asignada"));
        }

        string privada = EjecutarWg("genkey", null);
        var estacion = new Estacion
        {
            Datos = new EstacionHub
            {
                Id = (_siguienteEstacion++).ToString(),
                Nombre = nombre,
                Alias = (s.Alias ?? "").Trim(),
                IpVpn = ATexto(ip),
                ClavePublica = EjecutarWg("pubkey", privada),
                CreadoEn = DateTime.UtcNow,
            },
            ClavePrivada = privada,
            ClaveActivacion = NuevaClaveActivacion(),
        };
        _estaciones.Add(estacion);

        var (registrado, error) = RegistrarEnVps(estacion);
        // The creation reply has no private key: the target PC gets it with the activation key.
        string conf = ConfCliente(estacion, false);
        var (bloqueInterface, bloquePeer) = DividirConf(conf);
        return (201, new RespuestaAltaEstacionHub
        {
            Estacion = Vista(estacion),
            ClaveActivacion = estacion.ClaveActivacion,
            ClavePublica = estacion.Datos.ClavePublica,
            ConfCliente = conf,
            BloqueInterface = bloqueInterface,
            BloquePeer = bloquePeer,
            BloquePeerVps = $"[Peer]\n# {nombre}\nPublicKey = {estacion.Datos.ClavePublica}\nAllowedIPs = {estacion.Datos.IpVpn}/32\n",
            RegistradoVps = registrado,
            ComandoVps = ComandoVps(estacion),
            ErrorVps = error,
        });
    }

    private (int, object?) Activar(SolicitudActivarEstacionHub s)
    {
        string clave = (s.ClaveActivacion ?? "").Trim();
        string id = (s.Id ?? "").Trim();
        string ip = (s.IpVpn ?? "").Trim().Split('/')[0];
        // The key names the station; an id or address sent with it must be that station's.
        Estacion? estacion = clave.Length == 0 ? null
            : _estaciones.FirstOrDefault(e => string.Equals(e.ClaveActivacion, clave, StringComparison.OrdinalIgnoreCase));
        if (estacion == null || (id.Length > 0 && id != estacion.Datos.Id)
            || (ip.Length > 0 && ip != estacion.Datos.IpVpn))
            return (403, Error("clave de activación no válida para esta estación"));

        estacion.Datos.Activada = true;
        string conf = ConfCliente(estacion, true);
        var (bloqueInterface, bloquePeer) = DividirConf(conf);
        return (200, new RespuestaActivarEstacionHub
        {
            Estacion = Vista(estacion),
            ClavePrivada = estacion.ClavePrivada,
            ClavePublica = estacion.Datos.ClavePublica,
            ConfCliente = conf,
            BloqueInterface = bloqueInterface,
            BloquePeer = bloquePeer,
        });
    }

    private (int, object?) GuardarServicios(Estacion estacion, SolicitudGuardarServiciosEstacion s)
    {
        List<ServicioEstacionInput> entradas = s.Servicios ?? new();
        if (entradas.Count > 8)
            return (400, Error("máximo 8 servicios por estación"));

        var nuevos = new List<ServicioEstacionHub>();
        foreach (ServicioEstacionInput e in entradas)
        {
            if (string.IsNullOrWhiteSpace(e.Etiqueta) || !PlantillasServicioEstacion.EsTipoValido(e.Tipo)
                || e.Puerto < 1 || e.Puerto > 65535)
                return (400, Error($"servicio inválido: «{e.Etiqueta}»"));

            ServicioEstacionHub? anterior = estacion.Servicios.FirstOrDefault(a => a.Id == e.Id && e.Id != "");
            // An empty password keeps the one already stored for that service.
            string clave = string.IsNullOrEmpty(e.Clave) ? anterior?.Clave ?? "" : e.Clave;
            nuevos.Add(new ServicioEstacionHub
            {
                Id = anterior?.Id ?? (_siguienteServicio++).ToString(),
                EstacionId = estacion.Datos.Id,
                Etiqueta = e.Etiqueta.Trim(),
                Tipo = e.Tipo.Trim().ToLowerInvariant(),
                Puerto = e.Puerto,
                Usuario = (e.Usuario ?? "").Trim(),
                Clave = clave,
                TieneClave = clave.Length > 0,
                Orden = e.Orden,
            });
        }

        estacion.Servicios = nuevos;
        return (200, ServiciosPublicos(estacion, false));
    }

    /// <summary>
    /// A station counts as registered once its key is in the VPS peer list; otherwise the VPS script
    /// is run when it is present on this machine.
    /// </summary>
    private (bool Registrado, string Error) RegistrarEnVps(Estacion estacion)
    {
        if (!estacion.Datos.RegistradoVps && PeerEnVps(estacion.Datos.ClavePublica))
            estacion.Datos.RegistradoVps = true;
        if (estacion.Datos.RegistradoVps)
            return (true, "");
        if (!File.Exists(_scriptVps))
            return (false, "");

        var psi = new ProcessStartInfo(_scriptVps,
            $"{Comillas(estacion.Datos.Nombre)} {Comillas(estacion.Datos.IpVpn + "/32")} {Comillas(estacion.Datos.ClavePublica)}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        try
        {
            using Process p = Process.Start(psi)!;
            Task<string> salida = p.StandardOutput.ReadToEndAsync();
            Task<string> error = p.StandardError.ReadToEndAsync();
            if (!p.WaitForExit(45000))
            {
                p.Kill();
                return (false, "el script del VPS no terminó en 45 s");
            }
            if (p.ExitCode != 0)
            {
                string detalle = (error.Result + " " + salida.Result).Trim();
                return (false, detalle.Length > 0 ? detalle : "script del VPS: salida " + p.ExitCode);
            }
            estacion.Datos.RegistradoVps = true;
            return (true, "");
        }
        catch (Exception ex)
        {
            return (false, "script del VPS: " + ex.Message);
        }
    }

    private bool PeerEnVps(string clavePublica)
    {
        try
        {
            return File.Exists(_peersVps) && File.ReadAllLines(_peersVps)
                .Any(l => l.Split('\t').Skip(2).FirstOrDefault() == clavePublica);
        }
        catch (Exception)
        {
            return false;
        }
    }

    private string ConfCliente(Estacion estacion, bool conClavePrivada)
    {
        string privada = conClavePrivada
            ? "PrivateKey = " + estacion.ClavePrivada + "\n"
            : "# Active con clave de activación en la app\nPrivateKey = <ACTIVAR-CON-CLAVE>\n";
        return $"# ZalraRa-Estacion: {estacion.Datos.Id}\n[Interface]\n{privada}Address = {estacion.Datos.IpVpn}/32\n\n"
               + $"[Peer]\nPublicKey = {HubPublica}\nAllowedIPs = {_subred}\nEndpoint = {_endpoint}\nPersistentKeepalive = 25\n";
    }

    private static (string Interface, string Peer) DividirConf(string conf)
    {
        int idx = conf.IndexOf("[Peer]", StringComparison.OrdinalIgnoreCase);
        return (conf.Substring(0, idx).TrimEnd() + "\n", conf.Substring(idx).TrimEnd() + "\n");
    }

    private static string ComandoVps(Estacion estacion) =>
        $"sudo {RutaScriptVpsRemoto} {Comillas(estacion.Datos.Nombre)} {Comillas(estacion.Datos.IpVpn + "/32")} {Comillas(estacion.Datos.ClavePublica)}";

    private static EstacionHub Vista(Estacion estacion) => new()
    {
        Id = estacion.Datos.Id,
        Nombre = estacion.Datos.Nombre,
        Alias = estacion.Datos.Alias,
        IpVpn = estacion.Datos.IpVpn,
        ClavePublica = estacion.Datos.ClavePublica,
        RegistradoVps = estacion.Datos.RegistradoVps,
        Activada = estacion.Datos.Activada,
        Servicios = ServiciosPublicos(estacion, false),
        CreadoEn = estacion.Datos.CreadoEn,
    };

    private static List<ServicioEstacionHub> ServiciosPublicos(Estacion estacion, bool conClave) =>
        estacion.Servicios.OrderBy(s => s.Orden).Select(s => new ServicioEstacionHub
        {
            Id = s.Id,
            EstacionId = s.EstacionId,
            Etiqueta = s.Etiqueta,
            Tipo = s.Tipo,
            Puerto = s.Puerto,
            Usuario = s.Usuario,
            Clave = conClave ? s.Clave : "",
            TieneClave = s.TieneClave,
            Orden = s.Orden,
        }).ToList();

    private uint? SiguienteLibre()
    {
        // The first address of the subnet belongs to the hub.
        for (uint ip = _red + 2; ip < _difusion; ip++)
            if (!_estaciones.Any(e => e.Datos.IpVpn == ATexto(ip)))
                return ip;
        return null;
    }

    private static string EjecutarWg(string argumento, string? entrada)
    {
        var psi = new ProcessStartInfo("wg", argumento)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        Process p;
        try
        {
            p = Process.Start(psi)!;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("no se pudo ejecutar wg (apt-get install wireguard-tools): " + ex.Message);
        }
        using (p)
        {
            if (entrada != null)
                p.StandardInput.Write(entrada + "\n");
            p.StandardInput.Close();
            string salida = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            if (p.ExitCode != 0 || salida.Length != 44)
                throw new InvalidOperationException($"wg {argumento} falló: {p.StandardError.ReadToEnd().Trim()}");
            return salida;
        }
    }

    private static T Leer<T>(HttpListenerRequest req) where T : class
    {
        using var lector = new StreamReader(req.InputStream, Encoding.UTF8);
        return JsonSerializer.Deserialize<T>(lector.ReadToEnd(), Json) ?? throw new JsonException("cuerpo vacío");
    }

    private static (int, object?) NoPermitido() => (405, Error("método no permitido"));

    private static Dictionary<string, string> Error(string mensaje) => new() { ["error"] = mensaje };

    private static string NuevaClaveActivacion()
    {
        const string alfabeto = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        byte[] bytes = BytesAleatorios(16);
        var sb = new StringBuilder();
        for (int i = 0; i < bytes.Length; i++)
        {
            if (i > 0 && i % 4 == 0)
                sb.Append('-');
            sb.Append(alfabeto[bytes[i] % alfabeto.Length]);
        }
        return sb.ToString();
    }

    private static uint NumeroAleatorio() => BitConverter.ToUInt32(BytesAleatorios(4), 0);

    private static byte[] BytesAleatorios(int n)
    {
        byte[] bytes = new byte[n];
        using var rng = RandomNumberGenerator.Create();
        rng.GetBytes(bytes);
        return bytes;
    }

    private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

    /// <summary>POSIX single quotes, as GestorSshVps writes them.</summary>
    private static string Comillas(string valor) => "'" + valor.Replace("'", "'\\''") + "'";

    private static uint ANumero(IPAddress ip)
    {
        byte[] b = ip.GetAddressBytes();
        return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3];
    }

    private static string ATexto(uint ip) => $"{ip >> 24}.{(ip >> 16) & 255}.{(ip >> 8) & 255}.{ip & 255}";
}
