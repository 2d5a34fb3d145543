using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Zenronor.Patch.Core;

/// <summary>Content volumes du rendu par driver (PublishConfig.ShaderDrivers). Une .pck par driver sous content/shaders.<driver>,
/// regroupant les caches de shaders extraits des exports du jeu de base (game) et des contenus.</summary>
public static class ShaderVariants {
    public const string GamePack = "game";
    private const string ProjectFile = "project.godot";
    private const string CredentialsFile = ".godot/export_credentials.cfg"; // seul endroit où la cle de chiffrement figure en clair
    private const string KeyEnv = "ZENRONOR_SHADER_PCK_KEY";            // passe la cle au packeur sans jamais la mettre dans project.godot
    private const string PacksFile = "packs.json";                  // fingerprints par contenu, reutilisees tant qu'elles ne changent pas

    // packeur headless : chaque ligne "staging|out.pck" de la liste devient un pck, chiffre avec la cle si elle est fournie
    private const string PackScript = """
        extends SceneTree

        # Zenronor.Publish shader variants: each "staging|out.pck" line becomes a pck of the staging folder's files
        # under res://, encrypted with $ZENRONOR_SHADER_PCK_KEY when it is set.
        func _init() -> void:
        	var key := OS.get_environment("ZENRONOR_SHADER_PCK_KEY")
        	var lines := FileAccess.get_file_as_string(OS.get_cmdline_user_args()[0]).split("\n", false)
        	var ok := true
        	for line in lines:
        		var parts := line.strip_edges().split("|")
        		if parts.size() == 2:
        			ok = _pack(parts[0], parts[1], key) and ok
        	quit(0 if ok else 1)

        func _pack(dir: String, out: String, key: String) -> bool:
        	var files: Array[String] = []
        	_walk(dir, "", files)
        	files.sort()
        	var packer := PCKPacker.new()
        	if packer.pck_start(out, 32, key if key != "" else "0000000000000000000000000000000000000000000000000000000000000000", false) != OK:
        		printerr("cannot start ", out)
        		return false
        	for rel in files:
        		if packer.add_file("res://" + rel, dir.path_join(rel), key != "") != OK:
        			printerr("cannot add ", rel)
        			return false
        	return packer.flush(false) == OK

        func _walk(root: String, rel: String, out: Array[String]) -> void:
        	var d := DirAccess.open(root.path_join(rel) if rel != "" else root)
        	if d == null:
        		return
        	d.include_hidden = true
        	for f in d.get_files():
        		out.append(rel.path_join(f) if rel != "" else f)
        	for sub in d.get_directories():
        		_walk(root, rel.path_join(sub) if rel != "" else sub, out)
        """;

    /// <summary>Nom du pack d'un driver : "shaders.vulkan".</summary>
    public static string PackName(string driver) => "shaders." + driver;

    /// <summary>Chemin du pack production du driver.</summary>
    public static string PackPath(PublishConfig c, string driver) =>
        Path.Combine(c.ExportDir, "content", PackName(driver) + PackExtension(c));

    public static string PackExtension(PublishConfig c) => c.PackExtension;

    /// <summary>Caches extraits du driver.</summary>
    public static string CacheDir(PublishConfig c, string driver) => Path.Combine(c.State, "shaders-" + driver);

    /// <summary>Drivers demandes par la configuration, normalises.</summary>
    public static IEnumerable<string> Drivers(PublishConfig c) =>
        c.ShaderDrivers.Select(d => d.Trim().ToLowerInvariant()).Where(d => d.Length > 0).Distinct();

    /// <summary>Garde : ne retient d'un pck que les caches de shaders du driver (.godot/shader_cache/*.<driver>.cache).</summary>
    public static bool IsBakedShader(string path, string driver) =>
        path.StartsWith(".godot/shader_cache/", StringComparison.Ordinal) &&
        path.EndsWith("." + driver + ".cache", StringComparison.Ordinal);

    /// <summary>
    /// Drivers are built one after another on a single background task. Keys are pack names,
    /// compared case-insensitively. A driver with no shaders gets no entry.
    /// </summary>
    public static Task<Dictionary<string, ContentPackRecord>> Start(
        PublishConfig c, IReadOnlyDictionary<string, string> fingerprints, IReadOnlyDictionary<string, ContentPackRecord> previous,
        ContentExportOptions options, Action<string> log, Action<ExportCommand> runner, Func<ExportCommand, int>? packer = null) {
        var drivers = Drivers(c).ToList();
        // No drivers means no task and no directory is touched.
        if (drivers.Count == 0)
            return Task.FromResult(new Dictionary<string, ContentPackRecord>(StringComparer.OrdinalIgnoreCase));
        packer ??= cmd => RunProcess(cmd, log);
        return Task.Run(() => {
            var records = new Dictionary<string, ContentPackRecord>(StringComparer.OrdinalIgnoreCase);
            foreach (var driver in drivers)
                if (Build(c, driver, fingerprints, previous, options, log, runner, packer) is { } r)
                    records[PackName(driver)] = r;
            return records;
        });
    }

    /// <summary>Un driver : export headless avec son driver force, extraction des shaders puis packeur.
    /// S'il n'en sort aucun shader, le pck du driver est retire.</summary>
    private static ContentPackRecord? Build(
        PublishConfig c, string driver, IReadOnlyDictionary<string, string> fingerprints, IReadOnlyDictionary<string, ContentPackRecord> previous,
        ContentExportOptions options, Action<string> log, Action<ExportCommand> runner, Func<ExportCommand, int> packer) {
        void driverLog(string m) => log("[" + driver + "] " + m);
        var clock = Stopwatch.StartNew();
        var cache = CacheDir(c, driver);
        Directory.CreateDirectory(cache);

        // known : fingerprint de chaque fragment par son nom, "" pour le pack de base : persistée entre les lancements,
        // c'est ce qui décide de réexporter un fragment dont la fingerprint a changé
        var knownPath = Path.Combine(cache, PacksFile);
        // With no file, every content is re-exported. A JSON null also yields an empty map.
        var known = !File.Exists(knownPath)
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(knownPath)) ?? new();

        // The game pack is re-exported on every run. A content is exported only when forced, new,
        // changed, or its extracted folder is gone.
        var jobs = new List<(string key, string preset)> { (GamePack, c.Preset) };
        foreach (var (content, contentFingerprint) in fingerprints)
            if (options.Forced(content) || !known.TryGetValue(content, out var prior) || prior != contentFingerprint ||
                !Directory.Exists(Path.Combine(cache, content)))
                jobs.Add((content, "content-" + content));
        // Pruning runs only when fingerprints is non-empty. With an empty map, previously cached
        // contents stay in the union.
        if (fingerprints.Count > 0)
            foreach (var key in known.Keys.Where(k => k != GamePack && !fingerprints.ContainsKey(k)).ToList()) {
                known.Remove(key);
                if (Directory.Exists(Path.Combine(cache, key)))
                    Directory.Delete(Path.Combine(cache, key), true);
            }

        // Cleared so a pck left by an earlier run is never taken as this export's output.
        var tmp = Path.Combine(c.State, "tmp", "shaders-" + driver);
        if (Directory.Exists(tmp))
            Directory.Delete(tmp, true);
        Directory.CreateDirectory(tmp);

        // une copie miroir du projet par export parallele : la premiere sous le nom du driver, les suivantes suffixees de leur numero
        var queue = new ConcurrentQueue<(string, string)>(jobs);
        // Examples: ExportWorkers 4 with 2 jobs gives 2, ExportWorkers 0 gives 1, and 20 workers
        // with 12 jobs gives 8.
        var workers = Math.Clamp(Math.Min(c.ExportWorkers, jobs.Count), 1, 8);
        driverLog($"exporting {string.Join(", ", jobs.Select(t => t.key))} with {workers} cop{(workers == 1 ? "y" : "ies")}");
        Task.WaitAll(Enumerable.Range(1, workers).Select(i => Task.Run(() => {
            // The first copy is named after the driver, e.g. "vulkan", and later ones "vulkan-2",
            // "vulkan-3".
            var sandbox = ProjectMirror.PathOf(c, i == 1 ? driver : $"{driver}-{i}");
            ProjectMirror.Sync(c.Project, sandbox);
            // Must follow Sync, which would otherwise bring back the project's own driver and
            // encryption settings.
            Switch(sandbox, driver);
            while (queue.TryDequeue(out var job)) {
                var (content, preset) = job;
                var pckOut = Path.Combine(tmp, content + ".pck");
                runner(new ExportCommand(c.Godot, ["--rendering-driver", driver, "--path", sandbox, "--export-pack", preset, pckOut], pckOut));
                if (!File.Exists(pckOut))
                    throw new InvalidOperationException("Godot export produced no " + pckOut);
                var dest = Path.Combine(cache, content);
                // Cleared so shaders absent from the new export do not linger.
                if (Directory.Exists(dest))
                    Directory.Delete(dest, true);
                var count = GodotPck.Extract(pckOut, p => IsBakedShader(p, driver), dest);
                if (File.Exists(pckOut))
                    File.Delete(pckOut);
                // known is shared by all workers and Dictionary is not thread-safe. The game entry
                // is stored as "" because it has no fingerprint.
                lock (known)
                    known[content] = content == GamePack ? "" : fingerprints[content];
                driverLog($"{content}: {count} baked shaders");
            }
        })).ToArray());

        // Written only after every export returned. If one throws, WaitAll rethrows, the file
        // keeps its previous state, and any content whose folder was already deleted is
        // re-exported next run because its folder is missing.
        File.WriteAllText(knownPath, JsonSerializer.Serialize(known));

        // union dans l'ordre des fragments, le premier gagne sur les doublons s'il y en a
        var tree = Path.Combine(tmp, "union");
        // Ordinal sorting makes the fingerprint independent of filesystem enumeration order.
        var union = new SortedDictionary<string, string>(StringComparer.Ordinal);
        // Only subfolders are read, so packs.json at the cache root never enters the pack. Folders
        // go in ordinal name order, so on a duplicate path the earliest-named folder wins.
        foreach (var dir in Directory.GetDirectories(cache).OrderBy(d => d, StringComparer.Ordinal))
            foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) {
                // Keys use '/' on every OS so the fingerprint does not depend on the platform.
                var rel = Path.GetRelativePath(dir, file).Replace('\\', '/');
                if (union.ContainsKey(rel))
                    continue;
                var target = Path.Combine(tree, rel.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                File.Copy(file, target);
                union[rel] = Hashing.Sha256File(file);
            }

        var pck = PackPath(c, driver);
        // un pck du driver laisse sous une autre extension (chiffrement bascule) est retire
        foreach (var extra in Directory.GetFiles(Path.Combine(c.ExportDir, "content"), "*." + driver + ".*"))
            if (!string.Equals(extra, pck, StringComparison.OrdinalIgnoreCase))
                File.Delete(extra);
        // Without shaders, the driver has no pck and no record.
        if (union.Count == 0) {
            if (File.Exists(pck))
                File.Delete(pck);
            Directory.Delete(tmp, true);
            driverLog("no baked shaders");
            return null;
        }

        // Hashes "shader-pack/1 <driver>\n" followed by one "path sha\n" line per file in ordinal
        // path order. For example, a single vulkan file a with hash h hashes "shader-pack/1
        // vulkan\na h\n". The driver is in the prefix, so identical trees under two drivers still
        // differ. Only the clear files count, not the key or the extension.
        var fingerprint = Hashing.Sha256(Encoding.UTF8.GetBytes(
            $"shader-pack/1 {driver}\n" + string.Concat(union.Select(kv => kv.Key + " " + kv.Value + "\n"))));
        ContentPackRecord record;
        // Reuse needs both the same fingerprint and a byte-identical file restored at pck.
        // Otherwise the pack is rebuilt.
        if (previous.TryGetValue(PackName(driver), out var prev) && prev.Fingerprint == fingerprint && Restore(c, prev, pck)) {
            record = prev;
            driverLog($"{union.Count} shaders, unchanged: reusing content/{Path.GetFileName(pck)}");
        }
        else {
            // Deleted first so the existence check afterwards proves this packer run wrote the
            // file.
            if (File.Exists(pck))
                File.Delete(pck);
            Pack(c, tmp, tree + "|" + pck + "\n", packer);
            if (!File.Exists(pck))
                throw new InvalidOperationException("packing produced no " + pck);
            record = new ContentPackRecord(fingerprint, Hashing.Sha256File(pck), new FileInfo(pck).Length, union.Count);
            driverLog($"{union.Count} shaders packed into content/{Path.GetFileName(pck)} ({record.Size / 1048576.0:F1} MB)");
        }
        Directory.Delete(tmp, true);
        driverLog($"done in {clock.Elapsed.TotalMinutes:F1} min");
        return record;
    }

    /// <summary>Projet du miroir : driver Windows force et chiffrement des exports coupe (encrypt_pck, encrypt_directory)
    /// pour que les caches extraits du pck se lisent en clair.</summary>
    public static void Switch(string copy, string driver) {
        var project = Path.Combine(copy, ProjectFile);
        var text = File.ReadAllText(project);
        // Multiline anchors match an existing setting at line start. Without one, the setting goes
        // under the first [rendering] header, LF or CRLF. With neither, the file is left as is.
        var rule = new Regex(@"^rendering_device/driver\.windows=""[^""\r\n]*""", RegexOptions.Multiline);
        var setting = "rendering_device/driver.windows=\"" + driver + "\"";
        text = rule.IsMatch(text)
            ? rule.Replace(text, setting)
            : new Regex(@"^\[rendering\]\r?$", RegexOptions.Multiline).Replace(text, "[rendering]\n\n" + setting, 1);
        File.WriteAllText(project, text);
        var presets = Path.Combine(copy, "export_presets.cfg");
        File.WriteAllText(presets, File.ReadAllText(presets).Replace("encrypt_pck=true", "encrypt_pck=false").Replace("encrypt_directory=true", "encrypt_directory=false"));
    }

    /// <summary>Lance le packeur headless dans un projet minimal sur la liste donnee, la cle de chiffrement passant par l'environnement.</summary>
    private static void Pack(PublishConfig c, string tmp, string list, Func<ExportCommand, int> packer) {
        var packerDir = Path.Combine(tmp, "packer");
        Directory.CreateDirectory(packerDir);
        // A minimal project file is enough for Godot to accept --path.
        File.WriteAllText(Path.Combine(packerDir, ProjectFile), "config_version=5\n");
        File.WriteAllText(Path.Combine(packerDir, "pack.gd"), PackScript);
        var listFile = Path.Combine(packerDir, "list.txt");
        File.WriteAllText(listFile, list);
        // Arguments after "--" reach the script via OS.get_cmdline_user_args, and the list file is
        // index 0.
        var cmd = new ExportCommand(c.Godot, ["--headless", "--path", packerDir, "--script", "res://pack.gd", "--", listFile], listFile);
        // Set process-wide so the child inherits it, and cleared in finally even when packing
        // fails.
        Environment.SetEnvironmentVariable(KeyEnv, EncryptionKey(c.Project));
        try {
            if (packer(cmd) != 0)
                throw new InvalidOperationException("packing the shader variants failed");
        }
        finally { Environment.SetEnvironmentVariable(KeyEnv, null); }
    }

    /// <summary>Cle de chiffrement des exports, lue dans export_credentials.cfg du projet ; le packeur chiffre le pck des variantes
    /// avec. Vide si le fichier ou la cle manquent.</summary>
    public static string EncryptionKey(string project) {
        var creds = Path.Combine(project, CredentialsFile.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(creds))
            return "";
        // Only exactly 64 hex digits are accepted. Any other value yields "".
        var match = Regex.Match(File.ReadAllText(creds), @"script_encryption_key=""([0-9a-fA-F]{64})""");
        return match.Success ? match.Groups[1].Value : "";
    }

    /// <summary>Reprise d'une pck verifiee par sha, sinon re-copie du blob du depot s'il est intact.
    /// Les fichiers vont par '.tmp' + rename : un cancel en pleine ecriture ne laisse jamais de pck tronquee sous son nom.</summary>
    private static bool Restore(PublishConfig c, ContentPackRecord rec, string target) {
        // Size is compared first so a mismatching file is not hashed.
        if (File.Exists(target) && new FileInfo(target).Length == rec.Size && Hashing.Sha256File(target) == rec.Sha256)
            return true;
        var blob = PathRules.ToLocal(c.Out, Hashing.BlobPath(rec.Sha256));
        if (!File.Exists(blob) || new FileInfo(blob).Length != rec.Size || Hashing.Sha256File(blob) != rec.Sha256)
            return false;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        // Copy to '.tmp' then rename, so the target name only ever holds a complete file.
        File.Copy(blob, target + ".tmp", true);
        File.Move(target + ".tmp", target, true);
        return true;
    }

    /// <summary>
    /// Output is not redirected. Only the exit code is returned.
    /// </summary>
    private static int RunProcess(ExportCommand cmd, Action<string> log) {
        log("> " + cmd.Exe + " " + string.Join(' ', cmd.Args));
        var psi = new ProcessStartInfo(cmd.Exe) {
            UseShellExecute = false
        };
        foreach (var arg in cmd.Args)
            psi.ArgumentList.Add(arg);
        using var proc = Process.Start(psi) ?? throw new InvalidOperationException("cannot start Godot");
        proc.WaitForExit();
        return proc.ExitCode;
    }
}
