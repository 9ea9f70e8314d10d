using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskImage.Shared.ViewModel;

// A single two-line metric in the home hero: a short caption on top and a
// count beneath.
public sealed class HeroFactViewModel : ObservableObject
{
    // Caption shown above the count. Immutable.
    public string Label { get; init; } = "";

    // The count as display text. Raises a change so the hero can refresh
    // in place.
    public string Value
    {
        get => _value;
        // The equality check skips the notification when the text is unchanged, so a refresh that
        // sets the same count does not make bindings re-read it.
        set { if (_value != value) { _value = value; RaisePropertyChanged(nameof(Value)); } }
    }

    private string _value = "";
}
