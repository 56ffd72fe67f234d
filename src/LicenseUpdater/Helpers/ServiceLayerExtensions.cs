/*
 * Turns a service-layer response's errors into an AddErrorsMessage keyed by a property name, and
 * returns whether the response had errors.
 */
namespace LicenseUpdater.Helpers
{
    using System.Linq;
    using CommunityToolkit.Mvvm.Messaging;
    using LicenseUpdater.Models.Messages;
    using ServiceLayer;

    public static class ServiceLayerExtensions
    {
        public static bool MessageErrors(
            this ServiceLayerResponse response,
            IMessenger messenger, 
            string propertyName)
        {
            if (response.HasErrors())
            {
                // Only each entry's Description is sent, and Select is deferred, so receivers
                // enumerate Information when they read it.
                var errors = response.Information.Select(i => i.Description);
                messenger.Send(new AddErrorsMessage(propertyName, errors));
            }

            return response.HasErrors();
        }
    }
}
