# Stand-in for the evaluation script of the user's lorbero-rag toolkit, which cannot be had here.
# Like the real one it builds the task's project (dotnet build of the first solution or project
# file in the project folder; a folder without one has nothing to build) and prints its verdict as
# one JSON line. The real security jury is a language model; this stand-in's jury approves a task
# that holds a result and rejects one without, at every security level.
param(
    [Parameter(Mandatory)][string]$TaskId,
    [string]$SecurityLevel = 'medium',
    [Parameter(Mandatory)][string]$BoardRoot
)
$ErrorActionPreference = 'Stop'

$board = Get-Content -Raw -LiteralPath (Join-Path $BoardRoot 'board.json') | ConvertFrom-Json
$task = $board.tasks | Where-Object { $_.id -eq $TaskId } | Select-Object -First 1
if (-not $task) { [Console]::Error.WriteLine("Task $TaskId steht nicht im Board."); exit 2 }

$project = $board.projects | Where-Object { $_.id -eq $task.project } | Select-Object -First 1
$folder = if ($project.folderPath -and (Test-Path -LiteralPath $project.folderPath)) { $project.folderPath } else { $BoardRoot }
$buildFile = @(Get-ChildItem -LiteralPath $folder -File -Filter *.sln) + @(Get-ChildItem -LiteralPath $folder -File -Filter *.csproj) |
    Select-Object -First 1
$buildOk = $true
if ($buildFile) {
    dotnet build $buildFile.FullName --nologo -v q | Out-Null
    $buildOk = $LASTEXITCODE -eq 0
}

$approved = -not [string]::IsNullOrWhiteSpace($task.result)
[pscustomobject]@{
    buildOk      = $buildOk
    juryApproved = $approved
    juryRisk     = if ($approved) { 'low' } else { 'unknown' }
    jurySummary  = if ($approved) { "Ergebnis liegt vor (Stufe $SecurityLevel)." } else { 'Kein Ergebnis im Board — nichts zu prüfen.' }
} | ConvertTo-Json -Compress
