/*
 * Validates its inputs, then builds the chat page address for the Revit host from a backend base
 * address, an optional instance id, a session token and a cache-bust number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PelbeDex.Revit.Contracts.Runtime;

public static class BackendChatUriBuilder
{
    public static Uri Build(Uri serverBaseUri, string? revitInstanceId, string chatSessionToken, long cacheBust)
    {
        if (serverBaseUri is null)
        {
            throw new ArgumentNullException(nameof(serverBaseUri));
        }

        if (!serverBaseUri.IsAbsoluteUri)
        {
            throw new ArgumentException("The backend base URI must be absolute.", nameof(serverBaseUri));
        }

        if (string.IsNullOrWhiteSpace(chatSessionToken))
        {
            throw new ArgumentException("A chat session token is required.", nameof(chatSessionToken));
        }

        var appUri = new Uri(serverBaseUri, "/app");
        var query = new List<string>
        {
            "host=revit",
            "uiCacheBust=" + cacheBust.ToString(CultureInfo.InvariantCulture)
        };

        // A null or blank instance id leaves the parameter out entirely rather than sending it
        // empty.
        if (!string.IsNullOrWhiteSpace(revitInstanceId))
        {
            query.Add("revitInstanceId=" + Uri.EscapeDataString(revitInstanceId));
        }

        // Only the scheme and authority of the base are passed on; any path on it is dropped.
        query.Add("backendBaseUrl=" + Uri.EscapeDataString(serverBaseUri.GetLeftPart(UriPartial.Authority)));

        var builder = new UriBuilder(appUri)
        {
            Query = string.Join("&", query),
            Fragment = "chatSessionToken=" + Uri.EscapeDataString(chatSessionToken)
        };
        return builder.Uri;
    }
}
