/*
 * Holds the outcome of a calendar format check: validity flag, error and warning messages, parsed
 * version and component names, with lists starting empty.
 */
using System.Collections.Generic;

namespace TorroZo.Services.Obelisk.CalDav;

public class FormatValidationResult
{
    public bool IsValid { get; set; }
    public List<string> Errors { get; set; } = new();
    public List<string> Warnings { get; set; } = new();
    public string ParsedVersion { get; set; }
    public List<string> SupportedComponents { get; set; } = new();
}
