/*
 * Reads, writes, deletes and checks secrets in a credential store on behalf of callers that use
 * logical resource names, translating each name through the storage profile first. Each store call
 * is asynchronous and is blocked on until it finishes. Failures never reach the caller: reads give
 * null, existence checks give false, and writes and deletes are logged. In development, seeding
 * copies a value kept under a logical name to the name the profile translates it to.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using SyntaxCircus.Credentials;
using PelvaZo.Domain.Interfaces;
using PelvaZo.Domain.Models;

namespace PelvaZo.Services.Security;

public sealed class CredentialStoreApiCredentialProvider : IApiCredentialProvider
{
    /// <summary>
    /// Every read, write, delete and existence check uses this one account, so each resource name
    /// holds at most one secret.
    /// </summary>
    private const string AccountId = "default";

    private readonly ICredentialStore _store;
    private readonly AppStorageProfile _storageProfile;
    private readonly ILogger<CredentialStoreApiCredentialProvider> _logger;

    public CredentialStoreApiCredentialProvider(
        AppStorageProfile storageProfile,
        ILoggerFactory loggerFactory,
        ILogger<CredentialStoreApiCredentialProvider> logger)
    {
        _storageProfile = storageProfile;
        _logger = logger;

        // The store is created once per provider, with refresh-token storage on and "PelvaZo" as
        // the application id.
        _store = CredentialStoreFactory.Create(
            new ProcessRunner(),
            loggerFactory,
            storeRefreshToken: true,
            applicationId: "PelvaZo");
    }

    public string GetCredential(string resourceName)
    {
        return GetCredentialInternal(_storageProfile.TranslateCredentialResource(resourceName));
    }

    public void StoreCredential(string resourceName, string userName, string password)
    {
        StoreCredentialInternal(_storageProfile.TranslateCredentialResource(resourceName), password);
    }

    public void RemoveCredential(string resourceName)
    {
        RemoveCredentialInternal(_storageProfile.TranslateCredentialResource(resourceName));
    }

    public bool HasCredential(string resourceName)
    {
        return HasCredentialInternal(_storageProfile.TranslateCredentialResource(resourceName));
    }

    public int EnsureDevelopmentCredentialsSeeded(IEnumerable<(string ResourceName, string Value)> resources)
    {
        // Outside development nothing is copied and the count is 0.
        if (!_storageProfile.IsDevelopment)
            return 0;

        var seededCount = 0;

        foreach (var (logicalResource, value) in resources)
        {
            var actualResource = _storageProfile.TranslateCredentialResource(logicalResource);
            if (HasCredentialInternal(actualResource))
                continue;

            // This reads under the untranslated logical name. For example, if three resources are
            // passed, two lack a translated entry, and one of those two has a non-blank value
            // under its logical name, one copy is made and 1 is returned.
            var existingValue = GetCredentialInternal(logicalResource);
            if (string.IsNullOrWhiteSpace(existingValue))
                continue;

            StoreCredentialInternal(actualResource, existingValue);
            seededCount++;
        }

        return seededCount;
    }

    private string GetCredentialInternal(string resourceName)
    {
        try
        {
            return _store.GetAsync(resourceName, AccountId).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // Errors are not logged here, so a null result can mean either a missing secret or a
            // failed read.
            return null;
        }
    }

    private void StoreCredentialInternal(string resourceName, string password)
    {
        try
        {
            _store.SetAsync(resourceName, AccountId, password).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            // The error is swallowed, so a failed write still returns normally and seeding still
            // counts it.
            _logger.LogError(ex, "Failed storing credential for resource {ResourceName}", resourceName);
        }
    }

    private void RemoveCredentialInternal(string resourceName)
    {
        try
        {
            _store.DeleteAsync(resourceName, AccountId).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed removing credential for resource {ResourceName}", resourceName);
        }
    }

    private bool HasCredentialInternal(string resourceName)
    {
        try
        {
            return _store.ExistsAsync(resourceName, AccountId).GetAwaiter().GetResult();
        }
        catch (Exception)
        {
            // A failed check reads as absent, so seeding will go on to attempt a copy.
            return false;
        }
    }
}
