// Replaces the maker's shared library Alvolio (MoaIni): reads moas.ini beside the program.
namespace Alvolio;

public static class MoaIni
{
    /// <summary>
    /// [section] key=value; an empty or missing value gives the default. The file is read on every
    /// call, so a changed ini takes effect at once.
    /// </summary>
    public static string Get(string section, string key, string defaultValue)
    {
        string path = Path.Combine(AppContext.BaseDirectory, "moas.ini");
        if (!File.Exists(path)) return defaultValue;
        string current = "";
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']')) { current = line[1..^1].Trim(); continue; }
            int eq = line.IndexOf('=');
            if (eq > 0 && current.Equals(section, StringComparison.OrdinalIgnoreCase)
                && line[..eq].Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                string value = line[(eq + 1)..].Trim();
                return value.Length > 0 ? value : defaultValue;
            }
        }
        return defaultValue;
    }
}
