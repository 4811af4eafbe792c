/*
 * Modal dialog in place of MessageBox, built per call by Show: it sets the message, a system icon
 * chosen from the MessageBoxImage value (anything unlisted gets Information), and one button per
 * label. The result starts as cancelButton, and a button click overwrites it with that button's
 * index before closing, so the returned int is the clicked index or cancelButton.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using Drawing = System.Drawing;

namespace LightDownloader.App;

// A replacement for the system `MessageBox` — buttons adapt to whatever is asked.
public partial class DialogWindow : Window
{
    private int _result = -1;

    private DialogWindow() => InitializeComponent();

    /// <summary>Shows the modal dialog and returns the index of the chosen button (0-based),
    /// or `cancelButton` if the dialog is dismissed any other way.</summary>
    public static int Show(Window? owner, string title, string message, MessageBoxImage icon,
        string[] buttons, int defaultButton = 0, int cancelButton = -1)
    {
        var w = new DialogWindow { Title = title };
        if (owner != null && owner.IsVisible) w.Owner = owner;
        else w.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        w.MessageText.Text = message;
        var sysIcon = icon switch
        {
            MessageBoxImage.Error => Drawing.SystemIcons.Error,
            MessageBoxImage.Question => Drawing.SystemIcons.Question,
            MessageBoxImage.Warning => Drawing.SystemIcons.Warning,
            _ => Drawing.SystemIcons.Information,
        };
        w.IconImage.Source = Imaging.CreateBitmapSourceFromHIcon(sysIcon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        // Preset so closing by the title bar, or Esc when no button is the cancel button, returns
        // cancelButton, which is -1 by default.
        w._result = cancelButton;

        for (int i = 0; i < buttons.Length; i++)
        {
            int index = i;
            var btn = new Button
            {
                Content = buttons[i],
                Style = (Style)w.FindResource("DlgButton"),
                IsDefault = i == defaultButton,
                IsCancel = i == cancelButton,
            };
            btn.Click += (_, _) => { w._result = index; w.Close(); };
            w.ButtonsPanel.Children.Add(btn);
        }

        // Clamp keeps focus on a real button, e.g. defaultButton 5 with two buttons focuses index
        // 1.
        w.Loaded += (_, _) => (w.ButtonsPanel.Children[Math.Clamp(defaultButton, 0, buttons.Length - 1)] as Button)?.Focus();
        System.Media.SystemSounds.Question.Play();
        w.ShowDialog();
        return w._result;
    }
}
