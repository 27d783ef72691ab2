/*
 * Holds a provisioning run before and after execution: the discovered starting state, the chosen
 * options, the ordered steps with their commands, and the result with per-step status, errors,
 * report paths and the final state read back. Each step carries a display-safe and a real form of
 * every command.
 */
namespace GarroTra.Core.Models;

public sealed class ProvisioningPlan
{
    public RouterInfo InitialState { get; set; } = new();
    public ProvisioningOptions Options { get; set; } = new();
    public List<PlanStep> Steps { get; set; } = [];
    /// <summary>
    /// Empty list by default, never null.
    /// </summary>
    public List<string> Warnings { get; set; } = [];
}

public sealed class PlanStep
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public bool Dangerous { get; set; }
    public List<PlanCommand> Commands { get; set; } = [];
    public PlanStepStatus Status { get; set; }
    public string Result { get; set; } = string.Empty;
    public TimeSpan Duration { get; set; }
}

/// <summary>
/// UnsafeCommand is what runs; SafeCommand has the secrets masked for display and logs.
/// </summary>
public sealed class PlanCommand
{
    /// <summary>
    /// Defaults to "Web/RCI" unless a command names another transport.
    /// </summary>
    public string Transport { get; set; } = "Web/RCI";
    public string SafeCommand { get; set; } = string.Empty;
    /// <summary>
    /// Holds secrets in clear text; SafeCommand is the form to show or log.
    /// </summary>
    public string UnsafeCommand { get; set; } = string.Empty;
    public bool RequiresHardwareVerification { get; set; }
}

public sealed class ProvisioningResult
{
    public DateTime StartedUtc { get; set; }
    public DateTime FinishedUtc { get; set; }
    public List<PlanStep> Steps { get; set; } = [];
    public List<string> Errors { get; set; } = [];
    public string BackupPath { get; set; } = string.Empty;
    public string TextReportPath { get; set; } = string.Empty;
    public string JsonReportPath { get; set; } = string.Empty;
    public RouterInfo? FinalState { get; set; }
    public bool Success { get; set; }
    public bool Cancelled { get; set; }
}
