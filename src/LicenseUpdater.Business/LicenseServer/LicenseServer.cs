/*
 * Sends authorization and details requests to the licensing service and turns its replies into
 * ServiceLayerResponse results. Both public requests go through Get, which posts JSON to a base
 * address and reads back a dictionary of per-site responses keyed by site id. Only the entry for
 * the first requested site is examined. Its signed token is decoded by the injected JWT
 * interactor, and its RequestId must match the request's. Information reported by the service
 * becomes warnings, and mismatches become errors.
 */
using System.Text.Json;
using Flurl.Http;
using LicenseUpdater.Business.LicenseServer.Interfaces;
using LicenseUpdater.Business.LicenseServer.Models;
using ServiceLayer;

namespace LicenseUpdater.Business.LicenseServer;

public class LicenseServer : ILicenseServer
{
    private readonly ILicensingServiceJwtInteractor _licensingServiceJwtInteractor;
    
    public LicenseServer(ILicensingServiceJwtInteractor licensingServiceJwtInteractor)
    {
        _licensingServiceJwtInteractor = licensingServiceJwtInteractor;
    }
    
    public async Task<ServiceLayerResponse<CombinedAuthorizeResponse>> GetNewAuthorization(LicenseServerAuthorizationRequest request, CancellationToken cancellationToken)
    {
        var response = await Get<Dictionary<ulong, ServiceLayerResponse<LicenseServerAuthorizationResponse>>, LicenseServerAuthorizationRequest>(
            "License/Authorize",
            request,
            cancellationToken
        );
        // Any service-level information is re-added as warnings, whatever its original type. Null
        // Data with no information gives a result that carries no info at all.
        if (response.Data is null || response.Information.Any())
        {
            return new ServiceLayerResponse<CombinedAuthorizeResponse>()
                .AddInfo(response.Information.Select(i => new Information(i.Description, InformationType.Warning)));
        }

        // Only the first site is read. An empty Sites list or a reply without that key makes this
        // line throw instead of returning an error response.
        var serviceLayerResponse = response.Data[request.Sites.First().SiteId];
        
        // A null entry, null Data and a missing signed authorization all produce the same error.
        if (serviceLayerResponse?.Data?.SignedAuthorization is not { } signedAuthorization)
        {
            return new ServiceLayerResponse<CombinedAuthorizeResponse>()
                .AddInfo("Response does not match request", InformationType.Error);
        }
        
        return ParseAuthorizationResponse(request.RequestId, signedAuthorization);
    }

    /// <summary>
    /// Passing a null requestId skips the match check. Decoding failures from the interactor
    /// propagate as exceptions rather than becoming info entries.
    /// </summary>
    public ServiceLayerResponse<CombinedAuthorizeResponse> ParseAuthorizationResponse(Guid? requestId,
        string signedAuthorization)
    {
        var decodedResponse = _licensingServiceJwtInteractor.GetDecodedAuthorizeResponse(signedAuthorization);
        if (requestId is not null && !requestId.Equals(decodedResponse.RequestId))
        {
            return new ServiceLayerResponse<CombinedAuthorizeResponse>()
                .AddInfo("Response does not match requestId", InformationType.Error);
        }

        return new ServiceLayerResponse<CombinedAuthorizeResponse>(new CombinedAuthorizeResponse(decodedResponse, signedAuthorization));
    }

    public async Task<ServiceLayerResponse<DetailsResponseDetails>> GetNewDetails(LicenseServerDetailsRequest request, CancellationToken cancellationToken)
    {
        var response = await Get<Dictionary<ulong, ServiceLayerResponse<LicenseServerDetailsResponse>>, LicenseServerDetailsRequest>(
            "License/Details",
            request,
            cancellationToken
        );
        
        if (response.Data is null || response.Information.Any())
        {
            return new ServiceLayerResponse<DetailsResponseDetails>()
                .AddInfo(response.Information.Select(i => new Information(i.Description, InformationType.Warning)));
        }

        // These two checks run only when site ids were given. With no site ids, control falls
        // through to collecting information from every entry.
        if (request.SiteIds.Any() && !response.Data.ContainsKey(request.SiteIds.First()))
        {
            return new ServiceLayerResponse<DetailsResponseDetails>()
                .AddInfo("Site not found", InformationType.Error);
        }
        
        if (request.SiteIds.Any() && response.Data[request.SiteIds.First()]?.Data?.SignedDetails is { } signedDetails)
        {
            var decodedResponse = _licensingServiceJwtInteractor.GetDecodedDetailsResponse(signedDetails);
            // Unlike ParseAuthorizationResponse, this comparison always runs.
            if (!request.RequestId.Equals(decodedResponse.RequestId))
            {
                return new ServiceLayerResponse<DetailsResponseDetails>()
                    .AddInfo("Response does not match requestId", InformationType.Error);
            }
            
            return new ServiceLayerResponse<DetailsResponseDetails>(decodedResponse);
        }

        // Gathers the information of every site entry into one list, keeping each item's type as
        // sent, unlike the warning conversion above.
        var information = response.Data.Aggregate(new List<Information>(),
            (l, d) =>
            {
                l.AddRange(d.Value.Information);
                return l;
            }
        );
                
        return new ServiceLayerResponse<DetailsResponseDetails>()
            .AddInfo(information);
    }

    private async Task<ServiceLayerResponse<TResponse>> Get<TResponse, TModel>(
        string url,
        TModel request,
        CancellationToken cancellationToken
    )
    {
        var domain = GetLicensingServiceDomain();
        var baseAddress = Environment.GetEnvironmentVariable("LICENSING_SERVER_URL") is { Length: > 0 } setting ? setting.TrimEnd('/') : $"https://{domain}";

        var response = await $"{baseAddress}/api/v1.0/{url}"
            .PostJsonAsync(request, cancellationToken);
            
        return await response.GetJsonAsync<ServiceLayerResponse<TResponse>>();
    }
    
    private string GetLicensingServiceDomain()
    {
        // Any non-whitespace value, even "false", selects the sandbox domain.
        return string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("USE_SANDBOX_LICENSING_SERVER")) 
            ? "licensing.example"
            : "licensing-sandbox.example";
    }
}
