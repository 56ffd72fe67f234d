/*
 * Drives the online licence update. When the site details change, it asks the licence server what
 * key the site would get and reports any problems as error messages on the messenger. It enables
 * the update command only when the server allows installation and the new key covers the agents
 * already in use. The command gets a new authorization, then fetches fresh site details by request
 * message, which starts the check again, and announces success.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using LicenseKey.Common.Models;
using LicenseUpdater.Business.Interfaces;
using LicenseUpdater.Business.LicenseServer.Interfaces;
using LicenseUpdater.Business.LicenseServer.Models;
using LicenseUpdater.Models.Messages;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace LicenseUpdater.Models
{
    public partial class AutomaticRequestModel : AbstractRequestModel
    {
        private readonly ILicenseUpdater _licenseUpdater;
        private readonly ILicenseServer _licenseServer;

        [ObservableProperty]
        [NotifyCanExecuteChangedFor(nameof(UpdateLicenseCommand))]
        private bool _canUpdateLicense;

        [ObservableProperty] private LicenseKeyDetails _newKeyDetails = new();
        [ObservableProperty] private bool _isLicenseDetailsLoading;

        public AutomaticRequestModel(ILicenseUpdater licenseUpdater, ILicenseServer licenseServer, IMessenger messenger) : base(messenger)
        {
            _licenseUpdater = licenseUpdater;
            _licenseServer = licenseServer;
        }

        /// <summary>
        /// This is async void, so no caller sees its exceptions; the try block below therefore
        /// catches everything after the lookup starts.
        /// </summary>
        protected override async void OnCurrentSiteDetailsChanged()
        {
            // Reset first, so a previous site's key or enabled command never survives, even
            // through the early return.
            NewKeyDetails = new LicenseKeyDetails();
            CanUpdateLicense = false;
            if (CurrentSiteDetails.KeyDetails is null || !ulong.TryParse(SiteId, out var id))
            {
                return;
            }

            IsLicenseDetailsLoading = true;
            try
            {
                var response = await _licenseServer.GetNewDetails(new LicenseServerDetailsRequest(new[] { id }, SiteVersion, Guid.NewGuid(), DateTimeOffset.Now));
                if (response.Information.Any())
                {
                    Messenger.Send(new AddErrorsMessage(nameof(SiteVersion), response.Information.Select(i => i.Description)));
                }

                if (response.Data is { } details)
                {
                    NewKeyDetails = details.LicenseDetails;
                    // Agents in use are the current key's count less those left. For example, a
                    // 20-agent key with 5 left has 15 in use, so a new 10-agent key is refused
                    // while a 15-agent key passes.
                    if (CurrentKeyDetails.AgentsCount - CurrentSiteDetails.AgentLicensesLeft > NewKeyDetails.AgentsCount)
                    {
                        Messenger.Send(new AddErrorsMessage(nameof(SiteVersion),
                            new[] { "Not enough agents available to apply license." }));
                        // Returning here leaves CanUpdateLicense false from the reset, so the
                        // command stays disabled; the finally block still clears the loading flag.
                        return;
                    }

                    CanUpdateLicense = details.CanInstall;
                }
            }
            catch (Exception e)
            {
                Messenger.Send(new AddErrorsMessage(nameof(SiteVersion), new[] { e.Message }));
            }
            finally
            {
                IsLicenseDetailsLoading = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanUpdateLicense))]
        public async Task UpdateLicense()
        {
            try
            {
                // If SiteId has changed to a non-number since the check, Parse throws and the
                // catch reports it. An upgrade token that is not a Guid is sent as null.
                var response = await _licenseUpdater.GetNewAuthorization(ConnectionString, ulong.Parse(SiteId),
                    CurrentKeyDetails, CurrentSiteDetails.LicenseKey, SiteVersion,
                    Guid.TryParse(CurrentSiteDetails.UpgradeToken, out var upgradeToken) ? upgradeToken : null);

                // Unlike the details lookup, any information here counts as failure: it is shown
                // against SiteId and nothing is refreshed.
                if (response.Information.Any())
                {
                    Messenger.Send(new AddErrorsMessage(nameof(SiteId), response.Information.Select(i => i.Description)));
                    return;
                }

                // Assigning the fresh details reruns OnCurrentSiteDetailsChanged when they differ,
                // which queries the server again and recomputes CanUpdateLicense for the new key.
                CurrentSiteDetails = await Messenger.Send<SiteDetailsRequestMessage>();

                Messenger.Send(new LicenseApplySuccessMessage(true));
            }
            catch (Exception e)
            {
                Messenger.Send(new AddErrorsMessage(nameof(SiteVersion), new[] { e.Message }));
            }
        }
    }
}
