using System.DirectoryServices;

namespace CatChecker.Library
{
    /// <summary>
    /// Has no members.
    /// </summary>
    public class LDAPService
    {
        public LDAPService()
        {
        }//end constructor
    }//end class LDAPService
}//end namespace CatChecker.Library
