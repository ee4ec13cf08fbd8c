namespace ValnoZa.Viewer.Setup;

using System.Text.Json;
using Microsoft.Win32;

/// <summary>Defines the configuration contract.</summary>
internal interface IConfiguration {
    /// <summary>Represents the IConfiguration.Apply operation.</summary>
    void Apply(string destination, string previous, string language);

    /// <summary>Represents the IConfiguration.Remove operation.</summary>
    void Remove(string destination);

    /// <summary>Represents the IConfiguration.Rollback operation.</summary>
    void Rollback();
}

/// <summary>Defines the recoverable snapshot operations.</summary>
internal interface IRecoverableConfiguration : IConfiguration {
    /// <summary>Represents the IRecoverableConfiguration.CaptureSnapshot operation.</summary>
    void CaptureSnapshot(string path);

    /// <summary>Represents the IRecoverableConfiguration.RestoreSnapshot operation.</summary>
    void RestoreSnapshot(string path);
}
