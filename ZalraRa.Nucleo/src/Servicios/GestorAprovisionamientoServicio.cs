using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>Estado de ZalraRaServicio y de su copia en ProgramData\ZalraRa\Servicio.</summary>
public sealed class EstadoAprovisionamientoServicio
{
    public bool Instalado { get; init; }

    public bool Corriendo { get; init; }

    /// <summary>El ejecutable al que apunta el servicio (o la copia de ProgramData) existe.</summary>
    public bool ExePresente { get; init; }

    /// <summary>La copia del servicio tiene todos los ensamblados de su origen.</summary>
    public bool RuntimesOk { get; init; }

    /// <summary>ImagePath registrado; null si no hay.</summary>
    public string? BinPath { get; init; }

    public bool Operativo => Instalado && Corriendo && ExePresente && RuntimesOk;
}

/// <summary>
/// Pipeline autónomo de ZalraRaServicio: copia a ProgramData, registro con sc, arranque y
/// verificación. <see cref="GestorServicioWindows"/> delega aquí InstalarDesdeBandeja y
/// AsegurarSiHabilitado, así que esta clase no los llama.
/// </summary>
public static class GestorAprovisionamientoServicio
{
    private const string NombreExeServicio = "ZalraRa.Servicio.exe";
    private static readonly TimeSpan EsperaOperativo = TimeSpan.FromSeconds(15);

    public static EstadoAprovisionamientoServicio VerificarEstado()
    {
        var sc = GestorServiciosScm.Consultar(GestorServicioWindows.NombreServicio, incluirBinPath: false);
        var binPath = GestorServicioWindows.ObtenerBinPathRegistrado();
        var exe = GestorInicioWindows.RutaEnComando(binPath)
            ?? Path.Combine(GestorServicioWindows.CarpetaServicioProgramData(), NombreExeServicio);
        return new EstadoAprovisionamientoServicio
        {
            Instalado = sc.Instalado,
            Corriendo = sc.Corriendo,
            ExePresente = File.Exists(exe),
            RuntimesOk = CopiaCompleta(Path.GetDirectoryName(exe)),
            BinPath = string.IsNullOrEmpty(binPath) ? null : binPath,
        };
    }

    /// <summary>
    /// Copia el servicio a ProgramData, lo registra y lo arranca, y espera a que esté operativo.
    /// Sin token elevado usa un lote UAC si <paramref name="elevarSiHaceFalta"/>. Lanza
    /// InvalidOperationException (con indicaciones para el usuario) si la copia está bloqueada.
    /// </summary>
    public static bool InstalarYArrancar(
        string? rutaBandejaEjecutable = null,
        ModoPermisosProgramData modoPermisos = default,
        bool elevarSiHaceFalta = true,
        bool accionUsuario = false,
        bool logForensePerfil = false)
    {
        using var operacion = logForensePerfil
            ? RegistroLogZalraRa.IniciarOperacion("Servicio", "Aprovisionar ZalraRaServicio")
            : null;
        return Aprovisionar(rutaBandejaEjecutable, modoPermisos, elevarSiHaceFalta, accionUsuario, esperarOperativo: true);
    }

    /// <summary>Igual que <see cref="InstalarYArrancar"/> desde un proceso ya elevado (setup): sc.exe directo, sin UAC.</summary>
    public static bool InstalarYArrancarSinElevacion(string rutaBandejaEjecutable, ModoPermisosProgramData modo, bool esperarOperativo)
    {
        try
        {
            return Aprovisionar(rutaBandejaEjecutable, modo, permitirUac: false, accionUsuario: false, esperarOperativo);
        }
        catch (InvalidOperationException ex)
        {
            RegistroLogZalraRa.Aviso("Servicio", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Deja el servicio operativo: arranca uno instalado y completo, y si no basta lo reinstala
    /// (con UAC solo si <paramref name="elevarSiFalla"/>).
    /// </summary>
    public static bool AsegurarOperativo(string? rutaBandejaEjecutable, ModoPermisosProgramData modoPermisos, bool elevarSiFalla = false)
    {
        var estado = VerificarEstado();
        if (estado.Operativo)
            return true;

        if (estado.Instalado && estado.ExePresente && estado.RuntimesOk
            && GestorServicioWindows.Iniciar(permitirUac: elevarSiFalla)
            && EsperarOperativo(EsperaOperativo))
            return true;

        try
        {
            return InstalarYArrancar(rutaBandejaEjecutable, modoPermisos, elevarSiHaceFalta: elevarSiFalla);
        }
        catch (InvalidOperationException ex)
        {
            RegistroLogZalraRa.Aviso("Servicio", ex.Message);
            return false;
        }
    }

    /// <summary>Permisos de ProgramData y de la carpeta de la bandeja: directos si ya hay elevación, si no en un lote UAC.</summary>
    public static bool AplicarPermisos(ModoPermisosProgramData modo, string? directorioBandeja)
    {
        try
        {
            return GestorTunelElevado.ProcesoTieneTokenElevado()
                ? GestorPermisosProgramData.AplicarPermisosDirectos(modo, directorioBandeja)
                : GestorPermisosProgramData.AplicarPermisosElevados(modo, directorioBandeja);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Permisos", "Aplicar permisos: " + ex.Message);
            return false;
        }
    }

    /// <summary>Consulta el estado cada medio segundo hasta que esté operativo o venza el plazo.</summary>
    public static bool EsperarOperativo(TimeSpan timeout)
    {
        var limite = DateTime.UtcNow + timeout;
        while (true)
        {
            GestorServiciosScm.InvalidarCache(GestorServicioWindows.NombreServicio);
            if (VerificarEstado().Operativo)
                return true;
            if (DateTime.UtcNow >= limite)
                return false;
            Thread.Sleep(500);
        }
    }

    public static void RegistrarEstadoVerificacion(string motivo)
    {
        var e = VerificarEstado();
        var texto = $"{motivo}: operativo={e.Operativo}, instalado={e.Instalado}, RUNNING={e.Corriendo}, "
            + $"exe={e.ExePresente}, runtimes={e.RuntimesOk}, bin={e.BinPath ?? "-"}";
        if (e.Operativo)
            RegistroLogZalraRa.Info("Servicio", texto);
        else
            RegistroLogZalraRa.Aviso("Servicio", texto);
    }

    private static bool Aprovisionar(
        string? rutaBandeja,
        ModoPermisosProgramData modo,
        bool permitirUac,
        bool accionUsuario,
        bool esperarOperativo)
    {
        var origen = GestorServicioWindows.BuscarRutaEjecutableServicio(rutaBandeja);
        if (string.IsNullOrEmpty(origen))
        {
            RegistroLogZalraRa.Aviso("Servicio", "No se encuentra " + NombreExeServicio + " junto a la bandeja");
            return false;
        }

        bool elevado = GestorTunelElevado.ProcesoTieneTokenElevado();
        if (!elevado && !permitirUac)
        {
            RegistroLogZalraRa.Aviso("Servicio", "Registrar ZalraRaServicio requiere administrador y no se permite UAC");
            return false;
        }

        // Throws InvalidOperationException with user guidance when the folder is locked.
        var copia = GestorServicioWindows.PrepararServicioEnProgramData(origen);
        bool registrado = elevado
            ? RegistrarConSc(copia, modo)
            : GestorServicioWindows.Instalar(copia, modo);
        GestorServiciosScm.InvalidarCache(GestorServicioWindows.NombreServicio);
        RegistroLogZalraRa.Info("Servicio", $"ZalraRaServicio registrado={registrado} desde {copia}");

        // sc start only asks for the start; a registered service that is still stopped gets one
        // more start, with UAC only when this call may raise it.
        if (GestorServicioWindows.EstaInstalado() && !GestorServicioWindows.EstaEnEjecucion())
            GestorServicioWindows.Iniciar(permitirUac: permitirUac && !elevado, accionExplicitaUsuario: accionUsuario);

        if (!esperarOperativo)
            return registrado;
        return registrado && EsperarOperativo(EsperaOperativo);
    }

    /// <summary>Proceso ya elevado: ACL por API .NET y los comandos de sc.exe uno a uno.</summary>
    private static bool RegistrarConSc(string rutaCopia, ModoPermisosProgramData modo)
    {
        try
        {
            GestorPermisosProgramData.AplicarPermisosDirectos(modo, Path.GetDirectoryName(rutaCopia));
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Permisos", "Permisos carpeta servicio: " + ex.Message);
        }

        bool creado = false;
        foreach (var argumentos in GestorServicioWindows.ObtenerComandosInstalacionSc(rutaCopia))
        {
            bool exito;
            try
            {
                var r = AyudaProcesoSilencioso.Ejecutar("sc.exe", argumentos, timeout: TimeSpan.FromSeconds(30));
                exito = r.Exito;
                var verbo = argumentos.Split(' ')[0];
                if (exito)
                    RegistroLogZalraRa.Info("Servicio", $"sc {verbo}: ok");
                else
                    RegistroLogZalraRa.Aviso("Servicio", $"sc {verbo}: exit={r.CodigoSalida} {r.StdOut} {r.StdErr}".Trim());
            }
            catch (Exception ex)
            {
                RegistroLogZalraRa.Aviso("Servicio", $"sc {argumentos}: {ex.Message}");
                exito = false;
            }

            if (argumentos.StartsWith("create ", StringComparison.OrdinalIgnoreCase))
            {
                creado = exito;
                // Without a service the description, failure and start lines can only fail.
                if (!creado)
                    break;
            }
        }

        return creado;
    }

    /// <summary>
    /// La carpeta tiene el ejecutable y el núcleo, y cada ensamblado junto al ejecutable de origen
    /// (si el origen es otra carpeta).
    /// </summary>
    private static bool CopiaCompleta(string? carpeta)
    {
        try
        {
            if (string.IsNullOrEmpty(carpeta) || !Directory.Exists(carpeta)
                || !File.Exists(Path.Combine(carpeta, NombreExeServicio))
                || !File.Exists(Path.Combine(carpeta, "ZalraRa.Nucleo.dll")))
                return false;

            var origen = Path.GetDirectoryName(GestorServicioWindows.BuscarRutaEjecutableServicio() ?? "");
            if (string.IsNullOrEmpty(origen)
                || Path.GetFullPath(origen).TrimEnd(Path.DirectorySeparatorChar)
                    .Equals(Path.GetFullPath(carpeta).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                return true;

            return Directory.GetFiles(origen, "*.dll")
                .All(dll => File.Exists(Path.Combine(carpeta, Path.GetFileName(dll))));
        }
        catch
        {
            return false;
        }
    }
}
