/*
 * Carries a project's id with its optional last edit time and file.
 */
using GalriVo.Models;

namespace GalriVo.Services;

public sealed record ProjectLastEditedResult(
    string ProjectId,
    DateTime? LastEditedUtc,
    string? LastEditedFile);
