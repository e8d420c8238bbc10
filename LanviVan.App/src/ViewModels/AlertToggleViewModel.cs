using LanviVan.Core.Background;

namespace LanviVan.App.ViewModels;

/// <summary>
/// One design alert's label and note, whatever register the word had there, with its
/// individual tick. The lavender tick itself is the shared native CheckBox.
/// </summary>
public sealed class AlertToggleViewModel : ObservableObject
{
    private readonly Action<string, bool> _changed;
    private bool _isOn;

    public AlertToggleViewModel(BackgroundAlertKind kind, bool isOn,
                                Action<string, bool> changed)
    {
        Kind = kind;
        // Set through the field so the starting state is not reported as a change.
        _isOn = isOn;
        _changed = changed;
    }

    /// <summary>The alert as the library names it; the toggles read their settings from it.</summary>
    public BackgroundAlertKind Kind { get; }

    public string Label => Kind.Label;

    public string Note => Kind.Note;

    /// <summary>Its individual tick, which need not have turned the whole service on.</summary>
    public bool IsOn
    {
        get => _isOn;
        set
        {
            // SetProperty returns false when the value is unchanged, so the callback fires only on
            // a real change and a repeated binding write reports nothing.
            if (!SetProperty(ref _isOn, value))
            {
                return;
            }

            // Reports the alert's Id with its new state, once per actual flip.
            _changed(Kind.Id, value);
        }
    }
}
