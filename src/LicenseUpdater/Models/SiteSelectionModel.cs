/*
 * Backs the site-selection view: the user picks a website folder, the site selector reads its
 * connection string and version, and the connection string in turn drives a lookup of the site's
 * details and ID. Changes flow through the generated property-changed hooks: setting FolderPath
 * starts GetConnectionString, and setting ConnectionString starts GetSiteDetails. Each change to
 * ConnectionString, SiteVersion, SiteId and UpgradeDetails is broadcast to other models over the
 * messenger. Service-layer messages and errors sent by other models are kept in a per-property
 * dictionary that a custom validation rule reads, so they appear as ordinary validation errors and
 * in ErrorString. The folder is saved after each successful lookup and restored on load.
 */
namespace LicenseUpdater.Models
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.ComponentModel.DataAnnotations;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows;
    using CommunityToolkit.Mvvm.ComponentModel;
    using CommunityToolkit.Mvvm.Input;
    using CommunityToolkit.Mvvm.Messaging;
    using LicenseUpdater.Business;
    using LicenseUpdater.Business.Interfaces;
    using LicenseUpdater.Helpers;
    using LicenseUpdater.Models.Messages;
    using Ookii.Dialogs.Wpf;
    using ServiceLayer;

    public partial class SiteSelectionModel : ObservableRecipientValidator
    {
        private readonly ISettingsManager<AppSettings> _settingsManager;
        private readonly ISiteSelector _siteSelector;
        private readonly IToolVersionReader _toolVersionReader;

        public SiteSelectionModel(
            ISettingsManager<AppSettings> settingsManager,
            ISiteSelector siteSelector,
            IToolVersionReader toolVersionReader,
            ManualRequestModel manualRequest,
            AutomaticRequestModel automaticRequest)
        {
            _settingsManager = settingsManager;
            _siteSelector = siteSelector;
            _toolVersionReader = toolVersionReader;
            // Validation errors change ErrorString's content without any bound property changing,
            // so each ErrorsChanged event raises a change notification for it.
            ErrorsChanged += (_, _) => OnPropertyChanged(nameof(ErrorString));
            ManualRequestModel = manualRequest;
            AutomaticRequestModel = automaticRequest;
            // OnActivated is called directly, so the messenger handlers are in place as soon as
            // the model is constructed.
            OnActivated();
        }

        private void OnActivated()
        {
            // A request for site details is answered by running a fresh lookup against the current
            // connection string rather than by returning the stored UpgradeDetails.
            Messenger.Register<SiteSelectionModel, SiteDetailsRequestMessage>(this, (r, m) => m.Reply(r.GetSiteDetails()));
            Messenger.Register<SiteSelectionModel, LicenseApplySuccessMessage>(this, OnLicenseSuccess);
            // Other models can mark the site ID as read from the database, which also locks
            // editing through CanEditSiteId.
            Messenger.Register<SiteSelectionModel, SiteIdPopulatedFromDatabaseMessage>(this, (r, m) => r.SiteIdPopulatedFromDatabase = m.Value);
            Messenger.Register<SiteSelectionModel, AddErrorsMessage>(this, HandleErrors);
            Messenger.Register<SiteSelectionModel, ClearErrorsMessage>(this, (r, _) => r.ClearCustomErrors());
        }

        /// <summary>
        /// The success dialog is shown only when the message carries true; a false value does
        /// nothing here.
        /// </summary>
        private static void OnLicenseSuccess(
            SiteSelectionModel d,
            LicenseApplySuccessMessage message)
        {
            if (message.Value)
            {
                // ElevationRequired marks this button as needing administrator rights, since it
                // starts the management tool elevated.
                var openIIsButton = new TaskDialogButton("Open IIS")
                {
                    ElevationRequired = true
                };

                var dialog =
                    new TaskDialog
                    {
                        WindowTitle = Business.LicenseServer.Resources.LicenseSuccessDialogTitle,
                        MainIcon = TaskDialogIcon.Information,
                        MainInstruction = Business.LicenseServer.Resources.LicenseSuccessDialogInstructions,
                        Content = Business.LicenseServer.Resources.LicenseSuccessDialogContent,
                        Buttons =
                        {
                            new TaskDialogButton("Ok")
                            {
                                // Ok is given the Cancel type so it acts as the dialog's plain
                                // dismiss button.
                                ButtonType = ButtonType.Cancel
                            },
                            openIIsButton
                        }
                    };

                dialog.ButtonClicked +=
                    (_, e) =>
                    {
                        if (e.Item == openIIsButton)
                        {
                            // The runas verb only takes effect through the shell, which is why
                            // UseShellExecute is set.
                            var info =
                                new ProcessStartInfo(Environment
                                    .ExpandEnvironmentVariables("%windir%\\system32\\inetsrv\\InetMgr.exe"))
                                {
                                    Verb = "runas",
                                    UseShellExecute = true
                                };
                            // Only a declined elevation is ignored; any other Win32Exception
                            // propagates out of the click handler.
                            try
                            {
                                Process.Start(info);
                            }
                            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED: the elevation was declined
                            {
                            }
                        }
                    }
                    ;


                // ShowDialog blocks until the user closes the dialog.
                dialog.ShowDialog();
            }
        }
        

        public ManualRequestModel ManualRequestModel { get; }
        public AutomaticRequestModel AutomaticRequestModel { get; }
        /// <summary>
        /// Read from the version reader each time; nothing raises a change notification for it.
        /// </summary>
        public string ApplicationTitle => "Obverel License Updater " + _toolVersionReader.GetCurrentVersion();

        /// <summary>
        /// Site ID can be typed by hand only once a connection string exists and the database did
        /// not already supply an ID; with a connection string set and an ID of 42 read from the
        /// database, editing is locked.
        /// </summary>
        public bool CanEditSiteId => !SiteIdPopulatedFromDatabase && !string.IsNullOrWhiteSpace(ConnectionString);
        public bool AreTabsEnabled => !string.IsNullOrWhiteSpace(ConnectionString) && !string.IsNullOrWhiteSpace(SiteId);

        [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanEditSiteId))]
        private bool _siteIdPopulatedFromDatabase;
        
        [RelayCommand]
        public void CopyInstructions()
        {
            Clipboard.SetText(MainWindow.InstructionsLink);
        }

        [RelayCommand]
        public void OpenInstructions()
        {
            // UseShellExecute lets the link open with its default handler instead of being run as
            // an executable.
            Process.Start(new ProcessStartInfo(MainWindow.InstructionsLink) {UseShellExecute = true, Verb = "open"});
        }

        [RelayCommand]
        public Task OnLoad()
        {
            // Missing settings fall back to an AppSettings built from an empty folder, so no
            // folder is restored and no lookup starts.
            var settings = _settingsManager.LoadSettings() ?? new AppSettings("");
            if (!string.IsNullOrWhiteSpace(settings.SelectedSiteFolder))
            {
                FolderPath = settings.SelectedSiteFolder;
            }

            return Task.CompletedTask;
        }

        [RelayCommand]
        public async Task SelectFolder()
        {
            // Custom errors from the previous folder are dropped first, and the connection, ID and
            // details are reset so nothing from the previous site survives the switch.
            ClearCustomErrors();
            var selectedFolder = await _siteSelector.SelectSite();
            ConnectionString = "";
            SiteId = "";
            UpgradeDetails = new SiteDetails(null, null, 0, "", null);
            // Assigning an unchanged value to a generated property raises no change, so
            // OnFolderPathChanged would not run; reselecting the same folder therefore reloads
            // directly.
            if (selectedFolder != FolderPath)
            {
                FolderPath = selectedFolder;
            }
            else
            {
                await GetConnectionString();
            }
        }
        

        /// <summary>
        /// ValidateProperty lets errors recorded in _customErrors under FolderPath show up as
        /// validation errors of this property.
        /// </summary>
        [Required]
        [Display(Name="Website Path")]
        [CustomValidation(typeof(SiteSelectionModel), nameof(ValidateProperty))]
        [ObservableProperty]
        private string _folderPath = "";

        [ObservableProperty] [NotifyPropertyChangedFor(nameof(CanEditSiteId))]
        [NotifyPropertyChangedFor(nameof(AreTabsEnabled))]
        private string _connectionString = "";

        [Required]
        [CustomValidation(typeof(SiteSelectionModel), nameof(ValidateProperty))]
        [ObservableProperty] [NotifyDataErrorInfo]
        private string _siteVersion = "";
        
        /// <summary>
        /// RegularExpressionAttribute requires the whole value to match, so "12a" fails even though
        /// the pattern has no anchors.
        /// </summary>
        [RegularExpression("[0-9]+", ErrorMessage = "Site Id must be numeric.")]
        [Required]
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(AreTabsEnabled))]
        [NotifyDataErrorInfo]
        [CustomValidation(typeof(SiteSelectionModel), nameof(ValidateProperty))]
        [Display(Name="Site ID")]
        private string _siteId = "";

        /// <summary>
        /// This empty SiteDetails is the value restored whenever the site changes or a lookup
        /// begins.
        /// </summary>
        [ObservableProperty]
        private SiteDetails _upgradeDetails = new(null, null, 0, "", null);

        /// <summary>
        /// Blank paths, such as the empty default, start no lookup; the lookup runs without being
        /// awaited.
        /// </summary>
        partial void OnFolderPathChanged(string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                _ = GetConnectionString();
            }
        }

        /// <summary>
        /// The message is sent for every change, including resets to empty, while only a non-blank
        /// value starts a details lookup.
        /// </summary>
        partial void OnConnectionStringChanged(string value)
        {
            Messenger.Send(new ConnectionStringChangedMessage(value));
            if (!string.IsNullOrWhiteSpace(value))
            {
                _ = GetSiteDetails();
            }
        }

        partial void OnSiteVersionChanged(string value)
        {
            Messenger.Send(new VersionChangedMessage(value));
        }

        partial void OnSiteIdChanged(string value)
        {
            Messenger.Send(new SiteIdChangedMessage(value));
        }

        partial void OnUpgradeDetailsChanged(SiteDetails value)
        {
            Messenger.Send(new SiteDetailsChangedMessage(value));
        }

        /// <summary>
        /// Resolves the connection string and version for FolderPath; UpdateValidation returns
        /// HasErrors after revalidating, and when no error was reported yet no data came back, a
        /// generic error is recorded that only shows at the final ValidateAllProperties.
        /// </summary>
        private async Task GetConnectionString()
        {
            var response =
                await _siteSelector.RetrieveConnectionString(FolderPath);
            if (UpdateValidation(nameof(FolderPath), response) == false)
            {
                if (response.Data == null)
                {
                    _customErrors[nameof(FolderPath)] = "Something went wrong";
                }
            }

            // On success, setting ConnectionString starts GetSiteDetails through its change hook,
            // and the folder is saved so OnLoad restores it; on failure every dependent value is
            // reset and the ID lock is released.
            if (response.Data != null && !response.HasErrors())
            {
                ConnectionString = response.Data.ConnectionString;
                SiteVersion = response.Data.Version;
                _settingsManager.SaveSettings(new AppSettings(FolderPath));
            }
            else
            {
                ConnectionString = "";
                SiteId = "";
                UpgradeDetails = new SiteDetails(null, null, 0, "", null);
                SiteIdPopulatedFromDatabase = false;
            }
            ValidateAllProperties();
        }

        /// <summary>
        /// UpgradeDetails is emptied before the call so listeners see no stale details while the
        /// lookup runs.
        /// </summary>
        private async Task<SiteDetails> GetSiteDetails()
        {
            UpgradeDetails = new SiteDetails(null, null, 0, "", null);
            var response =
                await _siteSelector.RetrieveSiteDetails(ConnectionString);
            if (UpdateValidation(nameof(SiteId), response) == false)
            {
                if (response.Data == null)
                {
                    _customErrors[nameof(SiteId)] = "Something went wrong";
                }
            }

            var upgradeDetails = response.Data;
            if (upgradeDetails !=null)
            {
                SiteId = !string.IsNullOrWhiteSpace(upgradeDetails.SiteId) ? upgradeDetails.SiteId : "";
                // Sent explicitly because the generated hook fires only on a changed value, so
                // listeners are told even when the same ID is read again.
                Messenger.Send(new SiteIdChangedMessage(SiteId));
                SiteIdPopulatedFromDatabase = !string.IsNullOrWhiteSpace(upgradeDetails.SiteId);
                UpgradeDetails = upgradeDetails;
            }
            
            // AreTabsEnabled and CanEditSiteId are raised after revalidation; the returned value
            // is the new details, or the empty placeholder when none came back.
            ValidateAllProperties();
            OnPropertyChanged(nameof(AreTabsEnabled));
            OnPropertyChanged(nameof(CanEditSiteId));
            return UpgradeDetails;
        }
        
        /// <summary>
        /// Maps a property name to one extra error message; ValidateProperty reads it during
        /// validation, so a change here shows only after the next ValidateAllProperties.
        /// </summary>
        private readonly Dictionary<string, string> _customErrors = new();
        
        private static void HandleErrors(
            SiteSelectionModel r,
            AddErrorsMessage message)
        {
            // The message value pairs a property name with its error messages.
            r.UpdateValidation(message.Value.Item1, message.Value.Item2);
        }
        
        /// <summary>
        /// All custom errors are cleared, not just this property's, so each call replaces the whole
        /// set; only the last message per property is kept, so messages "A" then "B" leave just
        /// "B".
        /// </summary>
        private void UpdateValidation(string property, IEnumerable<string> errors)
        {
            ClearCustomErrors();
            foreach (var error in errors)
            {
                _customErrors[property] = error;
            }
            OnPropertyChanged(property);
            OnPropertyChanged(nameof(ErrorString));
            OnPropertyChanged(nameof(AreTabsEnabled));
            ValidateAllProperties();
        }

        private bool UpdateValidation(string property, ServiceLayerResponse response)
        {
            // Each information item contributes its Description; the returned HasErrors covers
            // every property after revalidation, not only this one.
            UpdateValidation(property, response.Information.Select(i => i.Description));
            return HasErrors;
        }
        
        private void ClearCustomErrors()
        {
            _customErrors.Clear();
            OnPropertyChanged(nameof(ErrorString));
            ValidateAllProperties();
        }
        
        /// <summary>
        /// GetErrors(null) gathers errors for all properties; errors "Site Id must be numeric." and
        /// "Something went wrong" give "Site Id must be numeric. Something went wrong".
        /// </summary>
        public string ErrorString => string.Join(" ", GetErrors(null).Select(e => e.ErrorMessage));
        
        /// <summary>
        /// Called by CustomValidation for each tagged property; the member name picks the entry in
        /// _customErrors, and a missing or blank entry counts as valid.
        /// </summary>
        public static ValidationResult? ValidateProperty(
            string name,
            ValidationContext context)
        {
            string? message = 
                context.ObjectInstance is SiteSelectionModel model &&
                model._customErrors.TryGetValue(context.MemberName ?? "", out var error)
                    ? error
                    : "";
            if (!string.IsNullOrWhiteSpace(message))
            {
                return new ValidationResult(message);
            }

            return ValidationResult.Success;
        }
    }
}
