# STAND-IN for Compile-Prompt.ps1 of the user's own lorbero-rag toolkit (intent detection, RAG
# search and a local LLM review), which cannot be had here. It searches nothing and reviews
# nothing: it lays the given input out as a compiled prompt and writes the two files that
# GalriVo's PromptCompilerService reads back, the Markdown at -OutputPath and its metadata
# beside it (.json). Installed as ~/.cursor/global-knowledge/scripts/lorbero-rag/Compile-Prompt.ps1.
param(
    [Parameter(Mandatory)] [string] $InputFile,
    [string] $SecurityLevel = 'medium',
    [Parameter(Mandatory)] [string] $OutputPath
)
$ErrorActionPreference = 'Stop'
$watch = [Diagnostics.Stopwatch]::StartNew()

$text = ([IO.File]::ReadAllText($InputFile)).Trim()
if (-not $text) {
    [Console]::Error.WriteLine('Keine Eingabe zum Kompilieren.')
    exit 2
}
$label = @{ light = 'Leicht'; medium = 'Mittel'; maximum = 'Maximal' }[$SecurityLevel]
if (-not $label) {
    [Console]::Error.WriteLine("Unbekannte Sicherheitsstufe: $SecurityLevel")
    exit 2
}

$markdown = @"
# Kompilierter Prompt

## Aufgabe

$text

## Rahmen

- Sicherheitsstufe: $label
- Kein RAG-Kontext (ohne Wissensbasis kompiliert).
"@
[IO.File]::WriteAllText($OutputPath, $markdown)

$meta = [ordered]@{
    rawTokens      = [int][math]::Ceiling($text.Length / 4)
    compiledTokens = [int][math]::Ceiling($markdown.Length / 4)
    ragUsed        = $false
    hitCount       = 0
    intentSource   = 'heuristics'
    juryApproved   = $true
    jurySkipped    = $true
    juryRisk       = 'skipped'
    jurySummary    = ''
    securityLevel  = 'green'
    securityLabel  = $label
    totalMs        = [int]$watch.ElapsedMilliseconds
}
[IO.File]::WriteAllText([IO.Path]::ChangeExtension($OutputPath, '.json'), ($meta | ConvertTo-Json))
