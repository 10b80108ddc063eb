/*
 * Provides a hash that gives the same string id on every run, plus helpers that load and save JSON
 * files with shared serializer options. Both JSON helpers log failures and swallow them, so
 * callers get a default value or a silently skipped write instead of an exception.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldaRex.Core;

/// <summary>FNV-1a hash for derived ids, stable across runs unlike string.GetHashCode.</summary>
public static class StableHash
{
    public static string Of(string s)
    {
        // These are the standard 32-bit FNV offset basis and prime. Each UTF-16 char is mixed in,
        // and the uint multiply wraps around.
        uint hash = 2166136261;
        foreach (var c in s) { hash ^= c; hash *= 16777619; }
        return hash.ToString();
    }
}

public static class Json
{
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
    };

    public static T? Read<T>(string path)
    {
        try
        {
            // A missing file returns default without writing a log line.
            if (!File.Exists(path)) return default;
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), Options);
        }
        catch (Exception e)
        {
            Diagnostics.Log("JSON", $"cannot read {Path.GetFileName(path)}: {e.Message}");
            return default;
        }
    }

    public static void Write<T>(string path, T value)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Writing to a temporary file and then moving it over the target means a failed write
            // leaves the previous file whole.
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
            File.Move(tmp, path, true);
        }
        catch (Exception e)
        {
            Diagnostics.Log("JSON", $"cannot write {Path.GetFileName(path)}: {e.Message}");
        }
    }
}
