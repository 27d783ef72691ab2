/*
 * Turns a ProvisioningResult into a readable text summary and a JSON copy, writes both into one
 * folder, and returns their paths. Both files share a base name built from the router's name or
 * model and a local timestamp. They are written as UTF-8 without a byte-order mark.
 */
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using GarroTra.Core.Models;

namespace GarroTra.Core.Services;

/// <summary>
/// Writes the final report of a run as TXT and JSON under Documents\GarroTra\Reports. Commands are
/// left out, so no secret reaches the files.
/// </summary>
public sealed class ReportService
{
    public (string TextPath, string JsonPath) Save(ProvisioningResult result)
    {
        // DoNotVerify returns the Documents path even when that folder doesn't exist yet.
        // CreateDirectory then builds the whole path and does nothing if it already exists.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments, Environment.SpecialFolderOption.DoNotVerify), "GarroTra", "Reports");
        Directory.CreateDirectory(root);
        // The device label is the device name, else the model, and empty without a final state, in
        // which case the file name uses router.
        var device = result.FinalState is { } s ? (s.DeviceName.Length > 0 ? s.DeviceName : s.Model) : string.Empty;
        // Millisecond precision in the local time keeps reports saved within the same second from
        // overwriting each other.
        var name = Util.SafeFilePart(device.Length > 0 ? device : "router") + $"_{DateTime.Now:yyyyMMdd_HHmmss_fff}_report";
        // Cancelled is tested before Success, so a stopped run is never reported as successful.
        var status = result.Cancelled ? "остановлен пользователем" : result.Success ? "успешно" : "с ошибками";

        var text = new StringBuilder();
        text.AppendLine("Отчёт GarroTra " + AppVersion.DisplayVersion);
        // A non-empty device label can only come from a present FinalState, which is why the
        // null-forgiving access holds.
        if (device.Length > 0) text.AppendLine($"Роутер: {device} ({result.FinalState!.Model}, QuatanoOS {result.FinalState.QuatanoOsVersion})");
        text.AppendLine($"Начало: {result.StartedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}; окончание: {result.FinishedUtc.ToLocalTime():yyyy-MM-dd HH:mm:ss}; длительность: {result.FinishedUtc - result.StartedUtc:hh\\:mm\\:ss}");
        text.AppendLine("Итог: " + status);
        if (result.BackupPath.Length > 0) text.AppendLine("Резервная копия: " + result.BackupPath);
        text.AppendLine();
        foreach (var step in result.Steps)
            text.AppendLine($"[{step.Status}] {step.Title} ({step.Duration:hh\\:mm\\:ss}): {step.Result}");
        if (result.Errors.Count > 0)
        {
            text.AppendLine();
            text.AppendLine("Ошибки:");
            foreach (var error in result.Errors) text.AppendLine("- " + error);
        }

        var json = new
        {
            started_utc = result.StartedUtc, finished_utc = result.FinishedUtc, status, result.Success, result.Cancelled,
            router = device, model = result.FinalState?.Model, version = result.FinalState?.QuatanoOsVersion, backup = result.BackupPath,
            steps = result.Steps.Select(x => new { x.Id, x.Title, status = x.Status.ToString(), x.Result, duration_seconds = Math.Round(x.Duration.TotalSeconds, 1) }),
            errors = result.Errors
        };
        var textPath = Path.Combine(root, name + ".txt");
        var jsonPath = Path.Combine(root, name + ".json");
        File.WriteAllText(textPath, text.ToString(), new UTF8Encoding(false));
        File.WriteAllText(jsonPath, JsonSerializer.Serialize(json, new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }), new UTF8Encoding(false));
        return (textPath, jsonPath);
    }
}
