/*
 * Saves and loads an object as JSON text; Write creates the folder first and indents, and Read
 * throws on a missing file or malformed JSON.
 */
using System.IO;
using System.Text.Json;

namespace ChatCommands;

public static class PlusFiles
{
    public static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path));

    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
    }
}
