/*
 * Wraps one CursorInstruction for a card. Id and Title read through to it on every access.
 */
using GalriVo.Models;

namespace GalriVo.ViewModels;

/// <summary>Eine Karte der Skills-&-Rules-Seite.</summary>
public sealed class InstructionCardViewModel
{
    public InstructionCardViewModel(CursorInstruction instruction)
    {
        Instruction = instruction;
    }

    public CursorInstruction Instruction { get; }
    public string Id => Instruction.Id;
    public string Title => Instruction.Name;
}
