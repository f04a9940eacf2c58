/// <summary>
/// Static catalog for the installer: the server host, port and password values, the SteamCMD
/// download link, and the workshop items. Each item row holds a display name, a workshop id, an
/// approximate size in megabytes used for the download total, and whether it belongs to the
/// required set. Row order sets the order in which items are processed and their mod ids are
/// listed.
/// </summary>
static class Config
{
    public const string Host = "203.0.113.10";
    public const string Port = "16261";
    public const string Pass = "SERVER_PASSWORD_PLACEHOLDER";

    /// <summary>
    /// Fetched only when steamcmd.exe is missing from the work folder.
    /// </summary>
    public const string SteamCmdZip = "https://steamcdn-a.akamaihd.net/client/installer/steamcmd.zip";

    // nom, id, taille approximative en Mo (pour la barre de progression), requis
    public static readonly object[][] Items = new object[][] {
        new object[] { "ZombieBuddy",                     "3619862853",   15, true  },
        new object[] { "Project Viewpoint",               "3809306528",   33, true  },
        new object[] { "Portes, portails et garages 3D",  "3818859807",   26, true  },
        new object[] { "Rideaux et stores 3D",            "3818873810",   25, true  },
        new object[] { "Fenêtres 3D",                     "3820833348",   64, true  },
        new object[] { "Attachments UI",                  "3816324722",    1, true  },
        new object[] { "Viewpoint - Étagères et modèles 3D", "3818700431", 92, false },
        new object[] { "Proper Ragdolls",                 "3821280085",   44, false },
        new object[] { "6277 modèles 3D pour Viewpoint",  "3810302175",  585, false },
        new object[] { "Viewpoint - Loot visible",        "3818189653",  203, false },
        new object[] { "Viewpoint Tactical (armes 3D)",   "3819385365",  425, false },
    };
}
