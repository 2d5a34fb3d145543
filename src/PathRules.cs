namespace Zenronor.Patch.Core;

/// <summary>Relative '/'-separated paths of a release, and the rule that keeps them inside their folder.</summary>
public static class PathRules
{
    public static string ToRel(string root, string path) =>
        Path.GetRelativePath(root, path).Replace(Path.DirectorySeparatorChar, '/');

    /// <summary>The local path of <paramref name="rel"/> under root; an unsafe rel is refused.</summary>
    public static string ToLocal(string root, string rel) => IsSafe(rel)
        ? Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar))
        : throw new InvalidDataException($"unsafe path: '{rel}'");

    /// <summary>No empty, "." or ".." segment, not rooted, no backslash, colon or control character.</summary>
    public static bool IsSafe(string rel) =>
        rel.Length > 0 && !Path.IsPathRooted(rel) &&
        !rel.Any(c => c is '\\' or ':' || char.IsControl(c)) &&
        rel.Split('/').All(s => s is not ("" or "." or ".."));
}
