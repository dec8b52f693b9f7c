/*
 * Dialog that lets the user pick one name from a given list and exposes it through
 * SelectedFileName after closing with a true result; with exactly one name it picks that name and
 * closes itself once loaded.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace MBMPlayer;

public partial class DskFileSelectWindow : Window
{
    public string? SelectedFileName { get; private set; }

    public DskFileSelectWindow(List<string> fileNames)
    {
        InitializeComponent();
        foreach (var name in fileNames)
        {
            FileListBox.Items.Add(name);
        }

        if (fileNames.Count == 1)
        {
            SelectedFileName = fileNames[0];
            // DialogResult can only be set once the window is shown as a dialog, so the automatic
            // close waits for Loaded instead of happening in the constructor.
            Loaded += (_, _) => DialogResult = true;
        }
    }

    private void FileListBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // OK is enabled only while an item is selected.
        OkButton.IsEnabled = FileListBox.SelectedItem != null;
    }

    private void FileListBox_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FileListBox.SelectedItem != null)
        {
            SelectedFileName = FileListBox.SelectedItem.ToString();
            DialogResult = true;
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedFileName = FileListBox.SelectedItem?.ToString();
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
