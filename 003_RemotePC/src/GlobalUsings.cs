// X509Certificate2 key extensions (GetRSAPrivateKey) live here; Program.cs calls them without a using.
global using System.Security.Cryptography.X509Certificates;
