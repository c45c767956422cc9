/*
 * Records holding preset-load gating results: each role's issues and worst issue kind, plus an
 * overall apply flag.
 */
using DantePreset.Core.Models;

namespace DantePreset.Core.Services;

/// <summary>
/// 読み込み適用ゲーティングの結果（ロール単位）。
/// </summary>
public sealed record RoleGatingResult(
    RoleAssignment Assignment,
    IReadOnlyList<IssueItem> Issues,
    IssueKind WorstIssueKind);

/// <summary>
/// Collects the per-role results; CanApply is passed in, not computed here from Roles.
/// </summary>
public sealed record PresetLoadGatingResult(
    IReadOnlyList<RoleGatingResult> Roles,
    bool CanApply);
