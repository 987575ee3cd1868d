/*
 * Holds editable copies of an open item's Wert and Notiz and writes them into the shared model
 * only when ApplySaveToModel or ApplyNichtNoetigToModel runs, while RefreshFromModel discards
 * edits by reloading them. Status and the takeover details are computed from the model and the
 * copies, so every edit or apply re-raises them through NotifyStatusChanged.
 */
using System;
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using GalriVo.Models;

namespace GalriVo.ViewModels;

public partial class OffeneAngabeItemViewModel : ObservableObject
{
    private readonly OffeneAngabe _model;

    [ObservableProperty]
    private string _wert;

    [ObservableProperty]
    private string _notiz;

    public OffeneAngabeItemViewModel(OffeneAngabe model)
    {
        _model = model;
        // Direct field writes fire no change callbacks; null model values become empty strings,
        // which the Status comparison relies on.
        _wert = model.Wert ?? "";
        _notiz = model.Notiz ?? "";
    }

    public OffeneAngabe Model => _model;

    public string Id => _model.Id;
    public string Frage => _model.Frage;
    public string Hilfe => _model.Hilfe;
    public string Beispiel => _model.Beispiel;
    public string Ziel => _model.Ziel;
    public string Gruppe => _model.Gruppe;
    public string Prioritaet => _model.Prioritaet;

    /// <summary>
    /// Nach der Übernahme geänderte Felder gelten wieder als eingetragen.
    /// </summary>
    public string Status
    {
        get
        {
            // E.g. model Wert null and edited Wert empty counts as unchanged, but any typed text
            // shows an Uebernommen item as Eingetragen until it is saved or refreshed.
            if (_model.Status == OffeneAngabeStatus.Uebernommen && (Wert != (_model.Wert ?? "") || Notiz != (_model.Notiz ?? "")))
            {
                return OffeneAngabeStatus.Eingetragen;
            }

            return _model.Status;
        }
    }

    public string StatusLabel => Status switch
    {
        OffeneAngabeStatus.Eingetragen => "Eingetragen",
        OffeneAngabeStatus.Uebernommen => "Übernommen",
        OffeneAngabeStatus.NichtNoetig => "Nicht nötig",
        _ => "Offen",
    };

    /// <summary>
    /// Uses the stored model status, so the takeover info stays visible while unsaved edits make
    /// Status show Eingetragen.
    /// </summary>
    public bool ShowUebernommenInfo =>
        string.Equals(_model.Status, OffeneAngabeStatus.Uebernommen, StringComparison.Ordinal);

    public string? UebernommenAm => _model.UebernommenAm;
    public string? UebernommenVon => _model.UebernommenVon;
    public string? UebernommenNotiz => _model.UebernommenNotiz;

    public void ApplySaveToModel()
    {
        _model.Wert = Wert;
        _model.Notiz = Notiz;
        // A whitespace-only Wert resets the item to Offen and clears the entry time, but that text
        // is still stored; takeover fields stay untouched.
        if (string.IsNullOrWhiteSpace(Wert))
        {
            _model.Status = OffeneAngabeStatus.Offen;
            _model.EingetragenAm = null;
        }
        else
        {
            _model.Status = OffeneAngabeStatus.Eingetragen;
            _model.EingetragenAm = DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss");
        }

        NotifyStatusChanged();
    }

    public void ApplyNichtNoetigToModel()
    {
        _model.Wert = Wert;
        _model.Notiz = Notiz;
        // The current Wert is kept and no entry time is written.
        _model.Status = OffeneAngabeStatus.NichtNoetig;
        NotifyStatusChanged();
    }

    public void RefreshFromModel()
    {
        Wert = _model.Wert ?? "";
        Notiz = _model.Notiz ?? "";
        NotifyStatusChanged();
    }

    partial void OnWertChanged(string value) => NotifyStatusChanged();

    partial void OnNotizChanged(string value) => NotifyStatusChanged();

    /// <summary>
    /// Derived properties have no backing fields, so bindings update only when this raises their
    /// names.
    /// </summary>
    internal void NotifyStatusChanged()
    {
        OnPropertyChanged(nameof(Status));
        OnPropertyChanged(nameof(StatusLabel));
        OnPropertyChanged(nameof(ShowUebernommenInfo));
        OnPropertyChanged(nameof(UebernommenAm));
        OnPropertyChanged(nameof(UebernommenVon));
        OnPropertyChanged(nameof(UebernommenNotiz));
    }

    /// <summary>
    /// Matching is case-sensitive; unknown values or e.g. "Hoch" sort with mittel (1).
    /// </summary>
    public static int PrioritaetSortKey(string prioritaet) => prioritaet switch
    {
        "hoch" => 0,
        "mittel" => 1,
        "niedrig" => 2,
        _ => 1,
    };
}

public sealed class OffeneAngabenGruppeViewModel
{
    public required string Gruppe { get; init; }
    public required IReadOnlyList<OffeneAngabeItemViewModel> Items { get; init; }
}
