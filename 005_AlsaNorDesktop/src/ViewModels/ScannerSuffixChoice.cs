using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using AlsaNor.Data.Inventory;
using AlsaNor.Desktop.Session;

namespace AlsaNor.Desktop.ViewModels;

/// <summary>
/// One suffix option for a ComboBox: the stored value is the code, the label is its display.
/// </summary>
public sealed record ScannerSuffixChoice(string Code, string LabelAr);
