using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("RVTFabExchange.Tests")]
