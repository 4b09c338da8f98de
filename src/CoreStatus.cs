namespace VeldaTec
{
    /// <summary>
    /// Values are implicit and follow declaration order, so inserting or reordering members
    /// renumbers every later one.
    /// </summary>
    public enum CoreStatus
    {
        /// <summary>
        /// Being first, this is zero and the default of any unassigned CoreStatus.
        /// </summary>
        None,                        // Pas encore défini
        Success,                     // Serveur correctement démarré
        LicensFileNotFound,          // Aucun fichier de licence
        LicenseInvalid,              // Fichier de licence pas correct
        LicenseExpired,              // Licence périmée
        ServerOffline,
        Loading,                     // Serveur en train de charger
        InternalError,
        DeserialisationFailed,       // Erreur de déserialisarion de la confcom
        ServerHandshakeFailed,       // mauvaise reponse du serveur
        UnableToContactLicensingServer,
        Unknown,
        OutDatedClient,                // Version du client outdate
        OutDateGame
    };
}
