/*
 * Holds one label and value pair with a visibility flag for a progress card's details list, and
 * notifies bound views whenever a property is set.
 */
using MelsaRa.Shared.Lib.UI.MVVM;

namespace MelsaRa.DiskImage.Shared.ViewModel;

/// <summary>
/// A single row of the optional details list on a progress card.
/// </summary>
public class OperationDetailRow : ObservableObject
{
    private string _label = string.Empty;
    private string _value = string.Empty;
    private bool _isVisible = true;

    public string Label
    {
        get => _label;
        // Raises the change notice on every assignment, even when the new text equals the old one.
        set
        {
            _label = value;
            RaisePropertyChanged(nameof(Label));
        }
    }

    public string Value
    {
        get => _value;
        set
        {
            _value = value;
            RaisePropertyChanged(nameof(Value));
        }
    }

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            _isVisible = value;
            RaisePropertyChanged(nameof(IsVisible));
        }
    }

    public OperationDetailRow()
    {
    }

    /// <summary>
    /// Writes the fields directly, so no change notice fires while the row is built; rows are
    /// visible unless told otherwise.
    /// </summary>
    public OperationDetailRow(string label, string value, bool isVisible = true)
    {
        _label = label;
        _value = value;
        _isVisible = isVisible;
    }
}
