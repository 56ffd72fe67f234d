/*
 * Source of the current time, passed in instead of reading the system clock directly.
 */
namespace LicenseUpdater.Business.Interfaces;

public interface ITimeProvider
{
    DateTimeOffset Now();
}
