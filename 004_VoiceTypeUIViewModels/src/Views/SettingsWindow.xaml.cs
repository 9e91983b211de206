using System.Windows;
using System.Windows.Input;
using VoiceType.UI.ViewModels;

namespace VoiceType.UI.Views;

/// <summary>
/// Окно настроек; вся логика в SettingsViewModel, окно лишь передаёт клавиши для захвата хоткея.
/// </summary>
public partial class SettingsWindow : Window
{
    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
        viewModel.SaveCompleted += Close;
        PreviewKeyDown += (_, e) =>
        {
            // While capturing, the key is taken for the hotkey only, so it does not also press the
            // focused button or type into a text box.
            if (!viewModel.IsCapturingHotkey) return;
            // F10 and Alt combinations arrive as Key.System with the real key in SystemKey.
            viewModel.OnKeyDownForCapture(e.Key == Key.System ? e.SystemKey : e.Key);
            e.Handled = true;
        };
    }
}
