/*
 * Builds the VPN readiness checklist and renders it as console text. ComprobarRequisitosVpn reads
 * WireGuard, Wintun, WireGuardManager, ZalraRaServicio and hub firewall state, and adds one
 * ResultadoDiagnosticoItem per check through Crear; several checks add no row at all in some
 * states. FormatearConsolaEstado prints those rows under fixed-width tags, then adds a verdict
 * from ListoParaConectarVpn, which queries the system again instead of reading the rows, followed
 * by recovery steps and read-only verification commands. The class holds no state of its own, so
 * the two public methods can be called in any order.
 */
using System.Text;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

/// <summary>
/// Panel completo de requisitos para VPN ZalraRa (WireGuard, Wintun, manager, servicio).
/// </summary>
public static class GestorEstadoRequisitosSistema
{
    /// <summary>
    /// Only FormatearConsolaEstado uses this path, and only to print it in the recovery steps.
    /// Nothing here checks that the file exists.
    /// </summary>
    private const string RutaScriptReparacion = @"C:\Program Files\ZalraRa\prerequisitos\reparar-wireguard-completo.ps1";

    /// <summary>
    /// Rows come in a fixed order, but some checks are conditional. For example, with WireGuard
    /// absent, no Wintun service or registry key and no wintun.dll, the service, dll and manager
    /// rows are all left out, and the list ends with the WireGuard error, the Wintun rows,
    /// ZalraRaServicio and the hub profile.
    /// </summary>
    public static List<ResultadoDiagnosticoItem> ComprobarRequisitosVpn()
    {
        GestorInstalacionWireGuard.ConfirmarReinicioWireGuardSiAplica();
        var items = new List<ResultadoDiagnosticoItem>();
        // These values are read once and then shared by several rows below, so those rows all rest
        // on the same reading.
        var wg = GestorInstalacionWireGuard.ObtenerEstadoWireGuard();
        bool wintunDisco = GestorTunelWireGuard.WintunKernelInstalado();
        bool wintunDisponible = GestorTunelWireGuard.WintunDisponible();
        bool wintunEmbebido = wg.WintunEmbebido;
        // The path is read even when the file is missing, so the error row can name the place that
        // was checked.
        string rutaWintun = GestorTunelWireGuard.RutaWintunSys();

        // This row tests WireGuardDisponible, while later rows test wg.WireGuardInstalado. The two
        // come from separate calls, so they can disagree.
        if (GestorTunelWireGuard.WireGuardDisponible())
        {
            string ruta = GestorTunelWireGuard.ObtenerRutaWireGuard();
            // A blank version gives no suffix, and only the path follows "Instalado".
            string ver = string.IsNullOrWhiteSpace(wg.Version) ? "" : $" v{wg.Version}";
            items.Add(Crear("WireGuard for Windows", EstadoDiagnostico.Ok, $"Instalado{ver} — {ruta}", string.Empty));
        }
        else
        {
            items.Add(Crear("WireGuard for Windows", EstadoDiagnostico.Error, "No detectado en este equipo", "Instale desde https://www.wireguard.com/install/ (administrador)"));
        }

        // The Wintun row has three outcomes: the .sys file on disk, else the wintun.dll route,
        // else an error. Only the last one counts as missing in the summary.
        if (wintunDisco)
        {
            items.Add(Crear(
                "Controlador Wintun (wintun.sys)",
                EstadoDiagnostico.Ok,
                $"wintun.sys presente — {rutaWintun}",
                string.Empty));
        }
        else if (wintunDisponible)
        {
            items.Add(Crear(
                "Controlador Wintun (wintun.sys)",
                EstadoDiagnostico.Ok,
                "Wintun vía wintun.dll (WireGuard reciente; .sys no se usa en disco)",
                string.Empty));
        }
        else
        {
            items.Add(Crear(
                "Controlador Wintun (wintun.sys)",
                EstadoDiagnostico.Error,
                $"wintun.sys no encontrado en {rutaWintun}",
                "Use MSI oficial (script reparar o wireguard.com/install); NO copie wintun.sys ni use sc create"));
        }

        var servicioWintun = GestorTunelWireGuard.ConsultarWintun();
        // There are three outcomes here: a service registered with the SCM, a registry key only,
        // or neither while WireGuard is installed. If none of these holds, no service row is
        // added.
        if (servicioWintun.Instalado)
        {
            // A registered service is Ok when the kernel file is on disk or Wintun is embedded.
            // Otherwise it is only a warning.
            EstadoDiagnostico estadoWintun = wintunDisco || wintunEmbebido
                ? EstadoDiagnostico.Ok
                : EstadoDiagnostico.Aviso;
            string detalleWintun = wintunDisco || wintunEmbebido
                ? string.Empty
                : "Registro presente pero falta wintun.sys — reinstale WireGuard con MSI oficial";
            items.Add(Crear(
                "Servicio Wintun (sc query)",
                estadoWintun,
                servicioWintun.ResumenInstalacionEjecucion(),
                detalleWintun));
        }
        else if (GestorTunelWireGuard.WintunServicioRegistrado())
        {
            items.Add(Crear("Servicio Wintun (registro)", EstadoDiagnostico.Aviso, "Clave en registro sin servicio SCM activo", "Reinstale WireGuard con MSI oficial; no use sc create manual"));
        }
        else if (wg.WireGuardInstalado)
        {
            items.Add(Crear("Servicio Wintun (sc query)", EstadoDiagnostico.Aviso, "No registrado", "Se instala con WireGuard for Windows (MSI)"));
        }

        // This depends only on wintunDisponible. It can therefore appear next to an Ok wintun.sys
        // row when the file is on disk but the dll route is unavailable.
        if (!wintunDisponible)
        {
            items.Add(Crear(
                "Instalación manual del driver",
                EstadoDiagnostico.Aviso,
                "NO copie wintun.sys a System32\\drivers ni ejecute sc create / sc start",
                "Solo MSI oficial o wireguard.com/install instalan el kernel correctamente"));
        }

        // With WireGuard not installed and no dll deployed, this row is left out.
        if (wg.WintunDllDesplegada)
        {
            string mensajeDll = wintunEmbebido
                ? "Presente junto a wireguard.exe (Wintun embebido, listo para túneles)"
                : "Presente junto a wireguard.exe";
            items.Add(Crear("wintun.dll (usuario)", EstadoDiagnostico.Ok, mensajeDll, string.Empty));
        }
        else if (wg.WireGuardInstalado)
        {
            items.Add(Crear("wintun.dll (usuario)", EstadoDiagnostico.Aviso, "No encontrada junto a wireguard.exe", "Se instala con WireGuard oficial"));
        }

        var servicioManager = GestorTunelWireGuard.ConsultarWireGuardManager();
        // A manager that is not registered is an Error only when WireGuard is installed. If
        // WireGuard is absent, the first row already reports the failure.
        if (servicioManager.Corriendo)
        {
            items.Add(Crear("WireGuardManager", EstadoDiagnostico.Ok, servicioManager.ResumenInstalacionEjecucion(), string.Empty));
        }
        else if (servicioManager.Instalado)
        {
            items.Add(Crear("WireGuardManager", EstadoDiagnostico.Aviso, servicioManager.ResumenInstalacionEjecucion(), "Arrancará al conectar; o reinicie el servicio WireGuardManager"));
        }
        else if (wg.WireGuardInstalado)
        {
            items.Add(Crear("WireGuardManager", EstadoDiagnostico.Error, "Servicio no registrado", "Reinstale WireGuard desde wireguard.com/install"));
        }

        // This row is added only when the manager runs but neither wintun.sys nor wintun.dll was
        // found.
        if (servicioManager.Corriendo && !wintunDisco && !wg.WintunDllDesplegada)
        {
            items.Add(Crear(
                "Conflicto reinstalación",
                EstadoDiagnostico.Aviso,
                "Manager RUNNING pero falta wintun.sys — abrir WireGuard puede mostrar «Manager already installed and running»",
                "Pulse «Instalar WireGuard (web oficial)» (detiene servicios) o ejecute el script reparar"));
        }

        // This is an Aviso even on a ready system. It explains why no adapter is visible before a
        // tunnel connects.
        if (wg.WireGuardInstalado && wintunDisponible)
        {
            items.Add(Crear("Adaptador WireGuard", EstadoDiagnostico.Aviso, "Solo visible con túnel activo (ipconfig / Conexiones de red)", "Es normal que no aparezca antes de conectar una red"));
        }

        if (wg.ReinicioPendiente)
        {
            items.Add(Crear("Reinicio de Windows", EstadoDiagnostico.Aviso, "Pendiente tras instalar WireGuard/Wintun", "Reinicie el equipo antes de conectar la VPN"));
        }

        if (GestorInstalacionWireGuard.WireGuardPendienteInstalacionManual())
        {
            items.Add(Crear("Marca ZalraRa", EstadoDiagnostico.Aviso, "WireGuard pendiente de instalación manual", "https://www.wireguard.com/install/"));
        }

        var servicioZalraRa = GestorAprovisionamientoServicio.VerificarEstado();
        // Both non-operative branches give Aviso, so this row is never Error and never appears in
        // the NO LISTO list of missing items.
        items.Add(Crear(
            "ZalraRaServicio",
            servicioZalraRa.Operativo ? EstadoDiagnostico.Ok : (servicioZalraRa.Instalado ? EstadoDiagnostico.Aviso : EstadoDiagnostico.Aviso),
            servicioZalraRa.Operativo ? "Operativo (túneles en segundo plano)" : (servicioZalraRa.Instalado ? "Instalado pero no operativo" : "No instalado o detenido"),
            servicioZalraRa.Operativo ? string.Empty : "Opcional: active «Servicio persistente» en Sistema"));

        // The tuple fields are used by position: Item1 is the state, Item2 the message and Item3
        // the suggested action.
        var firewallHub = GestorFirewallVpn.EvaluarEstadoPerfilConexionHub();
        // The state comes straight from the tuple, so unlike the ZalraRaServicio row, this row can
        // be any EstadoDiagnostico value.
        items.Add(Crear(
            "Perfil red RH_Hub",
            firewallHub.Item1,
            firewallHub.Item2,
            firewallHub.Item3));

        return items;
    }

    /// <summary>
    /// Readiness needs tunnels to be operative and the installer not to need a reboot. It does not
    /// look at any diagnostic rows.
    /// </summary>
    public static bool ListoParaConectarVpn()
    {
        return GestorTunelWireGuard.WireGuardOperativoParaTuneles()
               && !GestorInstalacionWireGuard.InstaladorWireGuardRequiereReinicio();
    }

    /// <summary>
    /// The items can come from an earlier ComprobarRequisitosVpn call. The verdict and Wintun hints
    /// are queried again here, so they reflect the system at formatting time, not at check time.
    /// </summary>
    public static string FormatearConsolaEstado(IReadOnlyList<ResultadoDiagnosticoItem> items)
    {
        var sb = new StringBuilder();
        // The timestamp uses local time, unlike the UTC used for UAC throttling.
        sb.AppendLine($"Comprobado: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine();

        foreach (var item in items)
        {
            // Every tag is seven characters wide, so the names line up in the console text.
            string tag = EtiquetaConsola(item.Estado);
            // The message and the optional action are indented under the name, and a blank line
            // separates the items.
            sb.AppendLine($"{tag} {item.Nombre}");
            sb.AppendLine($"         {item.Mensaje}");
            if (!string.IsNullOrWhiteSpace(item.AccionSugerida))
            {
                // A blank or whitespace action prints no arrow line. Crear receives string.Empty
                // for Ok rows.
                sb.AppendLine($"         → {item.AccionSugerida}");
            }

            sb.AppendLine();
        }

        sb.AppendLine("────────────────────────────────────────");
        // The verdict is recomputed here instead of being read from items. A list with warnings
        // can still report LISTO.
        if (ListoParaConectarVpn())
        {
            sb.AppendLine("RESULTADO: LISTO — puede conectar redes desde la pestaña Inicio.");
            sb.AppendLine("Nota: el adaptador WireGuard solo aparece mientras hay un túnel activo.");
            sb.AppendLine();
            sb.AppendLine("Verificación PowerShell (opcional):");
            sb.AppendLine("  sc query WireGuardManager");
            // The read-only commands also appear in the not-ready branch. There they are printed
            // without this existence check.
            if (GestorTunelWireGuard.WintunKernelInstalado())
            {
                // These wintun.sys lines appear only when the file exists, because the embedded
                // route has no .sys file to test.
                sb.AppendLine($"  Test-Path \"{GestorTunelWireGuard.RutaWintunSys()}\"");
                sb.AppendLine("  sc query Wintun");
            }
        }
        else
        {
            // Only Error rows are named. A list with only warnings prints CASI LISTO instead.
            var faltantes = items.Where(i => i.Estado == EstadoDiagnostico.Error).Select(i => i.Nombre).ToList();
            // An empty list means no row was Error, even though ListoParaConectarVpn returned
            // false. For example, only Aviso rows give CASI LISTO.
            if (faltantes.Count == 0)
            {
                sb.AppendLine("RESULTADO: CASI LISTO — revise avisos arriba antes de conectar.");
            }
            else
            {
                sb.AppendLine($"RESULTADO: NO LISTO — falta: {string.Join(", ", faltantes)}.");
            }

            // The manual steps appear only when Wintun is unavailable. When it is available but
            // embedded without a .sys file, a single note is shown instead. Otherwise neither is
            // printed.
            if (!GestorTunelWireGuard.WintunDisponible())
            {
                sb.AppendLine();
                sb.AppendLine("Pasos recomendados (solo instalación oficial):");
                sb.AppendLine("  1. Cierre ZalraRa por completo.");
                // The -File argument is printed with the fixed script path in quotes, so it can be
                // pasted into an elevated PowerShell.
                sb.AppendLine($"  2. PowerShell admin: -File \"{RutaScriptReparacion}\"");
                sb.AppendLine("  3. Si falta Wintun → reinicie Windows.");
                sb.AppendLine("  4. Si persiste → desinstale WireGuard en Aplicaciones, reinicie,");
                sb.AppendLine("     instale desde https://www.wireguard.com/install/");
                sb.AppendLine("  5. Vuelva aquí y pulse «Comprobar estado».");
                sb.AppendLine();
                sb.AppendLine("NO use: copy wintun.sys a drivers, sc create ni sc start manual.");
            }
            else if (GestorTunelWireGuard.WintunEmbebidoSinKernelEnDisco())
            {
                sb.AppendLine();
                sb.AppendLine("Wintun embebido detectado: wintun.sys puede no existir hasta conectar el primer túnel.");
            }

            sb.AppendLine();
            sb.AppendLine("Verificación PowerShell (solo lectura):");
            // The commands are printed whatever the state of Wintun. Test-Path only reports
            // whether the file exists.
            sb.AppendLine($"  Test-Path \"{GestorTunelWireGuard.RutaWintunSys()}\"");
            sb.AppendLine("  sc query Wintun");
            sb.AppendLine("  sc query WireGuardManager");
        }

        sb.AppendLine();
        // The hub profile section closes both branches. Its text comes from a separate query, not
        // from the RH_Hub row.
        sb.AppendLine("=== Perfil de red RH_Hub (Get-NetConnectionProfile) ===");
        sb.AppendLine(GestorFirewallVpn.ObtenerTextoPerfilConexionHub());
        // TrimEnd removes the trailing blank lines left by the sections above.
        return sb.ToString().TrimEnd();
    }

    private static string EtiquetaConsola(EstadoDiagnostico estado)
    {
        // The default arm covers values outside the three defined states. It keeps the same
        // seven-character width.
        return estado switch
        {
            EstadoDiagnostico.Ok => "[ OK  ]",
            EstadoDiagnostico.Aviso => "[AVISO]",
            EstadoDiagnostico.Error => "[FALTA]",
            _ => "[ ??  ]",
        };
    }

    /// <summary>
    /// Every row passes through here. An empty accion stands for no suggested action and is skipped
    /// when printed.
    /// </summary>
    private static ResultadoDiagnosticoItem Crear(string nombre, EstadoDiagnostico estado, string mensaje, string accion)
    {
        return new ResultadoDiagnosticoItem
        {
            Nombre = nombre,
            Estado = estado,
            Mensaje = mensaje,
            AccionSugerida = accion,
        };
    }
}
