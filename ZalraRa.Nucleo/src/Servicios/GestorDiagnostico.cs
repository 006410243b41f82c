/*
 * Runs the client's diagnostic and repair passes over one shared GestorRedes, reading its
 * Configuracion, session token and network list. EjecutarAsync probes the coordinator, session,
 * WireGuard, Wintun, tunnels, firewall, updates, lock files, ProgramData permissions, pings and
 * log files in a fixed sequence, and returns one named item per check, each with an Ok/Aviso/Error
 * state, a message and a suggested action. AplicarReparacionesAsync walks a similar set of
 * conditions and records each needed repair as a text action. It only performs most of them when
 * aplicar is true. Helper methods at the end read lock-file ages and log tails for both passes.
 */
using System.ServiceProcess;
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios;

public class GestorDiagnostico
{
  /// <summary>
  /// Shared network manager: both passes read its configuration, and the repair pass can also clear
  /// its session and reconnect hub or networks through it.
  /// </summary>
  private readonly GestorRedes _gestor;

  public GestorDiagnostico(GestorRedes gestor) => _gestor = gestor;

  /// <summary>
  /// Returns items in a fixed order, but some sections depend on state. Hub inventory is listed
  /// only with a token, and the Wintun and WireGuard detail items only when WireGuard is detected.
  /// Tunnels and connected networks add one item each.
  /// </summary>
  public async Task<List<ResultadoDiagnosticoItem>> EjecutarAsync(string? claveCoordinador = null)
  {
    var lista = new List<ResultadoDiagnosticoItem>();
    var cfg = _gestor.Configuracion;
    // When normalization returns null, the raw configured URL is probed unchanged.
    var url = GestorRedes.NormalizarUrlCoordinador(cfg.UrlCoordinador) ?? cfg.UrlCoordinador;

    try
    {
      // A false health result and a thrown exception both give an Error item with the same
      // firewall hint; only the message differs.
      var api = new ClienteCoordinador(url, "");
      if (await api.ProbarSaludAsync())
        lista.Add(Crear("Coordinador /salud", EstadoDiagnostico.Ok, url + "/salud responde OK"));
      else
        lista.Add(Crear("Coordinador /salud", EstadoDiagnostico.Error, "Sin respuesta válida", "Verifique firewall VPS (8080/tcp) y servicio zalrara"));
    }
    catch (Exception ex)
    {
      lista.Add(Crear("Coordinador /salud", EstadoDiagnostico.Error, ex.Message, "Verifique firewall VPS (8080/tcp) y servicio zalrara"));
    }

    // The Ok state here rests only on a non-blank token; the hub inventory call below is what
    // actually uses it against the coordinator.
    var hayToken = !string.IsNullOrWhiteSpace(cfg.Token);
    try
    {
      if (hayToken)
        lista.Add(Crear("Login API", EstadoDiagnostico.Ok, "Token válido para " + cfg.UsuarioCoordinador));
      else
        lista.Add(Crear("Login API", EstadoDiagnostico.Aviso, "Sin token de sesión", "Inicie sesión con email + OTP en Equipos"));
    }
    catch (Exception ex)
    {
      lista.Add(Crear("Login API", EstadoDiagnostico.Error, ex.Message, "Compruebe email OTP del coordinador"));
    }

    // Skipped without a token, so a missing session yields the Aviso above and no inventory item.
    if (hayToken)
    {
      try
      {
        var estaciones = await _gestor.ListarEstacionesHubAsync();
        lista.Add(Crear("Inventario hub", EstadoDiagnostico.Ok, $"{estaciones.Count} estación(es) en el coordinador"));
      }
      catch (Exception ex)
      {
        lista.Add(Crear("Inventario hub", EstadoDiagnostico.Error, ex.Message));
      }
    }

    // Three-way outcome: the kernel driver on disk gives Ok, only the embedded DLL gives Aviso,
    // and neither gives Error.
    if (GestorTunelWireGuard.WireGuardDisponible())
    {
      if (GestorDiagnosticoWintun.WintunKernelEnDisco())
        lista.Add(Crear("Wintun kernel", EstadoDiagnostico.Ok, "wintun.sys presente"));
      else if (GestorTunelWireGuard.WintunDisponible())
        lista.Add(Crear("Wintun kernel", EstadoDiagnostico.Aviso,
          "wintun.dll embebida; wintun.sys puede cargarse al activar túnel",
          GestorDiagnosticoWintun.MensajeFaltaWintunKernel()));
      else
        lista.Add(Crear("Wintun kernel", EstadoDiagnostico.Error,
          "Wintun no disponible", GestorDiagnosticoWintun.MensajeFaltaWintunKernel()));
    }

    // When WireGuard is not detected, the else branch adds a single Error item and skips the
    // process, manager and service checks.
    if (GestorTunelWireGuard.WireGuardDisponible())
    {
      var wg = GestorTunelWireGuard.ObtenerRutaWireGuard();
      lista.Add(Crear("WireGuard", EstadoDiagnostico.Ok, $"Instalado ({wg})"));

      // Threshold of 2: for example 3 processes give Aviso with a hint to close duplicates
      // manually, while 2 give Ok with an empty action; nothing is terminated.
      var procesos = GestorInstalacionWireGuard.ContarProcesosWireGuard();
      lista.Add(Crear("Procesos WireGuard",
        procesos <= 2 ? EstadoDiagnostico.Ok : EstadoDiagnostico.Aviso,
        procesos <= 2
          ? $"Procesos wireguard.exe: {procesos} (esperado 1–2 con VPN activa)"
          : $"Procesos wireguard.exe: {procesos} (elevado; informativo, no se matan automáticamente)",
        procesos > 2 ? "Si la VPN falla, cierre duplicados manualmente en el Administrador de tareas" : ""));

      // Running gives Ok, installed but not running gives Aviso, and not installed gives Error;
      // the suggested action is empty only while it runs.
      var mgr = GestorTunelWireGuard.ConsultarWireGuardManager();
      lista.Add(Crear("WireGuardManager",
        mgr.Corriendo ? EstadoDiagnostico.Ok : mgr.Instalado ? EstadoDiagnostico.Aviso : EstadoDiagnostico.Error,
        mgr.ResumenInstalacionEjecucion(),
        mgr.Corriendo ? "" : "Arranque automático al conectar túnel"));

      // The state comes from the provisioning check's Operativo flag, while the message combines
      // the service summary with the runtimes flag; every non-operational case is Aviso, and only
      // the action text depends on Instalado.
      var zalrara = GestorTunelWireGuard.ConsultarZalraRaServicio();
      var prov = GestorAprovisionamientoServicio.VerificarEstado();
      var okZalraRa = prov.Operativo;
      lista.Add(Crear("ZalraRaServicio",
        okZalraRa ? EstadoDiagnostico.Ok : prov.Instalado ? EstadoDiagnostico.Aviso : EstadoDiagnostico.Aviso,
        $"{zalrara.ResumenInstalacionEjecucion()}; runtimes={prov.RuntimesOk}",
        okZalraRa ? "" : prov.Instalado ? "Use Seguridad → Aplicar permisos o active Servicio persistente" : "Active Servicio persistente o Aplicar permisos (admin)"));
    }
    else
      lista.Add(Crear("WireGuard", EstadoDiagnostico.Error, "No detectado", "https://www.wireguard.com/install/"));

    var tuneles = GestorTunelWireGuard.ListarEstadosTunelesZalraRa();
    if (tuneles.Count == 0)
      lista.Add(Crear("Túneles VPN", EstadoDiagnostico.Aviso, "Ningún túnel ZalraRa (sin installtunnelservice ni .conf)", "Conecte hub o red desde la bandeja"));
    else
    {
      foreach (var t in tuneles)
      {
        var descripcion = t.Describir();
        // Only for a service that is installed but stopped, the last 7024 error recorded for that
        // interface is appended to the description.
        if (!t.Servicio.Corriendo && t.Servicio.Instalado)
        {
          var err7024 = GestorDiagnosticoWintun.ObtenerUltimoError7024Tunel(t.NombreInterfaz);
          if (!string.IsNullOrWhiteSpace(err7024))
            descripcion += " — " + err7024;
        }
        EstadoDiagnostico estado;
        string accion;
        // Branch order matters: a .conf without an installed service is Error before running is
        // checked; running gives Ok, installed but stopped gives Aviso, and neither service nor
        // .conf gives Aviso.
        if (!t.Servicio.Instalado && t.ConfExiste)
        {
          estado = EstadoDiagnostico.Error;
          accion = "Falta installtunnelservice; use Conectar o Arreglar";
        }
        else if (t.Servicio.Corriendo)
        {
          estado = EstadoDiagnostico.Ok;
          accion = "";
        }
        else if (t.Servicio.Instalado)
        {
          estado = EstadoDiagnostico.Aviso;
          accion = "Instalado pero STOPPED; use Arreglar (acepte UAC)";
        }
        else
        {
          estado = EstadoDiagnostico.Aviso;
          accion = "Sin servicio ni .conf";
        }
        lista.Add(Crear("Túnel " + t.NombreInterfaz, estado, descripcion, accion));
      }
    }

    // Active non-ZalraRa WireGuard tunnels are listed comma-separated as a single Aviso item.
    var ajenos = GestorTunelWireGuard.ListarTunelesAjenosActivos();
    if (ajenos.Count > 0)
      lista.Add(Crear("Túneles ajenos", EstadoDiagnostico.Aviso, string.Join(", ", ajenos), "Pueden interferir; use Arreglar con confirmación"));
    else
      lista.Add(Crear("Túneles ajenos", EstadoDiagnostico.Ok, "Sin conflictos WireGuard externos"));

    // The firewall helper already returns state, message and action, so they pass straight into
    // the item.
    var (estadoIcmp, msgIcmp, accIcmp) = GestorFirewallVpn.EvaluarEstadoReglaIcmpHub();
    lista.Add(Crear("Firewall ICMP VPN", estadoIcmp, msgIcmp, accIcmp));

    // Update items are appended as a block, in the order DiagnosticarActualizacionesAsync produces
    // them.
    foreach (var itemAct in await DiagnosticarActualizacionesAsync())
      lista.Add(itemAct);

    // The detail text comes from the first pending request or lock file found; see
    // HayColaTunelPendiente.
    if (HayColaTunelPendiente(out var detalleCola))
      lista.Add(Crear("Cola túnel elevado", EstadoDiagnostico.Aviso, detalleCola, "Espere o cierre operaciones en curso"));
    else
      lista.Add(Crear("Cola túnel elevado", EstadoDiagnostico.Ok, "Sin bloqueo activo"));

    // Only a failed ProgramData write gives Error. A failed tunnels-folder write alone, with
    // general writing OK, still reports Ok.
    var perms = GestorPermisosProgramData.ConsultarEstado(cfg.ModoPermisos);
    var estadoPermisos = perms.EscrituraOk ? EstadoDiagnostico.Ok : EstadoDiagnostico.Error;
    if (perms.EscrituraOk && !perms.EscrituraTunelesOk)
      estadoPermisos = EstadoDiagnostico.Ok;
    lista.Add(Crear("Permisos ProgramData", estadoPermisos,
      perms.Detalle + " — " + perms.Carpeta,
      perms.EscrituraOk ? "" : "Seguridad → Aplicar permisos (admin)"));

    foreach (var red in cfg.Redes.Where(r => r.Conectada && !string.IsNullOrWhiteSpace(r.IpVirtual)))
    {
      var ip = red.IpVirtual.Split('/')[0];
      var (ok, _, _) = await ServicioPruebasRed.ProbarPingAsync(ip);
      lista.Add(Crear("Ping " + ip, ok ? EstadoDiagnostico.Ok : EstadoDiagnostico.Aviso, red.NombreRed + " / " + red.NombreInterfaz));
    }

    var logPath = RegistroLogZalraRa.RutaArchivoLog();
    if (File.Exists(logPath))
    {
      // The last 5 lines are joined with " | ". A read failure returns an empty list, so the item
      // is still Ok with an empty message.
      var lineas = await LeerUltimasLineasAsync(logPath, 5);
      lista.Add(Crear("Log reciente", EstadoDiagnostico.Ok, string.Join(" | ", lineas)));
    }
    else
      lista.Add(Crear("Log reciente", EstadoDiagnostico.Aviso, "Sin logs.txt aún"));

    var logForense = RegistroLogZalraRa.RutaArchivoLogForense();
    if (File.Exists(logForense))
    {
      var (validos, recientes, invalidos) = await AnalizarLogForenseAsync(logForense, 200);
      // Precedence runs top-down. For example validos=50, recientes=0, invalidos=3 gives Aviso
      // through the recientes test before invalidos is looked at. validos=0 is always Error, which
      // is also what an unreadable file yields.
      var estadoForense = validos == 0
        ? EstadoDiagnostico.Error
        : recientes == 0
          ? EstadoDiagnostico.Aviso
          : invalidos > 0
            ? EstadoDiagnostico.Aviso
            : EstadoDiagnostico.Ok;
      var detalleForense = $"validos={validos}, recientes={recientes}, invalidos={invalidos}";
      var accionForense = estadoForense == EstadoDiagnostico.Ok
        ? ""
        : "Verifique escritura en ProgramData y rotación de logs forenses";
      lista.Add(Crear("Log forense", estadoForense, detalleForense, accionForense));
    }
    else
      lista.Add(Crear("Log forense", EstadoDiagnostico.Aviso, "Sin logs.forensic.jsonl aún", "Ejecute una conexión o diagnóstico para generar eventos"));

    var logFallback = RegistroLogZalraRa.RutaArchivoLogFallback();
    // The mere existence of the fallback file is Aviso; the last 3 lines are only counted for the
    // message, not shown.
    if (File.Exists(logFallback))
    {
      var lineas = await LeerUltimasLineasAsync(logFallback, 3);
      lista.Add(Crear(
        "Log fallback",
        EstadoDiagnostico.Aviso,
        $"Se detectó canal fallback activo ({lineas.Count} línea(s) recientes)",
        "Revisar permisos de ProgramData o bloqueo de archivos de log"));
    }
    else
      lista.Add(Crear("Log fallback", EstadoDiagnostico.Ok, "Sin fallos de escritura de log"));

    // The summary log entry counts only Error items, not Aviso.
    RegistroLogZalraRa.Info("Diagnostico", $"Ejecutado — {lista.Count} ítems, errores={lista.Count(i => i.Estado == EstadoDiagnostico.Error)}");
    return lista;
  }

  /// <summary>
  /// Delegates to the installation test suite and maps each result into the same item shape through
  /// Crear.
  /// </summary>
  public async Task<List<ResultadoDiagnosticoItem>> EjecutarTodasPruebasAsync(string? claveCoordinador = null, bool probarReinicioServicio = false)
  {
    var pruebas = await GestorPruebasInstalacion.EjecutarTodasAsync(_gestor, claveCoordinador, probarReinicioServicio);
    return pruebas.Select(p => Crear(p.Nombre, p.Estado, p.Mensaje, p.Accion)).ToList();
  }

  /// <summary>
  /// Acciones records both planned and performed steps. With aplicar false, most entries are
  /// descriptions only. Aplicado echoes the flag.
  /// </summary>
  public async Task<ResultadoReparacion> AplicarReparacionesAsync(bool aplicar, bool forzarTunelesAjenos, string? claveCoordinador = null)
  {
    var resultado = new ResultadoReparacion { Aplicado = aplicar };
    var cfg = _gestor.Configuracion;

    try
    {
      // Runs whether or not aplicar is set; a failure only adds its message to the action list.
      GestorTunelWireGuard.AsegurarServicioWireGuard();
      resultado.Acciones.Add("WireGuardManager verificado/reiniciado");
    }
    catch (Exception ex)
    {
      resultado.Acciones.Add($"WireGuardManager: {ex.Message}");
    }

    // More than 2 processes are only reported; nothing is consolidated.
    var procesosWg = GestorInstalacionWireGuard.ContarProcesosWireGuard();
    if (procesosWg > 2)
      resultado.Acciones.Add($"Aviso: {procesosWg} procesos wireguard.exe (no se consolidan automáticamente)");

    // The rule is only created when missing and aplicar is set; UAC elevation is allowed, and the
    // helper's result is appended as text.
    if (!GestorFirewallVpn.ReglaIcmpHubPresente())
    {
      resultado.Acciones.Add("Crear regla firewall ICMP entrante VPN (10.50.1.0/24)");
      if (aplicar)
      {
        var r = GestorFirewallVpn.AsegurarReglaIcmpHubEntrante(permitirElevacionUac: true);
        resultado.Acciones.Add($"Regla ICMP hub: {r}");
      }
    }

    // The profile is checked only when the hub configuration is complete and the hub tunnel is
    // running, because the profile belongs to that live connection.
    if (cfg.Hub.EstaCompleto() && GestorTunelWireGuard.TunelEnEjecucion(GestorHubWireGuard.NombreInterfaz))
    {
      var (estadoPerfil, msgPerfil, _) = GestorFirewallVpn.EvaluarEstadoPerfilConexionHub();
      if (estadoPerfil != EstadoDiagnostico.Ok)
      {
        resultado.Acciones.Add($"Marcar red RH_Hub como Private ({msgPerfil})");
        if (aplicar)
        {
          var okPerfil = GestorFirewallVpn.AsegurarPerfilHubPrivado(permitirElevacionUac: true);
          resultado.Acciones.Add(okPerfil
            ? "Perfil RH_Hub reparado — Private"
            : "Perfil RH_Hub: no se pudo cambiar a Private (admin/UAC)");
        }
      }
    }

    if (cfg.Hub.EstaCompleto())
    {
      // Manual-mode autorepair receives aplicar unchanged, and its actions are merged. A pending
      // UAC note is added only when applying.
      var auto = await GestorAutoreparacionTunel.EjecutarAsync(
        _gestor,
        ModoAutoreparacion.Manual,
        aplicar);
      resultado.Acciones.AddRange(auto.Acciones);
      if (auto.RequiereUacUsuario && aplicar)
        resultado.Acciones.Add("UAC pendiente: " + auto.MotivoUac);
    }

    // Non-hub connected networks: a .conf in the tunnels folder replaces the resolved path with
    // one prepared from its contents. An unhealthy tunnel gets an install request with a 130 s
    // timeout, then a start request with 30 s if it is still unhealthy.
    foreach (var red in cfg.Redes.Where(r => r.Conectada && !string.IsNullOrWhiteSpace(r.NombreInterfaz) && r.RedId != GestorHubWireGuard.RedIdHub))
    {
      var confPath = Path.Combine(AlmacenConfiguracion.CarpetaTuneles(), $"{red.NombreInterfaz}.conf");
      var rutaConf = GestorTunelWireGuard.ResolverRutaConfActivaParaServicio(red.NombreInterfaz);
      if (File.Exists(confPath))
      {
        var contenido = File.ReadAllText(confPath);
        rutaConf = GestorTunelWireGuard.PrepararRutaConfParaServicioTunnel(red.NombreInterfaz, contenido);
      }
      if (File.Exists(rutaConf) && !GestorTunelWireGuard.TunelSaludable(red.NombreInterfaz, red.IpVirtual))
      {
        resultado.Acciones.Add($"Reinstalar túnel {red.NombreInterfaz} desde .conf");
        if (aplicar)
        {
          await GestorTunelElevado.SolicitarYEsperarAsync(red.NombreInterfaz, rutaConf, AccionTunelElevado.Instalar, timeout: TimeSpan.FromSeconds(130));
          if (!GestorTunelWireGuard.TunelSaludable(red.NombreInterfaz, red.IpVirtual))
            await GestorTunelElevado.SolicitarYEsperarAsync(red.NombreInterfaz, rutaConf, AccionTunelElevado.Arrancar, timeout: TimeSpan.FromSeconds(30));
        }
      }
    }

    var estadoPrereq = GestorAprovisionamientoServicio.VerificarEstado();
    if (!estadoPrereq.Operativo)
    {
      resultado.Acciones.Add("Aprovisionar ZalraRaServicio (un UAC)");
      if (aplicar)
      {
        // The service is stopped first so its files can be replaced, then installed and started in
        // one elevated step.
        GestorServicioWindows.AsegurarDetenidoAntesDeCopiar();
        GestorAprovisionamientoServicio.InstalarYArrancar(null, cfg.ModoPermisos, logForensePerfil: true);
      }
    }

    // Mode Ninguno skips permission repair even when ProgramData is not writable.
    if (cfg.ModoPermisos != ModoPermisosProgramData.Ninguno && !GestorPermisosProgramData.VerificarEscrituraProgramData())
    {
      resultado.Acciones.Add($"Aplicar permisos {cfg.ModoPermisos}");
      if (aplicar)
        GestorAprovisionamientoServicio.AplicarPermisos(cfg.ModoPermisos, null);
    }

    // Only locks older than 5 minutes are yielded. Delete failures are swallowed, so the action is
    // listed even if the file remains.
    foreach (var bloqueo in ObtenerRutasBloqueoObsoletas())
    {
      resultado.Acciones.Add("Eliminar bloqueo obsoleto: " + Path.GetFileName(bloqueo));
      if (aplicar)
      {
        try { File.Delete(bloqueo); } catch { /* ignorar */ }
      }
    }

    if (string.IsNullOrWhiteSpace(cfg.Token))
      resultado.Acciones.Add("Sin sesión: inicie login OTP en Equipos (email + código)");
    else
    {
      try
      {
        // Any exception from the inventory call is treated as an expired session; with aplicar,
        // the session is cleared (argument false).
        await _gestor.ListarEstacionesHubAsync();
      }
      catch
      {
        resultado.Acciones.Add("Sesión expirada: vuelva a solicitar OTP en Equipos");
        if (aplicar)
          _gestor.LimpiarSesion(false);
      }
    }

    // Case-insensitive set of names from config, installed services and ZalraRa .conf files, so
    // each tunnel is handled once whatever the casing.
    var nombres = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    foreach (var red in cfg.Redes)
    {
      if (!string.IsNullOrWhiteSpace(red.NombreInterfaz))
        nombres.Add(red.NombreInterfaz);
    }
    foreach (var instalado in GestorTunelWireGuard.ListarTunelesZalraRaInstalados())
      nombres.Add(instalado);

    // Names from config, installed services and ZalraRa-named .conf files are merged here; note
    // that only names with a .conf in this folder can lead to an action below.
    var carpetaTuneles = AlmacenConfiguracion.CarpetaTuneles();
    foreach (var conf in Directory.EnumerateFiles(carpetaTuneles, "*.conf"))
    {
      var nombre = Path.GetFileNameWithoutExtension(conf);
      if (GestorHubWireGuard.EsInterfazZalraRa(nombre))
        nombres.Add(nombre);
    }

    // A tunnel is skipped when it is RUNNING and healthy, or when it has no .conf file, even if
    // its service is installed.
    foreach (var nombre in nombres)
    {
      var estado = GestorTunelWireGuard.ObtenerEstadoTunelTexto(nombre);
      var confPath = Path.Combine(carpetaTuneles, $"{nombre}.conf");
      if (estado == "RUNNING" && GestorTunelWireGuard.TunelSaludable(nombre))
        continue;
      if (!File.Exists(confPath))
        continue;

      resultado.Acciones.Add($"Reinstalar/iniciar túnel {nombre}");
      if (aplicar)
      {
        // Only STOPPED tunnels get a direct start first. The request is queued for elevation when
        // ZalraRaServicio is not operational.
        if (estado == "STOPPED")
        {
          var encolar = !GestorAprovisionamientoServicio.VerificarEstado().Operativo;
          await GestorTunelWireGuard.IntentarIniciarServicioTunelAsync(nombre, encolarSiElevacion: encolar);
        }

        // State and health are re-read after the start attempt. The hub name goes to
        // ConectarHubAsync with UAC allowed only when the service is not operational; other names
        // need a matching network (case-insensitive), which is marked Conectada before
        // reconnecting, and names without one are left untouched.
        if (GestorTunelWireGuard.ObtenerEstadoTunelTexto(nombre) != "RUNNING"
          || !GestorTunelWireGuard.TunelSaludable(nombre))
        {
          if (nombre == GestorHubWireGuard.NombreInterfaz && cfg.Hub.EstaCompleto())
            await _gestor.ConectarHubAsync(permitirElevacionUac: !GestorAprovisionamientoServicio.VerificarEstado().Operativo);
          else
          {
            var red = cfg.Redes.FirstOrDefault(r => string.Equals(r.NombreInterfaz, nombre, StringComparison.OrdinalIgnoreCase));
            if (red != null)
            {
              red.Conectada = true;
              await _gestor.ReconectarUnaAsync(red);
            }
          }
        }
      }
    }

    // Foreign tunnels are stopped through sc only when both aplicar and forzarTunelesAjenos are
    // true; otherwise they are just listed.
    var ajenos = GestorTunelWireGuard.ListarTunelesAjenosActivos();
    if (ajenos.Count > 0)
    {
      resultado.Acciones.Add("Túneles ajenos activos: " + string.Join(", ", ajenos));
      if (aplicar && forzarTunelesAjenos)
      {
        foreach (var ajeno in ajenos)
          GestorTunelWireGuard.EjecutarScConLog("stop WireGuardTunnel$" + ajeno);
      }
    }

    if (resultado.Acciones.Count == 0)
      resultado.Acciones.Add("No hay reparaciones pendientes");

    RegistroLogZalraRa.Info("Diagnostico", $"Arreglar aplicar={aplicar} — {resultado.Acciones.Count} acción(es)");
    return resultado;
  }

  /// <summary>
  /// Produces the local version item, a published-version item, the updater task item, a queue item
  /// and up to two optional error items. A null manifest or a blank version gives Aviso, a newer
  /// remote version gives Aviso, and anything else is Ok.
  /// </summary>
  private async Task<List<ResultadoDiagnosticoItem>> DiagnosticarActualizacionesAsync()
  {
    var items = new List<ResultadoDiagnosticoItem>();
    var local = GestorActualizaciones.ObtenerVersionLocal();
    items.Add(Crear("Versión local", EstadoDiagnostico.Ok, $"v{local}"));

    var actualizador = new GestorActualizaciones();
    var manifiesto = await actualizador.ObtenerManifiestoAsync();
    if (manifiesto == null || string.IsNullOrWhiteSpace(manifiesto.Version))
    {
      items.Add(Crear(
        "Versión publicada",
        EstadoDiagnostico.Aviso,
        "No se pudo consultar latest.json",
        "Compruebe Internet y firewall"));
    }
    else if (GestorActualizaciones.EsVersionRemotaMasReciente(local, manifiesto.Version))
    {
      items.Add(Crear(
        "Versión publicada",
        EstadoDiagnostico.Aviso,
        $"Disponible v{manifiesto.Version} (local v{local})",
        "Sistema → Actualizar…"));
    }
    else
    {
      items.Add(Crear("Versión publicada", EstadoDiagnostico.Ok, $"Al día — publicada v{manifiesto.Version}"));
    }

    // When Ok, the script path shown falls back from the resolved path to the queue's path, then
    // to the literal "script". When both are null, the error message names the missing script.
    var tareaOk = GestorInstalacionElevada.TareaActualizadorRegistrada();
    var rutaScript = GestorInstalacionElevada.ResolverRutaScriptActualizador();
    var cola = GestorInstalacionElevada.ObtenerResumenColaActualizacion();
    items.Add(Crear(
      "Tarea actualizador",
      tareaOk ? EstadoDiagnostico.Ok : EstadoDiagnostico.Error,
      tareaOk
        ? $"ZalraRaActualizador OK ({rutaScript ?? cola.RutaScript ?? "script"})"
        : rutaScript == null && cola.RutaScript == null
          ? "ZalraRaActualizador no registrada — falta actualizar-silencioso.cmd"
          : "ZalraRaActualizador no registrada",
      tareaOk ? "" : "Reinstale o repare inicio con Windows (admin)"));

    // A running install takes precedence over a pending queue. Age is truncated to whole minutes,
    // e.g. 95.7 min shows "cola 95 min", and ColaObsoleta appends the old-queue note and changes
    // the advice.
    if (cola.InstalacionEnCurso)
    {
      items.Add(Crear(
        "Cola actualización",
        EstadoDiagnostico.Aviso,
        "Instalación silenciosa en curso (apply.lock)",
        "Espere a que termine el setup"));
    }
    else if (cola.HayCola)
    {
      var edad = cola.EdadCola is { } age ? $" — cola {(int)age.TotalMinutes} min" : "";
      var detalle = $"Pendiente: {cola.NombreInstalador ?? "setup"}{edad}";
      if (cola.ColaObsoleta)
        detalle += " (cola antigua >24 h)";
      var accion = cola.ColaObsoleta
        ? "Pulse Actualizar… para descargar de nuevo"
        : "Espere o pulse Actualizar… si no avanza";
      items.Add(Crear("Cola actualización", EstadoDiagnostico.Aviso, detalle, accion));
    }
    else
    {
      items.Add(Crear("Cola actualización", EstadoDiagnostico.Ok, "Sin instalación pendiente"));
    }

    // The two error items are added only when their text is non-blank, so a healthy system has no
    // items for them.
    var errCola = cola.UltimoError;
    if (!string.IsNullOrWhiteSpace(errCola))
      items.Add(Crear("Último error cola/tarea", EstadoDiagnostico.Aviso, errCola, "Revise Programador de tareas → ZalraRaActualizador"));

    var errAct = GestorActualizaciones.ObtenerUltimoErrorActualizacion();
    if (!string.IsNullOrWhiteSpace(errAct))
      items.Add(Crear("Último error actualización", EstadoDiagnostico.Aviso, errAct, "Revise log Actualizacion/Instalacion en ProgramData"));

    return items;
  }

  /// <summary>
  /// An empty action means no suggestion; callers pass "" explicitly when a state has nothing to
  /// advise.
  /// </summary>
  private static ResultadoDiagnosticoItem Crear(string nombre, EstadoDiagnostico estado, string mensaje, string accion = "")
    => new() { Nombre = nombre, Estado = estado, Mensaje = mensaje, AccionSugerida = accion };

  /// <summary>
  /// Checks in a fixed order and stops at the first file found: the request file, then the two
  /// tunnel locks, then the GUI launch lock. A lock older than 5 minutes is labelled stale but
  /// still counts as pending; e.g. tunnel-op.lock written 12.4 minutes ago gives "Bloqueo antiguo
  /// (12 min): tunnel-op.lock".
  /// </summary>
  private static bool HayColaTunelPendiente(out string detalle)
  {
    detalle = "";
    var carpeta = GestorTunelElevado.CarpetaTunelesElevados();
    var request = Path.Combine(carpeta, "tunnel.request");
    if (File.Exists(request))
    {
      detalle = "Operación de túnel en curso (tunnel.request)";
      return true;
    }
    foreach (var nombreBloqueo in new[] { "tunnel-op.lock", "tunnel.lock" })
    {
      var path = Path.Combine(carpeta, nombreBloqueo);
      if (!File.Exists(path)) continue;
      var edad = DateTime.UtcNow - File.GetLastWriteTimeUtc(path);
      detalle = edad.TotalMinutes > 5
        ? $"Bloqueo antiguo ({(int)edad.TotalMinutes} min): {nombreBloqueo}"
        : $"Operación en curso: {nombreBloqueo}";
      return true;
    }
    var gui = GestorInstalacionWireGuard.RutaBloqueoGuiLaunchPublica();
    if (File.Exists(gui))
    {
      var edadGui = DateTime.UtcNow - File.GetLastWriteTimeUtc(gui);
      detalle = edadGui.TotalMinutes > 5
        ? $"Bloqueo GUI antiguo ({(int)edadGui.TotalMinutes} min)"
        : "Lanzamiento GUI WireGuard en curso";
      return true;
    }
    return false;
  }

  /// <summary>
  /// Uses the same two lock names, the GUI lock and the 5-minute threshold as
  /// HayColaTunelPendiente, but never the request file. It is a lazy iterator, so each file is
  /// checked as the repair loop consumes it.
  /// </summary>
  private static IEnumerable<string> ObtenerRutasBloqueoObsoletas()
  {
    var carpeta = GestorTunelElevado.CarpetaTunelesElevados();
    foreach (var nombre in new[] { "tunnel-op.lock", "tunnel.lock" })
    {
      var path = Path.Combine(carpeta, nombre);
      if (!File.Exists(path)) continue;
      var edad = DateTime.UtcNow - File.GetLastWriteTimeUtc(path);
      if (edad.TotalMinutes > 5)
        yield return path;
    }
    var gui = GestorInstalacionWireGuard.RutaBloqueoGuiLaunchPublica();
    if (File.Exists(gui))
    {
      var edad = DateTime.UtcNow - File.GetLastWriteTimeUtc(gui);
      if (edad.TotalMinutes > 5)
        yield return gui;
    }
  }

  private static async Task<List<string>> LeerUltimasLineasAsync(string ruta, int cantidad)
  {
    try
    {
      var lineas = await File.ReadAllLinesAsync(ruta);
      return lineas.Length <= cantidad ? lineas.ToList() : lineas.Skip(lineas.Length - cantidad).ToList();
    }
    catch { return []; }
  }

  /// <summary>
  /// Looks only at the last maxLineas lines and skips blank ones. A line is valid when it parses as
  /// JSON with TimestampUtc, Level, Category and Message. It is recent when that timestamp parses
  /// and, converted to UTC, falls within the last 15 minutes. Parse errors count as invalid, and a
  /// file read error returns all zeros.
  /// </summary>
  private static async Task<(int Validos, int Recientes, int Invalidos)> AnalizarLogForenseAsync(string ruta, int maxLineas)
  {
    try
    {
      var lineas = await File.ReadAllLinesAsync(ruta);
      if (lineas.Length == 0)
        return (0, 0, 0);

      var muestra = lineas.Length <= maxLineas ? lineas : lineas.Skip(lineas.Length - maxLineas).ToArray();
      var validos = 0;
      var recientes = 0;
      var invalidos = 0;
      var desde = DateTime.UtcNow.AddMinutes(-15);

      foreach (var linea in muestra)
      {
        if (string.IsNullOrWhiteSpace(linea)) continue;
        try
        {
          using var doc = System.Text.Json.JsonDocument.Parse(linea);
          var root = doc.RootElement;
          if (!root.TryGetProperty("TimestampUtc", out var tsProp)
            || !root.TryGetProperty("Level", out _)
            || !root.TryGetProperty("Category", out _)
            || !root.TryGetProperty("Message", out _))
          {
            invalidos++;
            continue;
          }

          validos++;
          if (DateTime.TryParse(tsProp.GetString(), out var ts) && ts.ToUniversalTime() >= desde)
            recientes++;
        }
        catch
        {
          invalidos++;
        }
      }

      return (validos, recientes, invalidos);
    }
    catch
    {
      return (0, 0, 0);
    }
  }
}
