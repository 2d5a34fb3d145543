// What the publishing tool does with the library: export the Godot project, build a signed release, upload it.
// dotnet run --project examples/Publish -- [zenronor-publish.json] [notes] [--rebase] [--force-content [a,b]]
// Paths in the settings file are relative to its folder; R2 credentials come from R2_ACCESS_KEY_ID and R2_SECRET_ACCESS_KEY.
using System.Text.Json;
using Zenronor.Patch.Core;

var file = Path.GetFullPath(args.Length > 0 && !args[0].StartsWith("--") ? args[0] : "zenronor-publish.json");
Environment.CurrentDirectory = Path.GetDirectoryName(file)!;
var json = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
var settings = JsonDocument.Parse(File.ReadAllBytes(file)).RootElement;
var config = settings.Deserialize<PublishConfig>(json)!;

GodotExport.Run(config, true, Console.WriteLine, ContentExportOptions.FromArgs(args));

var notes = args.Length > 1 && !args[1].StartsWith("--") ? args[1] : "";
var result = new ReleaseBuilder(config, Console.WriteLine).Build(notes, args.Contains("--rebase"));

var r2 = settings.GetProperty("r2");
var plan = R2Uploader.PlanPublish(r2.Deserialize<UploadConfig>(json)!, config.Out, result.Uploads);
Console.WriteLine(R2Uploader.Describe(plan));
using var http = new HttpClient();
var client = new R2Client(http, new Uri(r2.GetProperty("endpoint").GetString()!), r2.GetProperty("bucket").GetString()!,
    new R2Credentials(Environment.GetEnvironmentVariable("R2_ACCESS_KEY_ID") ?? "", Environment.GetEnvironmentVariable("R2_SECRET_ACCESS_KEY") ?? ""));
var summary = await R2Uploader.RunAsync(plan, client, 4, Console.WriteLine);
Console.WriteLine($"release {result.Manifest.Release}: {summary.Uploaded} uploaded, {summary.Skipped} already in the bucket, {summary.Bytes} bytes" +
                  (result.DeltaPack is null ? "" : ", delta pack " + result.DeltaPack));
