namespace CatChecker.Library
{
    /// <summary>
    /// Anmeldedaten (Benutzer, Domäne, Passwort) für Impersonation, WMI und Remote-Zugriffe.
    /// A struct, so an unset login item reads as empty fields instead of null.
    /// </summary>
    public struct LoginItem
    {
        public string user;
        public string domain;
        public string pass;
    }//end struct LoginItem
}//end namespace CatChecker.Library
