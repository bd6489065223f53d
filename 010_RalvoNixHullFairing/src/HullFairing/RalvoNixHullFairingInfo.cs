/*
 * Registers the assembly with Grasshopper by supplying its display name, icon, description, fixed
 * identifier, author and version as read-only overrides.
 */
using System.Drawing;
using Grasshopper.Kernel;
using RalvoNix.Gh;

namespace RalvoNix.HullFairing;

public class RalvoNixHullFairingInfo : GH_AssemblyInfo {
    public override string Name => "RalvoNix.HullFairing";
    public override Bitmap? Icon => RalvoNixGhIcon.For("PlanFair");
    public override string? Description =>
        "Planing and displacement hull fairing (HullFair1, HullDisp, AddBD, BdTrim).";
    /// <summary>
    /// Grasshopper uses this Id to identify the assembly, so it must stay constant between builds.
    /// </summary>
    public override Guid Id => new("AC9E17A2-6781-4564-82C2-88B3C0AF85E6");
    public override string AuthorName => "RalvoNix";
    public override string AuthorContact => "";
    public override string Version => "1.0.0";
}
