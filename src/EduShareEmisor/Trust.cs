using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace EduShareEmisor;

/// <summary>
/// Las pizarras conocidas: la huella de su certificado y su nombre, una por línea
/// («huella nombre») en un archivo de la carpeta de datos del usuario.
/// </summary>
internal static class Trust
{
    private static readonly string FilePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EduShareEmisor", "pizarras.txt");
    private static readonly object Gate = new();

    /// <summary>SHA-256 del certificado, en hexadecimal.</summary>
    public static string Fingerprint(X509Certificate certificate)
    {
        using var sha = SHA256.Create();
        return BitConverter.ToString(sha.ComputeHash(certificate.GetRawCertData())).Replace("-", "");
    }

    /// <summary>La huella guardada para ese nombre, o null.</summary>
    public static string? ByName(string name) => Read().FirstOrDefault(e => e.Name == name).Key;

    /// <summary>El nombre guardado con esa huella, o null.</summary>
    public static string? ByKey(string key) => Read().FirstOrDefault(e => e.Key == key).Name;

    /// <summary>Guarda la huella de ese nombre; la que tuviera antes se reemplaza.</summary>
    public static void Remember(string key, string name)
    {
        lock (Gate)
        {
            var lines = Read().Where(e => e.Name != name).Select(e => e.Key + " " + e.Name).Append(key + " " + name);
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllLines(FilePath, lines);
        }
    }

    private static List<(string Key, string Name)> Read()
    {
        lock (Gate)
        {
            if (!File.Exists(FilePath))
            {
                return [];
            }
            // El nombre puede tener espacios: todo lo que sigue a la huella es el nombre.
            return File.ReadAllLines(FilePath).Select(l => l.Split(' ', 2)).Where(p => p.Length == 2)
                .Select(p => (p[0], p[1])).ToList();
        }
    }
}
