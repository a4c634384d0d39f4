using System.Text.Json;

namespace PelreRia.Infoclinica.Launcher;

public static class Tools
{
    public static T ReadJson<T>(string path)
    {
        return JsonSerializer.Deserialize<T>(File.ReadAllText(path))
               ?? throw new InvalidDataException("Файл не содержит данных: " + path);
    }

    /// <summary>
    /// Joins a relative path onto root. A result outside root, such as "../x" or an absolute
    /// path, is refused, so a feed or a setting can't reach files beyond the folder.
    /// </summary>
    public static string SafeJoin(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var path = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (Path.IsPathRooted(relative) || !path.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Путь «" + relative + "» выходит за пределы каталога " + root + ".");
        return path;
    }
}
