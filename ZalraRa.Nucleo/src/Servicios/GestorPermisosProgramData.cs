/*
 * Grants Windows ACLs on the application's data folder so processes without elevation can write
 * there, and confirms the result with write probes. Permissions can be applied in process through
 * the .NET ACL API, or as PowerShell lines passed together to one elevated batch. Both routes use
 * the same path set and the same mode mapping: Everyone gets FullControl, and any other
 * non-default mode gives BUILTIN\Users Modify. The default mode only attempts a non-recursive
 * Users Modify on the root. AplicarPermisosBurbuja instead locks the tuneles subfolder to
 * read-only for Users. ResultadoPermisosProgramData carries the probe results and a readable
 * label.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>Permisos explícitos en ProgramData\ZalraRa para que el cliente lea y el servicio escriba sin elevación.</summary>
public sealed class ResultadoPermisosProgramData
{
    /// <summary>
    /// Result of the write-and-delete probe in the data root.
    /// </summary>
    public bool EscrituraOk { get; init; }

    /// <summary>
    /// Result of the same probe inside tuneles.
    /// </summary>
    public bool EscrituraTunelesOk { get; init; }

    public ModoPermisosProgramData Modo { get; init; }

    public string Carpeta { get; init; } = "";

    public string Detalle { get; init; } = "";
}

public static class GestorPermisosProgramData
{
    /// <summary>
    /// In-process rules reference these well-known SIDs, not account names; the PowerShell lines
    /// use names instead.
    /// </summary>
    private static readonly SecurityIdentifier SidUsuarios = new(WellKnownSidType.BuiltinUsersSid, null);
    private static readonly SecurityIdentifier SidEveryone = new(WellKnownSidType.WorldSid, null);
    private static readonly SecurityIdentifier SidSystem = new(WellKnownSidType.LocalSystemSid, null);
    private static readonly SecurityIdentifier SidAdministradores = new(WellKnownSidType.BuiltinAdministratorsSid, null);

    public static string CarpetaRaiz() => AlmacenConfiguracion.CarpetaDatos();

    /// <summary>
    /// Returns no lines for the default mode or when no path survives validation. Each line skips a
    /// missing path, builds one Allow rule with container and object inheritance, and adds it to
    /// every descendant with errors silenced. It then adds the rule to the path itself.
    /// </summary>
    public static string[] ObtenerLineasPowerShellAcl(ModoPermisosProgramData modo, string? rutaApp = null)
    {
        if (modo == ModoPermisosProgramData.Predeterminado)
            return Array.Empty<string>();
        HashSet<string> rutas = ObtenerRutasPermiso(modo, rutaApp);
        if (rutas.Count == 0)
            return Array.Empty<string>();

        string principal = modo == ModoPermisosProgramData.Everyone ? "Everyone" : @"BUILTIN\Users";
        string derechos = modo == ModoPermisosProgramData.Everyone ? "FullControl" : "Modify";
        var lineas = new List<string>();
        foreach (string ruta in rutas)
        {
            // Paths are embedded between single quotes, so each single quote inside a path is
            // doubled: C:\a'b becomes C:\a''b.
            string p = EscaparPowerShell(ruta);
            lineas.Add(
                $"$p='{p}'; if (Test-Path -LiteralPath $p) {{ " +
                $"$r=New-Object System.Security.AccessControl.FileSystemAccessRule('{principal}','{derechos}','ContainerInherit,ObjectInherit','None','Allow'); " +
                $"Get-ChildItem -LiteralPath $p -Recurse -Force -ErrorAction SilentlyContinue | ForEach-Object {{ $a=$_.GetAccessControl(); $a.AddAccessRule($r); $_.SetAccessControl($a) }}; " +
                $"$a=Get-Acl -LiteralPath $p; $a.AddAccessRule($r); Set-Acl -LiteralPath $p -AclObject $a }}");
        }

        return lineas.ToArray();
    }

    /// <summary>Alias histórico de <see cref="ObtenerLineasPowerShellAcl"/>.</summary>
    public static string[] ObtenerComandosIcacls(ModoPermisosProgramData modo, string? rutaApp = null) =>
        ObtenerLineasPowerShellAcl(modo, rutaApp);

    /// <summary>Aplica ACL por API .NET (sin icacls.exe).</summary>
    public static bool AplicarPermisosDirectos(ModoPermisosProgramData modo, string? rutaApp = null)
    {
        // The default mode grants nothing recursively; the return value is just the root write
        // probe.
        if (modo == ModoPermisosProgramData.Predeterminado)
        {
            AplicarPermisosBestEffort();
            return VerificarEscrituraProgramData();
        }

        // Unlike the other entry points, exceptions from the ACL calls here reach the caller.
        foreach (string ruta in ObtenerRutasPermiso(modo, rutaApp))
            AplicarPermisoRecursivo(ruta, ObtenerSidModo(modo), ObtenerDerechosModo(modo));

        return VerificarEscrituraProgramData();
    }

    /// <summary>Repara config.json y deja tuneles/ con control total para SYSTEM y Administradores y solo lectura para Usuarios.</summary>
    public static void AplicarPermisosBurbuja()
    {
        // Any failure in this method is logged rather than thrown.
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            string raiz = CarpetaRaiz();
            Directory.CreateDirectory(raiz);
            // config.json is repaired even when tuneles does not exist.
            RepararEscrituraConfigJson();
            string tuneles = Path.Combine(raiz, "tuneles");
            if (Directory.Exists(tuneles))
            {
                // Protection comes first because it purges Users and Everyone entries. Granting
                // Users read before it would have that grant removed again.
                ProtegerHerenciaDirectorio(tuneles, preservarExplicitas: false);
                ConcederPermisoDirectorio(tuneles, SidSystem, FileSystemRights.FullControl, recursivo: true);
                ConcederPermisoDirectorio(tuneles, SidAdministradores, FileSystemRights.FullControl, recursivo: true);
                // Users end with read and execute only, while SYSTEM and Administrators keep full
                // control.
                ConcederPermisoDirectorio(tuneles, SidUsuarios, FileSystemRights.ReadAndExecute, recursivo: true);
            }
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Permisos", "Burbuja ACL: " + ex.Message);
        }
    }

    /// <summary>Modificar en config.json heredado de ProgramData (carpeta tuneles/ no se toca).</summary>
    public static void RepararEscrituraConfigJson()
    {
        // Does nothing off Windows or when config.json is absent; errors are logged.
        if (!OperatingSystem.IsWindows())
            return;
        string cfg = AlmacenConfiguracion.RutaArchivoConfig();
        if (!File.Exists(cfg))
            return;
        try
        {
            var info = new FileInfo(cfg);
            FileSecurity seg = info.GetAccessControl();
            // Unprotecting lets the parent's inherited entries apply to the file again, while its
            // explicit entries are kept.
            seg.SetAccessRuleProtection(isProtected: false, preserveInheritance: true);
            var regla = new FileSystemAccessRule(
                SidUsuarios,
                FileSystemRights.Modify,
                AccessControlType.Allow);
            // The Users Modify entry is added on top of whatever the file already grants.
            seg.ModifyAccessRule(AccessControlModification.Add, regla, out _);
            info.SetAccessControl(seg);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Permisos", "Reparar config.json: " + ex.Message);
        }
    }

    /// <summary>Intento silencioso de Users Modify en la raíz.</summary>
    public static void AplicarPermisosBestEffort()
    {
        // Touches only the root directory's ACL, not its existing children. The container and
        // object inheritance flags on the rule decide what descendants inherit. Errors are
        // swallowed.
        if (!OperatingSystem.IsWindows())
            return;
        try
        {
            ConcederPermisoDirectorio(CarpetaRaiz(), SidUsuarios, FileSystemRights.Modify, recursivo: false);
        }
        catch
        {
        }
    }

    /// <summary>Un solo UAC aplica los permisos en un mismo lote.</summary>
    public static bool AplicarPermisosElevados(ModoPermisosProgramData modo, string? rutaApp = null)
    {
        // No lines means the default mode or an unusable root, so it falls back to the unelevated
        // attempt.
        string[] lineas = ObtenerLineasPowerShellAcl(modo, rutaApp);
        if (lineas.Length == 0)
        {
            AplicarPermisosBestEffort();
            return VerificarEscrituraProgramData();
        }

        // Success needs both a zero exit code from the elevated batch and a passing root write
        // probe.
        int exit = GestorElevacionUac.EjecutarLoteElevado("permisos ZalraRa", true, lineas);
        return exit == 0 && VerificarEscrituraProgramData();
    }

    public static bool VerificarEscrituraProgramData()
    {
        // Creates the root if needed, then writes and deletes .write-test. Any exception,
        // including one from the delete, returns false.
        try
        {
            string carpeta = CarpetaRaiz();
            Directory.CreateDirectory(carpeta);
            string prueba = Path.Combine(carpeta, ".write-test");
            File.WriteAllText(prueba, "ok");
            File.Delete(prueba);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Confirma escritura en <c>tuneles\</c> (necesario para que SYSTEM cree .conf en el cliente).</summary>
    public static bool VerificarEscrituraTuneles()
    {
        // Same probe inside tuneles; it creates tuneles as a side effect.
        try
        {
            string tuneles = Path.Combine(CarpetaRaiz(), "tuneles");
            Directory.CreateDirectory(tuneles);
            string prueba = Path.Combine(tuneles, ".write-test");
            File.WriteAllText(prueba, "ok");
            File.Delete(prueba);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static ResultadoPermisosProgramData ConsultarEstado(ModoPermisosProgramData modo)
    {
        bool ok = VerificarEscrituraProgramData();
        bool tuneles = VerificarEscrituraTuneles();
        // The mode only chooses the label; it is not checked against the actual ACLs.
        string etiqueta = modo switch
        {
            ModoPermisosProgramData.Usuarios => "Usuarios (modificar)",
            ModoPermisosProgramData.Everyone => "Todos (control total)",
            _ => "Predeterminado"
        };

        // Example: Usuarios with the root writable but tuneles not gives "Usuarios (modificar);
        // tuneles/ solo lectura (SYSTEM escribe .conf)".
        string detalle = etiqueta;
        if (!ok)
            detalle += " — sin escritura raíz";
        if (!tuneles)
            detalle += "; tuneles/ solo lectura (SYSTEM escribe .conf)";

        return new ResultadoPermisosProgramData
        {
            EscrituraOk = ok,
            EscrituraTunelesOk = tuneles,
            Modo = modo,
            Carpeta = CarpetaRaiz(),
            Detalle = detalle
        };
    }

    /// <summary>
    /// Returns an empty set for the default mode, a blank or over-260-character root, or a root
    /// that cannot be created. Otherwise it contains the root, the Servicio subfolder if it exists,
    /// and the trimmed app path if it exists and is at most 260 characters.
    /// </summary>
    private static HashSet<string> ObtenerRutasPermiso(ModoPermisosProgramData modo, string? rutaApp)
    {
        if (modo == ModoPermisosProgramData.Predeterminado)
            return new HashSet<string>();

        string raiz = CarpetaRaiz();
        if (string.IsNullOrWhiteSpace(raiz) || raiz.Length > 260)
        {
            RegistroLogZalraRa.Aviso("Permisos", "Ruta de carpeta raíz inválida");
            return new HashSet<string>();
        }

        try
        {
            Directory.CreateDirectory(raiz);
        }
        catch (Exception ex)
        {
            RegistroLogZalraRa.Aviso("Permisos", "No se pudo crear carpeta raíz: " + ex.Message);
            return new HashSet<string>();
        }

        // The comparer ignores case, so an app path equal to the root in different casing is not
        // added twice.
        var rutas = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { raiz };
        string servicio = Path.Combine(raiz, "Servicio");
        if (Directory.Exists(servicio))
            rutas.Add(servicio);

        if (!string.IsNullOrWhiteSpace(rutaApp))
        {
            string app = rutaApp.Trim();
            if (app.Length <= 260 && Directory.Exists(app))
                rutas.Add(app);
            else
                RegistroLogZalraRa.Aviso("Permisos", "Ruta app inválida o no existe: " + app);
        }

        return rutas;
    }

    private static SecurityIdentifier ObtenerSidModo(ModoPermisosProgramData modo) =>
        modo == ModoPermisosProgramData.Everyone ? SidEveryone : SidUsuarios;

    private static FileSystemRights ObtenerDerechosModo(ModoPermisosProgramData modo) =>
        modo == ModoPermisosProgramData.Everyone
            ? FileSystemRights.FullControl
            : FileSystemRights.Modify;

    /// <summary>
    /// Directories are handled recursively and single files directly; a path that is neither is
    /// ignored.
    /// </summary>
    private static void AplicarPermisoRecursivo(string ruta, SecurityIdentifier sid, FileSystemRights derechos)
    {
        if (Directory.Exists(ruta))
        {
            ConcederPermisoDirectorio(ruta, sid, derechos, recursivo: true);
            return;
        }

        if (File.Exists(ruta))
            ConcederPermisoArchivo(ruta, sid, derechos);
    }

    private static void ConcederPermisoDirectorio(
        string ruta,
        SecurityIdentifier sid,
        FileSystemRights derechos,
        bool recursivo)
    {
        // The directory itself gets a rule inherited by child folders and files. In recursive mode
        // each existing subfolder and file also gets an explicit grant, which reaches items whose
        // inheritance is blocked.
        var dirInfo = new DirectoryInfo(ruta);
        AplicarReglaDirectorio(
            dirInfo,
            sid,
            derechos,
            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);

        if (!recursivo)
            return;

        foreach (DirectoryInfo sub in dirInfo.EnumerateDirectories("*", SearchOption.AllDirectories))
        {
            AplicarReglaDirectorio(
                sub,
                sid,
                derechos,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit);
        }

        // Files take no inheritance flags since they have no children.
        foreach (FileInfo archivo in dirInfo.EnumerateFiles("*", SearchOption.AllDirectories))
            AplicarReglaArchivo(archivo, sid, derechos, InheritanceFlags.None);
    }

    /// <summary>
    /// Corta la herencia; sin <paramref name="preservarExplicitas"/> también quita las reglas
    /// explícitas de Usuarios y Todos que dejaron los modos Usuarios/Everyone.
    /// </summary>
    private static void ProtegerHerenciaDirectorio(string ruta, bool preservarExplicitas)
    {
        // With preserveInheritance false, inherited entries are dropped, not copied as explicit
        // ones. This is applied to the folder, every subfolder and every file.
        var root = new DirectoryInfo(ruta);
        DirectorySecurity sec = root.GetAccessControl();
        sec.SetAccessRuleProtection(isProtected: true, preserveInheritance: preservarExplicitas);
        QuitarReglasUsuarios(sec, preservarExplicitas);
        root.SetAccessControl(sec);
        foreach (DirectoryInfo sub in root.EnumerateDirectories("*", SearchOption.AllDirectories))
        {
            DirectorySecurity subSec = sub.GetAccessControl();
            subSec.SetAccessRuleProtection(isProtected: true, preserveInheritance: preservarExplicitas);
            QuitarReglasUsuarios(subSec, preservarExplicitas);
            sub.SetAccessControl(subSec);
        }

        foreach (FileInfo archivo in root.EnumerateFiles("*", SearchOption.AllDirectories))
        {
            FileSecurity fs = archivo.GetAccessControl();
            fs.SetAccessRuleProtection(isProtected: true, preserveInheritance: preservarExplicitas);
            QuitarReglasUsuarios(fs, preservarExplicitas);
            archivo.SetAccessControl(fs);
        }
    }

    /// <summary>
    /// When explicit rules are not preserved, it removes every Users and Everyone entry from the
    /// given security object.
    /// </summary>
    private static void QuitarReglasUsuarios(FileSystemSecurity seg, bool preservarExplicitas)
    {
        if (preservarExplicitas)
            return;
        seg.PurgeAccessRules(SidUsuarios);
        seg.PurgeAccessRules(SidEveryone);
    }

    private static void AplicarReglaDirectorio(
        DirectoryInfo dirInfo,
        SecurityIdentifier sid,
        FileSystemRights derechos,
        InheritanceFlags herencia)
    {
        DirectorySecurity seg = dirInfo.GetAccessControl();
        // PropagationFlags.None lets the entry apply to the object itself and pass on to
        // descendants as its inheritance flags allow.
        var regla = new FileSystemAccessRule(
            sid,
            derechos,
            herencia,
            PropagationFlags.None,
            AccessControlType.Allow);
        seg.ModifyAccessRule(AccessControlModification.Add, regla, out _);
        dirInfo.SetAccessControl(seg);
    }

    private static void ConcederPermisoArchivo(string ruta, SecurityIdentifier sid, FileSystemRights derechos)
    {
        var info = new FileInfo(ruta);
        AplicarReglaArchivo(info, sid, derechos, InheritanceFlags.None);
    }

    private static void AplicarReglaArchivo(
        FileInfo archivo,
        SecurityIdentifier sid,
        FileSystemRights derechos,
        InheritanceFlags herencia)
    {
        FileSecurity seg = archivo.GetAccessControl();
        var regla = new FileSystemAccessRule(
            sid,
            derechos,
            herencia,
            PropagationFlags.None,
            AccessControlType.Allow);
        seg.ModifyAccessRule(AccessControlModification.Add, regla, out _);
        archivo.SetAccessControl(seg);
    }

    /// <summary>
    /// Doubling single quotes is how a single-quoted PowerShell string represents a literal quote.
    /// </summary>
    private static string EscaparPowerShell(string texto) =>
        texto.Replace("'", "''");
}
