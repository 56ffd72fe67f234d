/*
 * Runs an offline license exchange for one site: save an authorization request, load the server's
 * response, then apply it. LoadResponse keeps the parsed response and raw token in fields that
 * ApplyManualKey later reads, so applying depends on an earlier successful load. CanApplyResponse
 * enables or disables the apply command. Failures are sent as error messages through the messenger
 * rather than thrown to the caller.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LicenseKey.Common.Models;
using LicenseUpdater.Business.Interfaces;
using LicenseUpdater.Business.LicenseServer.Models;
using LicenseUpdater.Helpers;
using LicenseUpdater.Models.Messages;
using ServiceLayer;
using System;
using System.Threading.Tasks;

namespace LicenseUpdater.Models
{
    public partial class ManualRequestModel : AbstractRequestModel
    {
        private readonly ILicenseUpdater _licenseUpdater;

        /// <summary>
        /// Each change also re-evaluates ApplyManualKeyCommand's CanExecute, so the apply command
        /// follows this flag.
        /// </summary>
        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(ApplyManualKeyCommand))]
        private bool _canApplyResponse;

        [ObservableProperty] private bool _canUpdateLicense;

        /// <summary>
        /// Empty placeholder until LoadResponse stores a parsed response.
        /// </summary>
        private AuthorizeResponseDetails _parsedResponse = new("", Guid.Empty, Guid.Empty);

        private string _rawToken = "";
        [ObservableProperty] private LicenseKeyDetails _newKeyDetails = new();
        [ObservableProperty] private bool _isLicenseDetailsLoading;

        public ManualRequestModel(ILicenseUpdater licenseUpdater, IMessenger messenger) : base(messenger)
        {
            _licenseUpdater = licenseUpdater;
        }

        /// <summary>
        /// Clears what was loaded for the previous site and disables applying, so a response loaded
        /// for one site is not applied to another.
        /// </summary>
        protected override void OnCurrentSiteDetailsChanged()
        {
            NewKeyDetails = new LicenseKeyDetails();
            IsLicenseDetailsLoading = false;
            _rawToken = "";
            CanApplyResponse = false;
            CanUpdateLicense = false;
        }

        [RelayCommand]
        public async Task SaveRequest()
        {
            // ulong.Parse throws on a non-numeric SiteId, and nothing here catches it. A missing
            // or malformed upgrade token is sent as Guid.Empty.
            var saveResult = await _licenseUpdater.SaveAuthorizationRequest(ulong.Parse(SiteId),
                CurrentSiteDetails.LicenseKey, SiteVersion,
                Guid.TryParse(CurrentSiteDetails.UpgradeToken, out var upgradeToken) ? upgradeToken : Guid.Empty);
            saveResult.MessageErrors(Messenger, nameof(SiteId));
        }

        [RelayCommand]
        public async Task LoadResponse()
        {
            // Disables applying and reports "not applied" before loading, so an earlier load's
            // state does not survive a failed one.
            CanApplyResponse = false;
            Messenger.Send(new LicenseApplySuccessMessage(false));

            // A non-numeric SiteId makes this method do nothing further.
            if (ulong.TryParse(SiteId, out var id))
            {
                try
                {
                    var response = await _licenseUpdater.ParseManualResponse(ConnectionString, id);

                    // A generic error is added only when MessageErrors returns false and there is
                    // no data.
                    if (!response.MessageErrors(Messenger, nameof(SiteId)) && response.Data == null)
                        Messenger.Send(new AddErrorsMessage(nameof(SiteVersion), new[] { "Something went wrong" }));

                    if (response is { Data: { } } && response.Data.LicenseDetails is { } newDetails)
                    {
                        NewKeyDetails = newDetails;
                        // Agents in use are the current total minus those left. For example, 10
                        // total with 3 left gives 7 in use, so a new key for 5 agents is rejected.
                        if (CurrentKeyDetails.AgentsCount - CurrentSiteDetails.AgentLicensesLeft > newDetails.AgentsCount)
                        {
                            Messenger.Send(new AddErrorsMessage(nameof(SiteVersion),
                                new[] { "Not enough agents available to apply license." }));
                            CanApplyResponse = false;
                            return;
                        }

                        CanApplyResponse = true;
                        Messenger.Send(new SiteIdPopulatedFromDatabaseMessage(true));

                        _parsedResponse = response.Data.Parsed;
                        _rawToken = response.Data.RawToken;
                        return;
                    }

                    // A response without license details clears the displayed new key details.
                    NewKeyDetails = new LicenseKeyDetails();
                }
                catch (Exception e)
                {
                    Messenger.Send(new AddErrorsMessage(nameof(SiteVersion), new[] { e.Message }));
                }
            }
        }

        [RelayCommand(CanExecute = nameof(CanApplyResponse))]
        public async Task ApplyManualKey()
        {
            try
            {
                var applyResult = await _licenseUpdater.ApplyManualLicense(ConnectionString, SiteId, CurrentKeyDetails,
                    NewKeyDetails, _parsedResponse.LicenseKey,
                    _parsedResponse.Token, _rawToken);

                applyResult.MessageErrors(Messenger, nameof(SiteId));

                // Reloads the site details through a request message once the apply call has
                // finished.
                CurrentSiteDetails = await Messenger.Send<SiteDetailsRequestMessage>();

                Messenger.Send(new LicenseApplySuccessMessage(true));
            }
            catch (Exception e)
            {
                Messenger.Send(new AddErrorsMessage(nameof(SiteVersion), new[] { e.Message }));
            }
        }
    }

    /// <summary>
    /// A validator base class that carries a messenger. The parameterless constructor uses
    /// WeakReferenceMessenger.Default.
    /// </summary>
    public abstract class ObservableRecipientValidator : ObservableValidator
    {
        protected ObservableRecipientValidator() : this(WeakReferenceMessenger.Default)
        {
        }

        protected ObservableRecipientValidator(IMessenger messenger)
        {
            Messenger = messenger;
        }

        protected IMessenger Messenger { get; }
    }
}
