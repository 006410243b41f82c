using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Reglas de Windows Firewall vía COM (<c>HNetCfg.FwPolicy2</c>), con la interop de
/// InterfacesFirewallCom.cs. Sin token elevado o sin COM, cada miembro devuelve su valor de
/// fallo (sin regla / false / lista vacía) y los llamadores pasan al servicio o al script UAC.
/// </summary>
public static class AyudaFirewallCom
{
    private const string ProgIdPolitica = "HNetCfg.FwPolicy2";
    private const string ProgIdRegla = "HNetCfg.FWRule";
    private const string GrupoReglas = "ZalraRa";

    private const int ProtocoloIcmpV4 = 1;
    private const int ProtocoloTcp = 6;
    private const int DireccionEntrante = 1;   // NET_FW_RULE_DIR_IN
    private const int AccionPermitir = 1;      // NET_FW_ACTION_ALLOW
    private const int TodosLosPerfiles = 0x7FFFFFFF; // NET_FW_PROFILE2_ALL (Profile Any)

    /// <summary>
    /// Upper bound for the delete loop: names may repeat, and Remove drops one rule per call.
    /// </summary>
    private const int MaxEliminacionesPorNombre = 64;

    /// <summary>Regla leída de Windows. <see cref="Existe"/> = false cuando no se encontró o COM falló.</summary>
    public sealed class DetalleReglaFirewall
    {
        public bool Existe { get; init; }

        public bool Habilitada { get; init; }

        /// <summary>COM Name, which is the rule's display name; ZalraRa rules carry the internal name there.</summary>
        public string Nombre { get; init; } = "";

        /// <summary>Description of the rule, where ZalraRa keeps the visible name.</summary>
        public string NombreVisible { get; init; } = "";

        /// <summary>IANA protocol number (6 = TCP, 1 = ICMPv4).</summary>
        public int Protocolo { get; init; }

        public string? PuertosLocales { get; init; }

        /// <summary>Remote addresses, with Windows' "a.b.c.d/255.255.255.0" written back as "/24".</summary>
        public string? SubredRemota { get; init; }
    }

    /// <summary>Existe regla con ese nombre y está habilitada.</summary>
    public static bool ReglaHabilitadaPorNombre(string nombre)
    {
        var detalle = ObtenerReglaPorNombre(nombre);
        return detalle.Existe && detalle.Habilitada;
    }

    /// <summary>Nunca null: si la regla no existe o COM no está disponible, <c>Existe</c> es false.</summary>
    public static DetalleReglaFirewall ObtenerReglaPorNombre(string nombre)
    {
        var ausente = new DetalleReglaFirewall { Nombre = nombre ?? "" };
        if (string.IsNullOrWhiteSpace(nombre))
            return ausente;

        return ConReglas($"leer regla {nombre}", ausente, reglas =>
        {
            var regla = BuscarRegla(reglas, nombre);
            if (regla is null)
                return ausente;

            try
            {
                return LeerDetalle(regla);
            }
            finally
            {
                Liberar(regla);
            }
        });
    }

    /// <summary>Elimina todas las reglas con ese nombre. True si al final no queda ninguna.</summary>
    public static bool EliminarReglaPorNombre(string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre))
            return false;

        return ConReglas($"eliminar regla {nombre}", false, reglas =>
        {
            for (var i = 0; i < MaxEliminacionesPorNombre; i++)
            {
                if (!ExisteRegla(reglas, nombre))
                {
                    RegistroLogZalraRa.Info("Firewall", $"COM: regla {nombre} eliminada ({i} quitadas)");
                    return true;
                }

                reglas.Remove(nombre);
            }

            var quedan = ExisteRegla(reglas, nombre);
            if (quedan)
                RegistroLogZalraRa.Aviso("Firewall", $"COM: regla {nombre} sigue presente tras eliminar");
            return !quedan;
        });
    }

    /// <summary>Reglas cuyo nombre empieza por el prefijo (sin distinguir mayúsculas); vacío si COM falla.</summary>
    public static IEnumerable<DetalleReglaFirewall> ListarReglasPorPrefijo(string prefijo)
    {
        var vacia = new List<DetalleReglaFirewall>();
        if (string.IsNullOrEmpty(prefijo))
            return vacia;

        return ConReglas($"listar reglas {prefijo}*", vacia, reglas =>
        {
            var lista = new List<DetalleReglaFirewall>();
            var enumerador = (IEnumVARIANT)reglas.NuevoEnumerador;
            try
            {
                var lote = new object?[1];
                while (enumerador.Next(1, lote, IntPtr.Zero) == 0)
                {
                    var elemento = lote[0];
                    lote[0] = null;
                    if (elemento is not INetFwRule regla)
                    {
                        Liberar(elemento);
                        continue;
                    }

                    try
                    {
                        var nombre = regla.Name;
                        if (nombre != null && nombre.StartsWith(prefijo, StringComparison.OrdinalIgnoreCase))
                            lista.Add(LeerDetalle(regla));
                    }
                    finally
                    {
                        Liberar(regla);
                    }
                }
            }
            finally
            {
                Liberar(enumerador);
            }

            return lista;
        });
    }

    /// <summary>
    /// Regla TCP entrante Allow en <paramref name="puerto"/> desde <paramref name="subredRemota"/>,
    /// todos los perfiles, grupo ZalraRa, habilitada. Misma forma que el script PowerShell de respaldo.
    /// </summary>
    public static bool AsegurarReglaTcpEntrante(
        string nombre,
        string nombreVisible,
        int puerto,
        string subredRemota,
        string? interfaz,
        IEnumerable<string>? nombresVisiblesAnteriores = null)
    {
        return AsegurarReglaEntrante(nombre, nombreVisible, subredRemota, interfaz, nombresVisiblesAnteriores,
            regla =>
            {
                // Protocol goes before LocalPorts: Windows rejects ports on a rule without TCP/UDP.
                regla.Protocol = ProtocoloTcp;
                regla.LocalPorts = puerto.ToString(System.Globalization.CultureInfo.InvariantCulture);
            });
    }

    /// <summary>Regla ICMPv4 eco (tipo 8) entrante desde <paramref name="subredRemota"/>; resto como la TCP.</summary>
    public static bool AsegurarReglaIcmpEntrante(
        string nombre,
        string nombreVisible,
        string subredRemota,
        string? interfaz,
        IEnumerable<string>? nombresVisiblesAnteriores = null)
    {
        return AsegurarReglaEntrante(nombre, nombreVisible, subredRemota, interfaz, nombresVisiblesAnteriores,
            regla =>
            {
                regla.Protocol = ProtocoloIcmpV4;
                regla.IcmpTypesAndCodes = "8:*";
            });
    }

    /// <summary>
    /// As the PowerShell fallbacks do: a rule that already exists under the name is only enabled.
    /// A rule still named by one of the former display names is renamed to the internal name (its
    /// Description takes the visible name) and enabled. Otherwise a new rule is added.
    /// </summary>
    private static bool AsegurarReglaEntrante(
        string nombre,
        string nombreVisible,
        string subredRemota,
        string? interfaz,
        IEnumerable<string>? nombresVisiblesAnteriores,
        Action<INetFwRule> fijarProtocolo)
    {
        if (string.IsNullOrWhiteSpace(nombre))
            return false;

        return ConReglas($"asegurar regla {nombre}", false, reglas =>
        {
            var existente = BuscarRegla(reglas, nombre);
            if (existente is null && nombresVisiblesAnteriores is not null)
            {
                foreach (var anterior in nombresVisiblesAnteriores)
                {
                    if (string.IsNullOrWhiteSpace(anterior) ||
                        string.Equals(anterior, nombre, StringComparison.OrdinalIgnoreCase))
                        continue;

                    existente = BuscarRegla(reglas, anterior);
                    if (existente is null)
                        continue;

                    existente.Name = nombre;
                    existente.Description = nombreVisible;
                    RegistroLogZalraRa.Info("Firewall", $"COM: regla '{anterior}' renombrada a {nombre}");
                    break;
                }
            }

            if (existente is not null)
            {
                try
                {
                    if (!existente.Enabled)
                        existente.Enabled = true;
                }
                finally
                {
                    Liberar(existente);
                }

                RegistroLogZalraRa.Info("Firewall", $"COM: regla {nombre} presente y habilitada");
                return true;
            }

            var regla = (INetFwRule)CrearObjetoCom(ProgIdRegla);
            try
            {
                regla.Name = nombre;
                regla.Description = nombreVisible;
                regla.Grouping = GrupoReglas;
                regla.Direction = DireccionEntrante;
                regla.Action = AccionPermitir;
                fijarProtocolo(regla);
                regla.RemoteAddresses = subredRemota;
                if (!string.IsNullOrWhiteSpace(interfaz))
                    regla.Interfaces = new object[] { interfaz! };
                regla.Profiles = TodosLosPerfiles;
                regla.Enabled = true;
                reglas.Add(regla);
            }
            finally
            {
                Liberar(regla);
            }

            RegistroLogZalraRa.Info("Firewall", $"COM: regla {nombre} creada");
            return true;
        });
    }

    /// <summary>
    /// Opens the policy's rule collection and runs <paramref name="accion"/> on it. Any failure
    /// (COM missing, ProgID not registered, access denied) is logged and gives <paramref name="fallo"/>.
    /// </summary>
    private static T ConReglas<T>(string operacion, T fallo, Func<INetFwRules, T> accion)
    {
        object? politica = null;
        INetFwRules? reglas = null;
        try
        {
            politica = CrearObjetoCom(ProgIdPolitica);
            reglas = ((INetFwPolicy2)politica).Rules;
            return accion(reglas);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Firewall", $"COM firewall no disponible ({operacion}): {ex.GetType().Name}: {ex.Message}");
            return fallo;
        }
        finally
        {
            Liberar(reglas);
            Liberar(politica);
        }
    }

    private static object CrearObjetoCom(string progId)
    {
        var tipo = Type.GetTypeFromProgID(progId, false)
                   ?? throw new COMException($"ProgID {progId} no registrado");
        return Activator.CreateInstance(tipo)
               ?? throw new COMException($"No se pudo crear {progId}");
    }

    /// <summary>
    /// Rules.Item fails for a missing name with ERROR_FILE_NOT_FOUND, which the runtime raises as
    /// FileNotFoundException (or COMException); that means "no rule". Other errors propagate.
    /// </summary>
    private static INetFwRule? BuscarRegla(INetFwRules reglas, string nombre)
    {
        try
        {
            return reglas.Item(nombre);
        }
        catch (Exception ex) when (ex is FileNotFoundException or COMException)
        {
            return null;
        }
    }

    private static bool ExisteRegla(INetFwRules reglas, string nombre)
    {
        var regla = BuscarRegla(reglas, nombre);
        Liberar(regla);
        return regla is not null;
    }

    private static DetalleReglaFirewall LeerDetalle(INetFwRule regla)
    {
        var nombre = regla.Name ?? "";
        var descripcion = regla.Description;
        var protocolo = regla.Protocol;
        return new DetalleReglaFirewall
        {
            Existe = true,
            Habilitada = regla.Enabled,
            Nombre = nombre,
            NombreVisible = string.IsNullOrWhiteSpace(descripcion) ? nombre : descripcion,
            Protocolo = protocolo,
            PuertosLocales = protocolo == ProtocoloTcp ? regla.LocalPorts : null,
            SubredRemota = NormalizarSubred(regla.RemoteAddresses)
        };
    }

    /// <summary>
    /// Windows returns "10.50.1.0/24" as "10.50.1.0/255.255.255.0"; the mask goes back to a prefix
    /// length so it matches the subnet the rest of ZalraRa stores. Anything else is returned as is.
    /// </summary>
    private static string? NormalizarSubred(string? direcciones)
    {
        if (string.IsNullOrWhiteSpace(direcciones))
            return direcciones;

        var partes = direcciones!.Split('/');
        if (partes.Length != 2 || partes[1].IndexOf('.') < 0 ||
            !IPAddress.TryParse(partes[1], out var mascara))
            return direcciones;

        var bytes = mascara.GetAddressBytes();
        var bits = 0;
        var fin = false;
        foreach (var b in bytes)
        {
            for (var i = 7; i >= 0; i--)
            {
                var activo = (b & (1 << i)) != 0;
                if (activo && fin)
                    return direcciones; // máscara no contigua
                if (activo) bits++;
                else fin = true;
            }
        }

        return partes[0] + "/" + bits;
    }

    private static void Liberar(object? objetoCom)
    {
        if (objetoCom is null || !Marshal.IsComObject(objetoCom))
            return;
        try { Marshal.ReleaseComObject(objetoCom); } catch { /* ignorar */ }
    }
}
