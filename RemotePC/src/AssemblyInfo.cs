[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ValnoZa.Tests")]
