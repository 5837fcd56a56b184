/*
 * Converts task phases between text and enum. Parsing trims, ignores case and maps null or unknown
 * text to PostDrive. Writing gives camelCase names, so parsing a written name returns the same
 * phase.
 */
using System;
using Cpq.Core.Adapters;

namespace Cpq.Core.GenerationTasks;

public static class TaskPhaseUtil
{
    public static TaskPhase Parse(string? s) => (s ?? "").Trim().ToLowerInvariant() switch
    {
        "precopy" => TaskPhase.PreCopy,
        "postcopy" => TaskPhase.PostCopy,
        "predrive" => TaskPhase.PreDrive,
        "postdrive" => TaskPhase.PostDrive,
        "preclose" => TaskPhase.PreClose,
        "postclose" => TaskPhase.PostClose,
        _ => TaskPhase.PostDrive,
    };

    public static string ToWire(TaskPhase p) => p switch
    {
        TaskPhase.PreCopy => "preCopy",
        TaskPhase.PostCopy => "postCopy",
        TaskPhase.PreDrive => "preDrive",
        TaskPhase.PostDrive => "postDrive",
        TaskPhase.PreClose => "preClose",
        TaskPhase.PostClose => "postClose",
        _ => "postDrive",
    };
}
