using System.Collections.Generic;

namespace SharedLibrary
{
    /// <summary>
    /// Carries a user name and the groups verified for that user.
    /// </summary>
    public interface IMitAnmeldename
    {
        string UserName { get; set; }
        List<string> VerifiedGroups { get; set; }
    }
}
