namespace GalriVo.Services;

/// <summary>Tells the open board that board.json was changed from outside the UI (the phone API).</summary>
public static class BoardOperations
{
    public static event Action? BoardChanged;

    internal static void NotifyBoardChanged() => BoardChanged?.Invoke();
}
