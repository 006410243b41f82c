/*
 * Tracks a time-limited administrator elevation. VincularConfig must run first, so that
 * IniciarSesion and ValidarClave check the code against that configuration through
 * GestorClaveAdmin.Validar. A successful login stores an expiry eight hours ahead in UTC.
 * EstaActiva compares that expiry with the clock on each read, so the session lapses without a
 * timer.
 */
using ZalraRa.Nucleo.Modelos;

namespace ZalraRa.Nucleo.Servicios
{
    /// <summary>Estado de elevación administrativa en el cliente (tray, pantallas de red).</summary>
    public class SesionAdministradorLocal
    {
        private static readonly TimeSpan DuracionSesion = TimeSpan.FromHours(8);

        private DateTime? _expiraEn;
        private ConfiguracionCliente? _config;

        public bool EstaActiva => _expiraEn.HasValue && DateTime.UtcNow < _expiraEn.Value;

        public void VincularConfig(ConfiguracionCliente config)
        {
            _config = config;
        }

        public bool IniciarSesion(string clave)
        {
            if (!GestorClaveAdmin.Validar(clave, _config))
                return false;
            // A failed attempt leaves any existing expiry untouched.
            _expiraEn = DateTime.UtcNow.Add(DuracionSesion);
            return true;
        }

        public bool ValidarClave(string clave)
        {
            return GestorClaveAdmin.Validar(clave, _config);
        }

        public void CerrarSesion()
        {
            _expiraEn = null;
        }

        /// <summary>Tras reinicio por actualización, restaura la sesión de administrador.</summary>
        public void RestaurarSesionPostActualizacion()
        {
            // Starts a new session without checking any code.
            _expiraEn = DateTime.UtcNow.Add(DuracionSesion);
        }

        public string TextoEstado()
        {
            if (!EstaActiva)
                return "Modo: solo lectura (requiere administrador)";
            var restante = _expiraEn!.Value - DateTime.UtcNow;
            // The cast truncates, so 7 h 59 min shows as 7 h, and the last hour shows 0 h.
            var horas = Math.Max(0, (int)restante.TotalHours);
            return $"Modo: administrador activo (~{horas} h restantes)";
        }
    }
}
