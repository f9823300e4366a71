/*
 * Holds the fixed set of eight app ids and answers membership and peer lookups over them. Both
 * lookups compare case-insensitively against AllAppIds, so a new id needs a constant and an entry
 * in that array.
 */
using System;
using System.Collections.Generic;

namespace Ralmenix.Shared;

internal static class RalmenixAppIds
{
    public const string GarvaRo = "garvaro";
    public const string DalraRa = "dalrara";
    public const string LordaDor = "lordador";
    public const string ZMessage = "zmessage";
    public const string ZView = "zview";
    public const string ZDocs = "zdocs";
    public const string ZVision = "zvision";
    public const string SytaVex = "sytavex";

    private static readonly string[] AllAppIds =
    {
        GarvaRo,
        DalraRa,
        LordaDor,
        ZMessage,
        ZView,
        ZDocs,
        ZVision,
        SytaVex,
    };

    public static bool IsKnown(string appId)
    {
        // Null, empty or whitespace ids are rejected before the scan.
        if (string.IsNullOrWhiteSpace(appId))
        {
            return false;
        }

        foreach (var candidate in AllAppIds)
        {
            if (string.Equals(candidate, appId, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    public static IReadOnlyList<string> GetPeerAppIds(string localAppId)
    {
        // Capacity assumes the local id is one of the eight. An unknown or null local id matches
        // nothing, so all eight are returned.
        var peers = new List<string>(AllAppIds.Length - 1);
        foreach (var appId in AllAppIds)
        {
            // For example, "ZView" drops "zview" and leaves seven peers.
            if (!string.Equals(appId, localAppId, StringComparison.OrdinalIgnoreCase))
            {
                peers.Add(appId);
            }
        }

        return peers;
    }
}
