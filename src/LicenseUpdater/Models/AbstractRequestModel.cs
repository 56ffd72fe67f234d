/*
 * Base for the request models. It keeps the selected site's id, version, connection string and
 * details current by listening on the messenger. Each change of site details is passed to the
 * subclass through one abstract hook. When that hook runs, the other fields hold whatever was last
 * sent, so a site's id and version must be sent before its details.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using LicenseKey.Common.Models;
using LicenseUpdater.Business;
using LicenseUpdater.Models.Messages;

namespace LicenseUpdater.Models
{
    public abstract partial class AbstractRequestModel : ObservableRecipientValidator
    {
        [ObservableProperty] private string _siteId = "";
        [ObservableProperty] private string _siteVersion = "";
        [ObservableProperty] private string _connectionString = "";

        /// <summary>
        /// Starts as a placeholder with no key details, so CurrentKeyDetails is an empty
        /// LicenseKeyDetails until real details arrive; changing this also raises a change for
        /// CurrentKeyDetails.
        /// </summary>
        [ObservableProperty] [NotifyPropertyChangedFor(nameof(CurrentKeyDetails))]
        private SiteDetails _currentSiteDetails = new(null, null, 0, "", null);

        protected AbstractRequestModel(IMessenger messenger) : base(messenger)
        {
            // Registered in the constructor, so the handlers receive messages from construction
            // onward; each handler writes to the recipient it is given.
            Messenger.Register<AbstractRequestModel, SiteIdChangedMessage>(this, (r, m) => r.SiteId = m.Value);
            Messenger.Register<AbstractRequestModel, VersionChangedMessage>(this, (r, m) => r.SiteVersion = m.Value);
            Messenger.Register<AbstractRequestModel, ConnectionStringChangedMessage>(this, (r, m) => r.ConnectionString = m.Value);
            Messenger.Register<AbstractRequestModel, SiteDetailsChangedMessage>(this, (r, m) => r.CurrentSiteDetails = m.Value);
        }

        /// <summary>
        /// Never null: when the site has no key details, each read builds a fresh empty
        /// LicenseKeyDetails, so bindings and arithmetic need no null checks.
        /// </summary>
        public LicenseKeyDetails CurrentKeyDetails => CurrentSiteDetails.KeyDetails ?? new LicenseKeyDetails();

        /// <summary>
        /// The generated setter calls this only when the value actually changes; it forwards to the
        /// subclass hook, including for the subclass's own assignments.
        /// </summary>
        partial void OnCurrentSiteDetailsChanged(SiteDetails value) => OnCurrentSiteDetailsChanged();

        protected abstract void OnCurrentSiteDetailsChanged();
    }
}
