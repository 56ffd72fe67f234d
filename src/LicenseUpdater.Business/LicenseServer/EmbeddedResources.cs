/*
 * Supplies the public key text stored in the project's resources.
 */
using LicenseUpdater.Business.LicenseServer.Interfaces; 

namespace LicenseUpdater.Business.LicenseServer;

public class EmbeddedResources : IEmbeddedResources
{
    public string GetPublicKey() => Resources.PublicKey;
}
