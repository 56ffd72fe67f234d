/*
 * Shows the three Windows dialogs the updater needs: choosing the website root folder, saving a
 * request file and opening a response file. Each method blocks on ShowDialog and returns the
 * chosen path, or null when the dialog is cancelled or closed. Only paths come back from here; no
 * file is read or written.
 */
using Microsoft.Win32;
using Ookii.Dialogs.Wpf;
using LicenseUpdater.Business.Dialogs.Interfaces;

namespace LicenseUpdater.Business.Dialogs;

public class FolderPicker : IFolderPicker
{
    public string? OpenWebsiteFolder()
    {
        var picker = new VistaFolderBrowserDialog
        {
            Description = "Select website root folder",
            RootFolder = Environment.SpecialFolder.MyComputer,
            ShowNewFolderButton = false,
            UseDescriptionForTitle = true
        };

        // ShowDialog returns a nullable bool, so the is true pattern treats both false and null as
        // a cancel.
        return picker.ShowDialog() is true ? picker.SelectedPath : null;
    }

    public string? CreateRequestFile(string siteId)
    {
        // Suggests a file name built from siteId, starting on the desktop; the file need not exist
        // yet but its folder must, and picking an existing file brings up an overwrite prompt.
        var fileSaveDialog = new SaveFileDialog
        {
            AddExtension = true,
            CheckFileExists = false,
            CheckPathExists = true,
            DefaultExt = "json",
            DereferenceLinks = false,
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
            FilterIndex = 0,
            OverwritePrompt = true,
            Title = "Save request file",
            ValidateNames = true,

            CreatePrompt = false,
            FileName = $"obverel-license-request-{siteId}.json",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            RestoreDirectory = false
        };

        return fileSaveDialog.ShowDialog() is true ? fileSaveDialog.FileName : null;
    }

    public string? OpenResponseFile(string siteId)
    {
        // The chosen file must already exist; the suggested name is built from siteId, and the
        // read-only checkbox stays hidden.
        var fileOpenDialog = new OpenFileDialog
        {
            Tag = null,
            AddExtension = true,
            CheckFileExists = true,
            CheckPathExists = true,
            CustomPlaces = null,
            DefaultExt = "json",
            DereferenceLinks = true,
            FileName = $"obverel-license-{siteId}.json",
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
            FilterIndex = 0,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            RestoreDirectory = true,
            Title = "Open response file",
            ValidateNames = true,

            Multiselect = false,
            ReadOnlyChecked = true,
            ShowReadOnly = false
        };

        return fileOpenDialog.ShowDialog() is true ? fileOpenDialog.FileName : null;
    }
}
