namespace ValnoZa.Viewer.Setup;

using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

/// <summary>Defines the Authenticode contract.</summary>
internal interface IAuthenticode {
    /// <summary>Represents the IAuthenticode.Verify operation.</summary>
    void Verify(string path, IReadOnlyCollection<string> certificateHashes);
}
