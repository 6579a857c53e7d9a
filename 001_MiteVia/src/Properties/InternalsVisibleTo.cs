using System.Runtime.CompilerServices;

// The tests reach the program's internal classes (NmapTileFetcher, ...).
[assembly: InternalsVisibleTo("MiteVia.Tests")]
