using System;

namespace Agent.Core;

/// <summary>Extra work as proposed for a project.</summary>
public sealed record ExtraWorkProposal(
    string ProjectNumber,
    DateOnly From,
    DateOnly? Until,
    string Activity,
    string Description,
    string Source);

/// <summary>
/// Reports only whether the proposal was made; no reason is carried when it was not.
/// </summary>
public sealed record ExtraWorkProposalResult(bool Proposed);
