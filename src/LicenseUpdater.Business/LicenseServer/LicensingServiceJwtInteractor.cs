/*
 * Verifies RS256-signed JWTs from the licensing service against the embedded public key and
 * deserializes their payloads into authorization or details records. Each decode imports the key
 * again. Any failure in verification or decoding is rethrown as
 * InvalidLicensingServiceResponseException, with the original kept as the inner exception.
 */
using System.Security.Cryptography;
using JWT;
using JWT.Algorithms;
using JWT.Builder;
using LicenseUpdater.Business.LicenseServer.Exceptions;
using LicenseUpdater.Business.LicenseServer.Interfaces;
using LicenseUpdater.Business.LicenseServer.Models;

namespace LicenseUpdater.Business.LicenseServer;

public class LicensingServiceJwtInteractor : ILicensingServiceJwtInteractor
{
    
    private readonly IEmbeddedResources _embeddedResources;
    
    public LicensingServiceJwtInteractor(IEmbeddedResources embeddedResources)
    {
        _embeddedResources = embeddedResources;
    }
    
    public AuthorizeResponseDetails GetDecodedAuthorizeResponse(string encodedJwt)
    {
        // The key is imported outside the try, so a malformed key surfaces as its own exception
        // rather than the wrapped one.
        var algorithm = ImportPublicKey(_embeddedResources.GetPublicKey());
        
        try
        {
            return JwtBuilder.Create()
                .WithAlgorithm(algorithm)
                .MustVerifySignature()
                .Decode<AuthorizeResponseDetails>(encodedJwt);
        }
        catch (Exception e)
        {
            throw new InvalidLicensingServiceResponseException("Unable to validate licensing service authorization response.", e);
        }
    }
    
    public DetailsResponseDetails GetDecodedDetailsResponse(string encodedJwt)
    {
        var algorithm = ImportPublicKey(_embeddedResources.GetPublicKey());
        
        try
        {
            return JwtBuilder.Create()
                .WithAlgorithm(algorithm)
                .MustVerifySignature()
                .Decode<DetailsResponseDetails>(encodedJwt);
        }
        catch (Exception e)
        {
            throw new InvalidLicensingServiceResponseException("Unable to validate licensing service details response.", e);
        }
    }
    
    private RS256Algorithm ImportPublicKey(string publicKey)
    {
        var rsa = RSA.Create();
        // The text must be base64 of a PKCS#1 RSAPublicKey structure. The count of bytes read is
        // discarded.
        var keyBytes = Convert.FromBase64String(publicKey);
        rsa.ImportRSAPublicKey(keyBytes, out _);
        // With only a public key, this algorithm can verify signatures but not create them.
        return new RS256Algorithm(rsa);
    }
}
