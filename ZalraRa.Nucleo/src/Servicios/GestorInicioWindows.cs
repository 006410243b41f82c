using System.Diagnostics;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Inicio con Windows de la bandeja: valor Run "ZalraRa" del usuario, lanzador de la bandeja en la
/// sesión interactiva y tareas programadas que forman parte del inicio completo.
/// </summary>
public static class GestorInicioWindows
{
    private const string RutaRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string NombreValorRun = "ZalraRa";
    private const string NombreEjecutableBandeja = "ZalraRa.Bandeja.exe";
    private const string NombreProcesoBandeja = "ZalraRa.Bandeja";
    private const string MutexBandeja = "ZalraRa.Bandeja.SingleInstance";
    private const string ArgumentoMinimizado = "--minimizado";

    /// <summary>Tarea de un solo uso que abre la bandeja sin elevación desde un proceso elevado.</summary>
    private const string TareaRelanzarBandeja = "ZalraRaBandejaRelanzar";

    /// <summary>Gemela con la marca actual de RedHamachi\VigilanciaTunelHub; el servicio vigila ahora el túnel.</summary>
    private const string TareaVigilanciaTunelHubLegacy = @"ZalraRa\VigilanciaTunelHub";

    /// <summary>Resultado de <see cref="Diagnosticar"/>.</summary>
    public sealed class EstadoInicioWindows
    {
        /// <summary>El valor Run apunta a la bandeja (con --minimizado si se pidió).</summary>
        public bool RegistroOk { get; init; }

        /// <summary>La tarea ZalraRaActualizador está registrada.</summary>
        public bool TareaActualizadorOk { get; init; }

        public bool Completo => RegistroOk && TareaActualizadorOk;
    }

    /// <summary>
    /// Busca ZalraRa.Bandeja.exe: la propia referencia, su carpeta, la carpeta del ejecutable en
    /// curso, Program Files\ZalraRa y por último la ruta registrada en Run. Null si no hay ninguna.
    /// </summary>
    public static string? ResolverRutaBandejaEjecutable(string? rutaReferencia = null)
    {
        try
        {
            foreach (var candidato in CandidatosBandeja(rutaReferencia))
            {
                if (!string.IsNullOrWhiteSpace(candidato) && File.Exists(candidato))
                    return Path.GetFullPath(candidato);
            }
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("InicioWindows", "Resolver ruta bandeja: " + ex.Message);
        }

        return null;
    }

    private static IEnumerable<string?> CandidatosBandeja(string? rutaReferencia)
    {
        if (!string.IsNullOrWhiteSpace(rutaReferencia))
        {
            if (Path.GetFileName(rutaReferencia).Equals(NombreEjecutableBandeja, StringComparison.OrdinalIgnoreCase))
                yield return rutaReferencia;
            var dir = Directory.Exists(rutaReferencia) ? rutaReferencia : Path.GetDirectoryName(rutaReferencia);
            if (!string.IsNullOrEmpty(dir))
                yield return Path.Combine(dir, NombreEjecutableBandeja);
        }

        yield return Path.Combine(AppContext.BaseDirectory, NombreEjecutableBandeja);

        // Same install folders GestorEjecucionLocal recognises; an empty folder path (no such
        // special folder on this system) is skipped so it never turns into a relative path.
        foreach (var especial in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var programFiles = Environment.GetFolderPath(especial);
            if (!string.IsNullOrEmpty(programFiles))
                yield return Path.Combine(programFiles, "ZalraRa", NombreEjecutableBandeja);
        }

        yield return RutaEnComando(LeerComandoRun());
    }

    /// <summary>True si el usuario actual tiene el valor Run "ZalraRa".</summary>
    public static bool EstaConfigurado() => !string.IsNullOrWhiteSpace(LeerComandoRun());

    /// <summary>El comando registrado en Run contiene la ruta de la bandeja y, si se pide, --minimizado.</summary>
    public static bool RegistroApuntaARuta(string rutaBandeja, bool minimizado)
    {
        var comando = LeerComandoRun();
        if (string.IsNullOrWhiteSpace(comando) || string.IsNullOrWhiteSpace(rutaBandeja))
            return false;

        string ruta;
        try { ruta = Path.GetFullPath(rutaBandeja); }
        catch { ruta = rutaBandeja; }

        return comando!.IndexOf(ruta, StringComparison.OrdinalIgnoreCase) >= 0
            && (!minimizado || comando.IndexOf(ArgumentoMinimizado, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    public static EstadoInicioWindows Diagnosticar(string rutaBandeja, bool minimizado) =>
        new()
        {
            RegistroOk = RegistroApuntaARuta(rutaBandeja, minimizado),
            TareaActualizadorOk = TareaActualizadorRegistrada(),
        };

    public static bool InicioWindowsCompleto(string rutaBandeja, bool minimizado) =>
        Diagnosticar(rutaBandeja, minimizado).Completo;

    /// <summary>
    /// Mantenimiento silencioso sin UAC: reescribe el valor Run si el inicio debe estar activo y
    /// no apunta a la bandeja. Nunca desactiva nada.
    /// </summary>
    public static bool AsegurarSiHabilitado(bool debeEstarActivo, string rutaBandeja, bool minimizado)
    {
        if (!debeEstarActivo || RegistroApuntaARuta(rutaBandeja, minimizado))
            return true;
        return Configurar(true, rutaBandeja, minimizado: minimizado);
    }

    /// <summary>
    /// Escribe o borra el valor Run "ZalraRa" del usuario actual, o del hive de
    /// <paramref name="usuarioLogon"/> cuando lo pide el setup elevado. <paramref name="ejecutarAhora"/>
    /// abre la bandeja sin elevación en la sesión del usuario si no está ya abierta.
    /// <paramref name="minimizado"/> null toma la preferencia guardada (IniciarMinimizado).
    /// </summary>
    public static bool Configurar(
        bool habilitar,
        string rutaBandeja,
        bool? minimizado = null,
        string? usuarioLogon = null,
        bool ejecutarAhora = false)
    {
        bool iniciarMinimizado = false;
        try
        {
            using var run = AbrirRun(usuarioLogon, escritura: true);
            if (run is null)
            {
                RegistroLogZalraRa.Aviso("InicioWindows", "No se pudo abrir la clave Run");
                return false;
            }

            if (!habilitar)
            {
                run.DeleteValue(NombreValorRun, throwOnMissingValue: false);
                RegistroLogZalraRa.Info("InicioWindows", "Inicio con Windows desactivado");
                return true;
            }

            if (string.IsNullOrWhiteSpace(rutaBandeja))
            {
                RegistroLogZalraRa.Aviso("InicioWindows", "Ruta de bandeja vacía; inicio con Windows sin configurar");
                return false;
            }

            iniciarMinimizado = minimizado ?? PreferenciaMinimizadoGuardada();
            var comando = "\"" + Path.GetFullPath(rutaBandeja) + "\"" + (iniciarMinimizado ? " " + ArgumentoMinimizado : "");
            run.SetValue(NombreValorRun, comando, RegistryValueKind.String);
            RegistroLogZalraRa.Info("InicioWindows", $"Run {NombreValorRun} = {comando} ({usuarioLogon ?? "usuario actual"})");
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("InicioWindows", "Configurar inicio con Windows: " + ex.Message);
            return false;
        }

        if (ejecutarAhora)
            IniciarBandejaEnSesionUsuario(rutaBandeja, iniciarMinimizado, usuarioLogon);
        return true;
    }

    /// <summary>
    /// Vuelve a registrar el valor Run y la tarea ZalraRaActualizador (un UAC si hace falta y se
    /// permite). Devuelve el nuevo <see cref="EstadoInicioWindows.Completo"/>.
    /// </summary>
    public static bool RepararInicioCompleto(string rutaBandeja, bool minimizado, bool permitirUac)
    {
        Configurar(true, rutaBandeja, minimizado: minimizado);

        if (GestorTunelElevado.ProcesoTieneTokenElevado())
        {
            GestorInstalacionElevada.AsegurarTareaActualizador();
            GestorAutoreparacionElevada.AsegurarTareaReparador();
        }
        else if (permitirUac && !TareaActualizadorRegistrada())
        {
            RegistrarTareaActualizadorConUac();
        }

        var completo = InicioWindowsCompleto(rutaBandeja, minimizado);
        RegistroLogZalraRa.Info("InicioWindows", $"Reparar inicio con Windows: completo={completo}");
        return completo;
    }

    /// <summary>
    /// Modo <c>ZalraRa.Servicio.exe --lanzar-bandeja [--minimizado]</c>: abre la bandeja en la sesión
    /// actual salvo que ya esté abierta.
    /// </summary>
    public static bool EjecutarLanzadorBandeja(bool minimizado)
    {
        if (BandejaEnEjecucion())
        {
            RegistroLogZalraRa.Info("InicioWindows", "Lanzador: la bandeja ya está en ejecución");
            return true;
        }

        var ruta = ResolverRutaBandejaEjecutable();
        if (ruta is null)
        {
            RegistroLogZalraRa.Aviso("InicioWindows", "Lanzador: no se encuentra " + NombreEjecutableBandeja);
            return false;
        }

        return IniciarBandeja(ruta, minimizado);
    }

    /// <summary>Tras el setup silencioso (proceso elevado) abre la bandeja sin elevación en la sesión del usuario.</summary>
    public static bool RelanzarBandejaPostActualizacion(bool minimizado)
    {
        var ruta = ResolverRutaBandejaEjecutable();
        if (ruta is null)
        {
            RegistroLogZalraRa.Aviso("InicioWindows", "Relanzar tras actualización: no se encuentra " + NombreEjecutableBandeja);
            return false;
        }

        return IniciarBandejaEnSesionUsuario(ruta, minimizado, null);
    }

    /// <summary>La bandeja ya arrancó: borra la tarea de relanzamiento de un solo uso si quedó.</summary>
    public static void ConfirmarBandejaArrancada()
    {
        if (EjecutarSchtasks($"/Delete /TN \"{TareaRelanzarBandeja}\" /F", registrarFallo: false))
            RegistroLogZalraRa.Info("InicioWindows", "Tarea de relanzamiento eliminada");
    }

    public static void EliminarTareaVigilanciaTunelHubLegacy()
    {
        if (EjecutarSchtasks($"/Delete /TN \"{TareaVigilanciaTunelHubLegacy}\" /F", registrarFallo: false))
            RegistroLogZalraRa.Info("InicioWindows", "Tarea eliminada: " + TareaVigilanciaTunelHubLegacy);
    }

    /// <summary>Extrae la ruta del ejecutable de una línea de comandos (entre comillas o hasta ".exe").</summary>
    internal static string? RutaEnComando(string? comando)
    {
        if (string.IsNullOrWhiteSpace(comando))
            return null;
        var texto = Environment.ExpandEnvironmentVariables(comando!.Trim());
        if (texto.StartsWith("\"", StringComparison.Ordinal))
        {
            var cierre = texto.IndexOf('"', 1);
            return cierre > 1 ? texto.Substring(1, cierre - 1) : null;
        }

        var fin = texto.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        return fin > 0 ? texto.Substring(0, fin + 4) : texto;
    }

    private static string? LeerComandoRun()
    {
        try
        {
            using var run = AbrirRun(null, escritura: false);
            return run?.GetValue(NombreValorRun) as string;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("InicioWindows", "Leer Run: " + ex.Message);
            return null;
        }
    }

    /// <summary>HKCU\...\Run, o HKU\{SID}\...\Run si el usuario de logon es otro y su hive está cargado.</summary>
    private static RegistryKey? AbrirRun(string? usuarioLogon, bool escritura)
    {
        var sid = ResolverSidOtroUsuario(usuarioLogon);
        if (sid is not null)
        {
            return escritura
                ? Registry.Users.CreateSubKey(sid + "\\" + RutaRun)
                : Registry.Users.OpenSubKey(sid + "\\" + RutaRun);
        }

        return escritura
            ? Registry.CurrentUser.CreateSubKey(RutaRun)
            : Registry.CurrentUser.OpenSubKey(RutaRun);
    }

    /// <summary>SID del usuario de logon si no es el usuario de este proceso; null para usar HKCU.</summary>
    private static string? ResolverSidOtroUsuario(string? usuarioLogon)
    {
        if (string.IsNullOrWhiteSpace(usuarioLogon) || EsUsuarioActual(usuarioLogon!))
            return null;
        try
        {
            var sid = ((SecurityIdentifier)new NTAccount(usuarioLogon).Translate(typeof(SecurityIdentifier))).Value;
            using var hive = Registry.Users.OpenSubKey(sid);
            if (hive is not null)
                return sid;
            RegistroLogZalraRa.Aviso("InicioWindows", $"Hive de {usuarioLogon} no cargado; se usa el usuario actual");
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("InicioWindows", $"No se pudo resolver {usuarioLogon}: {ex.Message}; se usa el usuario actual");
        }

        return null;
    }

    private static bool EsUsuarioActual(string usuario) =>
        usuario.Equals(Environment.UserName, StringComparison.OrdinalIgnoreCase)
        || usuario.Equals(Environment.UserDomainName + "\\" + Environment.UserName, StringComparison.OrdinalIgnoreCase);

    /// <summary>IniciarMinimizado de config.json; true si no se puede leer (valor del setup).</summary>
    private static bool PreferenciaMinimizadoGuardada()
    {
        try
        {
            return new AlmacenConfiguracion().Cargar().IniciarMinimizado;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("InicioWindows", "Leer IniciarMinimizado: " + ex.Message);
            return true;
        }
    }

    /// <summary>Mutex de instancia única de la bandeja, o un proceso ZalraRa.Bandeja en esta sesión.</summary>
    private static bool BandejaEnEjecucion()
    {
        try
        {
            if (Mutex.TryOpenExisting(MutexBandeja, out var mutex))
            {
                mutex.Dispose();
                return true;
            }
        }
        catch
        {
            // Sin acceso al mutex: se mira la lista de procesos.
        }

        try
        {
            int sesion = Process.GetCurrentProcess().SessionId;
            var procesos = Process.GetProcessesByName(NombreProcesoBandeja);
            bool hay = procesos.Any(p => p.SessionId == sesion);
            foreach (var p in procesos)
                p.Dispose();
            return hay;
        }
        catch
        {
            return false;
        }
    }

    private static bool IniciarBandeja(string ruta, bool minimizado)
    {
        try
        {
            using var proceso = Process.Start(new ProcessStartInfo
            {
                FileName = ruta,
                Arguments = minimizado ? ArgumentoMinimizado : "",
                UseShellExecute = false,
                WorkingDirectory = Path.GetDirectoryName(ruta) ?? "",
            });
            if (proceso is null)
            {
                RegistroLogZalraRa.Aviso("InicioWindows", "No se pudo iniciar la bandeja");
                return false;
            }

            RegistroLogZalraRa.Info("InicioWindows", $"Bandeja iniciada (PID {proceso.Id})");
            return true;
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("InicioWindows", "Iniciar bandeja: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Sin token elevado abre la bandeja directamente. Elevado (setup, tarea actualizador), usa una
    /// tarea de un solo uso con nivel limitado en la sesión interactiva del usuario, para que la
    /// bandeja no herede la elevación.
    /// </summary>
    private static bool IniciarBandejaEnSesionUsuario(string ruta, bool minimizado, string? usuarioLogon)
    {
        if (BandejaEnEjecucion())
            return true;
        if (!GestorTunelElevado.ProcesoTieneTokenElevado())
            return IniciarBandeja(ruta, minimizado);

        var usuario = string.IsNullOrWhiteSpace(usuarioLogon)
            ? Environment.UserDomainName + "\\" + Environment.UserName
            : usuarioLogon!;
        if (Environment.UserName.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(usuarioLogon))
        {
            RegistroLogZalraRa.Aviso("InicioWindows", "Sin usuario interactivo para abrir la bandeja");
            return false;
        }

        var accion = "\\\"" + ruta + "\\\"" + (minimizado ? " " + ArgumentoMinimizado : "");
        bool ok = EjecutarSchtasks(
                $"/Create /TN \"{TareaRelanzarBandeja}\" /TR \"{accion}\" /SC ONCE /ST 00:00 /RL LIMITED /IT /RU \"{usuario}\" /F",
                registrarFallo: true)
            && EjecutarSchtasks($"/Run /TN \"{TareaRelanzarBandeja}\"", registrarFallo: true);
        RegistroLogZalraRa.Info("InicioWindows", $"Abrir bandeja para {usuario} mediante tarea: ok={ok}");
        return ok;
    }

    private static bool TareaActualizadorRegistrada()
    {
        try
        {
            return GestorInstalacionElevada.TareaActualizadorRegistrada();
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("InicioWindows", "Consultar tarea actualizador: " + ex.Message);
            return false;
        }
    }

    /// <summary>Registra ZalraRaActualizador con su plantilla XML en un único lote UAC.</summary>
    private static void RegistrarTareaActualizadorConUac()
    {
        var script = GestorInstalacionElevada.ResolverRutaScriptActualizador();
        if (script is null)
        {
            RegistroLogZalraRa.Aviso("InicioWindows", "No se encontró actualizar-silencioso.cmd para registrar tarea");
            return;
        }

        var xml = Path.Combine(Path.GetTempPath(), $"ZalraRaActualizador-{Guid.NewGuid():N}.xml");
        try
        {
            File.WriteAllText(xml, GestorInstalacionElevada.GenerarXmlTareaActualizador(Path.GetFullPath(script)), Encoding.Unicode);
            int codigo = GestorElevacionUac.EjecutarLoteElevado(
                "reparar inicio con Windows",
                true,
                $"schtasks.exe /Create /TN '{GestorInstalacionElevada.NombreTareaActualizador}' /XML '{xml.Replace("'", "''")}' /F");
            RegistroLogZalraRa.Info("InicioWindows", $"Tarea actualizador por UAC: exit={codigo}");
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("InicioWindows", "Registrar tarea actualizador: " + ex.Message);
        }
        finally
        {
            try { File.Delete(xml); } catch { /* ignorar */ }
        }
    }

    private static bool EjecutarSchtasks(string argumentos, bool registrarFallo)
    {
        try
        {
            var resultado = AyudaProcesoSilencioso.Ejecutar("schtasks.exe", argumentos, timeout: TimeSpan.FromSeconds(15));
            if (!resultado.Exito && registrarFallo)
                RegistroLogZalraRa.Aviso("InicioWindows", $"schtasks {argumentos}: exit={resultado.CodigoSalida} {resultado.StdErr}".Trim());
            return resultado.Exito;
        }
        catch (Exception ex)
        {
            if (registrarFallo)
                RegistroLogZalraRa.Aviso("InicioWindows", $"schtasks {argumentos}: {ex.Message}");
            return false;
        }
    }
}
