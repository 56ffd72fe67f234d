/*
 * Supplies a public key string; App hands an implementation to the JWT interactor.
 */
namespace LicenseUpdater.Business.LicenseServer.Interfaces;

public interface IEmbeddedResources
{
    string GetPublicKey();
}
