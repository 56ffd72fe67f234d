/*
 * ITimeProvider that gives the machine's local time with its UTC offset.
 */
using LicenseUpdater.Business.Interfaces;

namespace LicenseUpdater.Business;

public class SystemTimeProvider : ITimeProvider
{
    public DateTimeOffset Now() => DateTimeOffset.Now;
}
