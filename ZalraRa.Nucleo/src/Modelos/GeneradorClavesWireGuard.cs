/*
 * Creates WireGuard key pairs and derives public keys, returning both keys as Base64. The private
 * key is 32 random bytes, clamped in place. The public key comes from piping the Base64 private
 * key into "wg.exe pubkey" through AyudaProcesoSilencioso and decoding its trimmed output.
 * GenerarPar throws when wg.exe is absent or gives no output, while IntentarDerivarPublica turns
 * every failure into false.
 */
using System.IO;
using System.Security.Cryptography;
using ZalraRa.Nucleo.Servicios;

namespace ZalraRa.Nucleo.Modelos
{
    public static class GeneradorClavesWireGuard
    {
        public static (string Privada, string Publica) GenerarPar()
        {
            var privada = new byte[32];
            RandomNumberGenerator.Fill(privada);
            // X25519 clamping: 248 clears the low three bits of the first byte, 127 clears the top
            // bit of the last byte, and 64 sets the bit below it.
            privada[0] &= 248;
            privada[31] &= 127;
            privada[31] |= 64;

            var publica = ClavePublicaDesdePrivada(privada);

            return (Convert.ToBase64String(privada), Convert.ToBase64String(publica));
        }

        private static byte[] ClavePublicaDesdePrivada(byte[] privada)
        {
            const string wgExe = @"C:\Program Files\WireGuard\wg.exe";
            if (File.Exists(wgExe))
            {
                var resultado = AyudaProcesoSilencioso.EjecutarConEntrada(wgExe, "pubkey", Convert.ToBase64String(privada));
                if (resultado.Exito && resultado.StdOut.Trim().Length > 0)
                    return Convert.FromBase64String(resultado.StdOut.Trim());
            }

            // This is reached both when wg.exe is missing and when it fails or prints only
            // whitespace.
            throw new InvalidOperationException("wg.exe requerido para generar claves públicas.");
        }

        public static bool IntentarDerivarPublica(string? clavePrivadaBase64, out string clavePublicaBase64)
        {
            clavePublicaBase64 = string.Empty;
            if (string.IsNullOrWhiteSpace(clavePrivadaBase64))
                return false;

            try
            {
                // The key is passed to wg.exe as given, without clamping. Malformed Base64 throws
                // FormatException, which the catch turns into false.
                var pub = ClavePublicaDesdePrivada(Convert.FromBase64String(clavePrivadaBase64.Trim()));
                clavePublicaBase64 = Convert.ToBase64String(pub);
                return !string.IsNullOrWhiteSpace(clavePublicaBase64);
            }
            catch
            {
                return false;
            }
        }
    }
}
