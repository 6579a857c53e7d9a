using System.Runtime.CompilerServices;

// The tests reach the form's controls and the settings.
[assembly: InternalsVisibleTo("MiteVia.Tests")]
