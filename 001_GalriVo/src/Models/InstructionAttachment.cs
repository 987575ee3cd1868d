/*
 * Enums for an instruction's kind and general or project scope.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace GalriVo.Models;

public enum InstructionKind
{
    CursorRule,
    UserRulesDocument,
    HookConfig
}

public enum InstructionScope
{
    General,
    Project
}
