using System;
using System.Collections.Generic;
using System.Linq;
using Cpq.Core.Capture;

namespace Cpq.Core.Generate
{
    public enum PreflightSeverity
    {
        Warning = 0,
        Error = 1,
    }

    public sealed class PreflightIssue
    {
        public PreflightSeverity Severity { get; set; }
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
        public string? NodeId { get; set; }
        public string? BindingId { get; set; }
    }

    public sealed class PreflightResult
    {
        public bool CanRun { get; set; }
        public List<PreflightIssue> Issues { get; set; } = new();
        public PlanResult? Plan { get; set; }
        public int ErrorCount => Issues.Count(i => i.Severity == PreflightSeverity.Error);
        public int WarningCount => Issues.Count(i => i.Severity == PreflightSeverity.Warning);
    }

    /// <summary>Pre-run validation before debug Apply (plan + bindings vs capture).</summary>
    public sealed class PreflightInput
    {
        public CaptureGraph Capture { get; set; } = null!;
        public BindingMap Bindings { get; set; } = null!;
        public IReadOnlyList<Cpq.Core.Capture.ProjectEntityRef>? Entities { get; set; }
        public PlanRequest? PlanRequest { get; set; }
        public bool FailOnBrokenBindings { get; set; } = true;
        public bool RequireMasterPath { get; set; } = true;
        public bool RequireMasterOnDisk { get; set; }
    }
}
