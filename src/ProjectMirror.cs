namespace Zenronor.Patch.Core;

/// <summary>Copies of the project under the state folder, for exports that run side by side or edit the project.</summary>
public static class ProjectMirror
{
    public static string PathOf(PublishConfig config, string name) => Path.Combine(config.State, "mirrors", name);

    /// <summary>Makes <paramref name="mirror"/> a copy of <paramref name="project"/>: new and changed files
    /// (size or last write time) are copied, what the project no longer has is deleted.</summary>
    public static void Sync(string project, string mirror)
    {
        Directory.CreateDirectory(mirror);
        foreach (var dir in Directory.GetDirectories(mirror, "*", SearchOption.AllDirectories))
            if (Directory.Exists(dir) && !Directory.Exists(Path.Combine(project, Path.GetRelativePath(mirror, dir))))
                Directory.Delete(dir, true);
        foreach (var file in Directory.GetFiles(mirror, "*", SearchOption.AllDirectories))
            if (!File.Exists(Path.Combine(project, Path.GetRelativePath(mirror, file))))
                File.Delete(file);
        foreach (var source in Directory.GetFiles(project, "*", SearchOption.AllDirectories))
        {
            var from = new FileInfo(source);
            var to = new FileInfo(Path.Combine(mirror, Path.GetRelativePath(project, source)));
            if (to.Exists && to.Length == from.Length && to.LastWriteTimeUtc == from.LastWriteTimeUtc)
                continue;
            Directory.CreateDirectory(to.DirectoryName!);
            File.Copy(source, to.FullName, true);
            File.SetLastWriteTimeUtc(to.FullName, from.LastWriteTimeUtc);
        }
    }
}
