/*
 * Message types sent through the MVVM Toolkit messenger for site selection and error reporting.
 * Most wrap one value through ValueChangedMessage. SiteDetailsRequestMessage is an async request
 * whose reply supplies a SiteDetails, and ClearErrorsMessage carries no data, so it works as a
 * bare signal.
 */
namespace LicenseUpdater.Models.Messages;

using System.Collections.Generic;
using CommunityToolkit.Mvvm.Messaging.Messages;
using LicenseUpdater.Business;

public sealed class SiteDetailsRequestMessage : AsyncRequestMessage<SiteDetails>
{
}

public sealed class SiteIdChangedMessage : ValueChangedMessage<string>
{
    public SiteIdChangedMessage(string value) : base(value)
    {
    }
}

public sealed class VersionChangedMessage : ValueChangedMessage<string>
{
    public VersionChangedMessage(string value) : base(value)
    {
    }
}

public sealed class ConnectionStringChangedMessage : ValueChangedMessage<string>
{
    public ConnectionStringChangedMessage(string value) : base(value)
    {
    }
}

public sealed class SiteDetailsChangedMessage : ValueChangedMessage<SiteDetails>
{
        
    public SiteDetailsChangedMessage(SiteDetails value) : base(value)
    {
    }
}

public sealed class LicenseApplySuccessMessage : ValueChangedMessage<bool>
{
    public LicenseApplySuccessMessage(bool value) : base(value)
    {
    }
}

public sealed class SiteIdPopulatedFromDatabaseMessage : ValueChangedMessage<bool>
{
    public SiteIdPopulatedFromDatabaseMessage(bool value) : base(value)
    {
    }
}

public sealed class ClearErrorsMessage
{
}

/// <summary>
/// Packs the property name and its error texts into one unnamed tuple, so receivers read them as
/// Value.Item1 and Value.Item2.
/// </summary>
public sealed class AddErrorsMessage : ValueChangedMessage<(string, IEnumerable<string>)>
{
    public AddErrorsMessage(string property, IEnumerable<string> errors) :  base((property, errors)) { }
}
