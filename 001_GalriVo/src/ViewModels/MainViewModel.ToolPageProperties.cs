/*
 * Holds bindable state for several tool pages; the CommunityToolkit generator turns each annotated
 * field into a public property that raises change notifications when its value changes.
 */
using System.Net.Http;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using Microsoft.Web.WebView2.Core;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    [ObservableProperty] private string _ragCsvImportHintDisplay = "";
    /// <summary>
    /// Nullable and uninitialized, so it starts as null until an option is assigned.
    /// </summary>
    [ObservableProperty] private CompileSecurityLevelOption? _selectedCompileSecurityLevel;
    [ObservableProperty] private YouTubeTranscriptArchiveItemViewModel? _selectedYouTubeTranscriptArchiveItem;
    [ObservableProperty] private string? _selectedTextToSpeechVoice = "";
    [ObservableProperty] private int _textToSpeechRate;
    [ObservableProperty] private string? _textToSpeechLastOutputPath = "";
    /// <summary>
    /// Both page flags start false.
    /// </summary>
    [ObservableProperty] private bool _isDelegationsPage;
    [ObservableProperty] private bool _isTranscriptPage;
}
