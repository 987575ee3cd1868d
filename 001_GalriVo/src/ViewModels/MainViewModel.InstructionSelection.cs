/*
 * Holds the main view model's currently selected instruction card as a bindable, change-notifying
 * property.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GalriVo.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using MailKit.Net.Smtp;
using MimeKit;
using System.Security.Cryptography;
using System.Speech.Synthesis;

namespace GalriVo.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// The toolkit generator turns this field into a public, nullable SelectedInstruction property
    /// that raises PropertyChanged when its value changes.
    /// </summary>
    [ObservableProperty]
    private InstructionCardViewModel? _selectedInstruction;
}
