/*
 * Exception that pairs a message about a licensing service response with the inner exception
 * behind it.
 */
namespace LicenseUpdater.Business.LicenseServer.Exceptions;

public class InvalidLicensingServiceResponseException : Exception
{
    public InvalidLicensingServiceResponseException(string message, Exception ex) : base(message, ex) { }
}
