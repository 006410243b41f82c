/*
 * Applies the installer's settings when the service first starts, taken either as an object or
 * from a JSON file. It checks the input, signs in to the coordinator, and saves the startup,
 * reconnection, permission and alias settings through GestorRedes. It can also connect to the hub.
 * The result is an integer: 0 success, 1 invalid input, 2 login refused, 3 unexpected error, 5 hub
 * connection failure. The file path always requests the hub connection and deletes the file only
 * on 0.
 */
using System.Text.Json;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Aplica configuración encolada por el instalador al primer arranque del servicio.
/// </summary>
public static class GestorConfiguracionInicial
{
    public const string ArgumentoConfigurarInicial = "--configurar-inicial";
    public const string ArgumentoConfigurarDesde = "--configurar-desde";
    public const string NombreArchivoBootstrap = "install-bootstrap.json";

    private static readonly JsonSerializerOptions OpcionesJson = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Creates the ZalraRa folder under common application data if needed, so callers can write the
    /// file right away.
    /// </summary>
    public static string RutaArchivoBootstrap()
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "ZalraRa");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, NombreArchivoBootstrap);
    }

    public static async Task<int> EjecutarAsync(DatosConfiguracionInstalador datos, bool conectarVpn = false)
    {
        // Missing URL or credentials return 1 before GestorRedes exists, so nothing is saved.
        if (string.IsNullOrWhiteSpace(datos.UrlCoordinador))
        {
            return 1;
        }

        if (string.IsNullOrWhiteSpace(datos.Usuario) || string.IsNullOrWhiteSpace(datos.Clave))
        {
            return 1;
        }

        try
        {
            var gestor = new GestorRedes();
            gestor.ConfigurarCoordinador(datos.UrlCoordinador.Trim());

            // A refused login returns 2 before any preference is written.
            var login = await gestor.IniciarSesionConOtpAsync(datos.Usuario.Trim(), datos.Clave.Trim());
            if (!login)
            {
                return 2;
            }

            gestor.GuardarPreferenciasInicio(
                true,
                iniciarMinimizado: true,
                datos.ServicioPersistente,
                datos.ReconexionAutomatica);

            gestor.GuardarInicioWindows(true, desactivadoPorUsuario: false);
            // If the tray executable can't be found, the startup preference stays saved as true,
            // but registration is skipped with only a warning.
            var rutaBandeja = GestorInicioWindows.ResolverRutaBandejaEjecutable(Environment.ProcessPath);
            if (!string.IsNullOrWhiteSpace(rutaBandeja))
            {
                GestorInicioWindows.Configurar(true, rutaBandeja);
            }
            else
            {
                RegistroLogZalraRa.Aviso("InicioWindows", "No se encontró ZalraRa.Bandeja.exe al configurar wizard");
            }

            gestor.GuardarModoPermisos(ModoPermisosProgramData.Usuarios);
            // A JSON null alias is saved as an empty string.
            var alias = datos.AliasEquipo?.Trim() ?? "";
            gestor.GuardarAliasEquipo(alias);

            if (GestorAprovisionamientoServicio.VerificarEstado().Operativo)
            {
                gestor.MarcarSeguridadInstalacionCompleta();
            }

            if (!conectarVpn)
            {
                return 0;
            }

            var hubConfig = gestor.Configuracion.Hub;
            // An incomplete hub configuration still returns 0 without connecting. A connection
            // error returns 5, separate from the outer 3.
            if (hubConfig.EstaCompleto())
            {
                try
                {
                    await gestor.ConectarHubAsync();
                }
                catch
                {
                    return 5;
                }
            }

            return 0;
        }
        catch
        {
            return 3;
        }
    }

    public static async Task<int> EjecutarDesdeArchivoAsync(string rutaArchivo)
    {
        if (!File.Exists(rutaArchivo))
        {
            return 1;
        }

        try
        {
            var texto = await File.ReadAllTextAsync(rutaArchivo);
            // Key names are matched case-insensitively. A literal null document returns 1;
            // malformed JSON throws and returns 3.
            var datos = JsonSerializer.Deserialize<DatosConfiguracionInstalador>(texto, OpcionesJson);
            if (datos is null)
            {
                return 1;
            }

            var resultado = await EjecutarAsync(datos, conectarVpn: true);
            if (resultado == 0)
            {
                try
                {
                    // A failed delete is ignored, so the result stays 0.
                    File.Delete(rutaArchivo);
                }
                catch
                {
                }
            }

            return resultado;
        }
        catch
        {
            return 3;
        }
    }
}
